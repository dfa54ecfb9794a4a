// Stand-in for the Unity engine (UnityEngine): IMGUI that records what it draws, Input, Time, Cursor, Screen, Application, and the frame Driver.
using System.Collections.Generic;

namespace UnityEngine
{
public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Used = 12 }
public enum ScaleMode { ScaleToFit = 2 }
public enum FontStyle { Normal, Bold }
public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4 }
public enum CursorLockMode { None, Locked, Confined }
public enum KeyCode
{
    None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45,
    Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Equals = 61,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    KeypadMinus = 269, KeypadPlus = 270, UpArrow = 273, DownArrow, RightArrow, LeftArrow, PageUp = 280, PageDown
}

public sealed class Event
{
    public static Event current;
    public EventType type;
    public int button;
    internal Vector2 point;
    public Vector2 mousePosition => GUI.matrix.inverse.MultiplyPoint3x4(point);
    public void Use() => type = EventType.Used;
}

public class GUIStyleState
{
    public Color textColor;
    public Texture2D background;
}

public class GUIStyle
{
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public bool wordWrap;
    public GUIStyleState normal = new();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
    }
    public static GUIStyle none { get; } = new();
}

public sealed class GUISkin
{
    public GUIStyle label = new(), button = new();
}

public class GUIContent
{
    public string text, tooltip;
    public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
}

public sealed class Drawing
{
    public string Kind, Text;
    public Rect Rect;
    public Texture Texture;
    public Color Color;
}

public static class GUI
{
    internal static GUISkin defaultSkin;
    public static Color color = Color.white;
    public static Matrix4x4 matrix = Matrix4x4.identity;
    public static bool enabled = true;
    public static GUISkin skin => defaultSkin ??= new GUISkin();
    static void Record(string kind, Rect rect, string text, Texture texture)
    {
        if (Event.current?.type == EventType.Repaint) Driver.pass.Add(new Drawing { Kind = kind, Rect = rect, Text = text, Texture = texture, Color = color });
    }
    public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text, null);
    public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text, null), style);
    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        Record("button", position, content.text, null);
        var e = Event.current;
        // Any left MouseUp inside the rect counts as a click here, even without a MouseDown on it;
        // in Unity the press must also start on this same button.
        if (e == null || e.type != EventType.MouseUp || e.button != 0 || !enabled || !position.Contains(e.mousePosition)) return false;
        e.Use();
        return true;
    }
    public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null, image);
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("texture", position, null, image);
}

public static class Input
{
    internal static readonly HashSet<KeyCode> down = new(), held = new();
    internal static bool mouseDown;
    public static Vector3 mousePosition { get; internal set; }
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
    /// <summary>
    /// Only button 0 ever reports a press here; Unity also reports the right and middle buttons as
    /// 1 and 2.
    /// </summary>
    public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
}

public static class Time
{
    public static int frameCount { get; internal set; }
    /// <summary>
    /// Both times here come from the frame count at a fixed 60 frames per second, so frame 120
    /// reads 2 seconds; Unity measures real time instead.
    /// </summary>
    public static float unscaledTime => frameCount / 60f;
    public static float unscaledDeltaTime => frameCount > 0 ? 1 / 60f : 0;
}

public static class Cursor
{
    public static bool visible = true;
    public static CursorLockMode lockState;
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1440 by 900 here; Unity returns the real window size.
    /// </summary>
    public static int width => 1440;
    public static int height => 900;
}

public static class Application
{
    public static bool isFocused => true;
}

// Stand-in only: runs frames, feeds input and keeps what the last Repaint pass drew.
public static class Driver
{
    static readonly List<KeyCode> presses = new();
    static readonly Dictionary<KeyCode, bool> holds = new();
    static readonly List<(EventType, Vector2)> mouse = new();
    static Vector2 pointer;
    internal static List<Drawing> pass = new();
    public static List<Drawing> Drawn { get; private set; } = new();

    public static void Press(KeyCode key) => presses.Add(key);
    public static void Hold(KeyCode key, bool down) => holds[key] = down;
    public static void Click(float x, float y) { mouse.Add((EventType.MouseDown, new(x, y))); mouse.Add((EventType.MouseUp, new(x, y))); }
    public static void Drag(float x1, float y1, float x2, float y2)
    {
        mouse.Add((EventType.MouseDown, new(x1, y1)));
        mouse.Add((EventType.MouseDrag, new(x2, y2)));
        mouse.Add((EventType.MouseUp, new(x2, y2)));
    }

    public static void Reset()
    {
        foreach (var o in Object.Live) o.dead = true;
        Object.Live.Clear();
        GameObject.All.Clear();
        Time.frameCount = 0;
        presses.Clear(); holds.Clear(); mouse.Clear();
        Input.down.Clear(); Input.held.Clear(); Input.mouseDown = false; Input.mousePosition = default; pointer = default;
        Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
        GUI.color = Color.white; GUI.matrix = Matrix4x4.identity; GUI.enabled = true; GUI.defaultSkin = null;
        Event.current = null; pass = new(); Drawn = new();
        RenderTexture.active = null; RenderSettings.fog = false; QualitySettings.shadows = ShadowQuality.All;
    }

    public static void Frame(int count = 1)
    {
        for (int n = 0; n < count; n++)
        {
            Time.frameCount++;
            Input.down.Clear();
            Input.down.UnionWith(presses);
            presses.Clear();
            foreach (var (key, down) in holds)
                if (!down) Input.held.Remove(key);
                else if (Input.held.Add(key)) Input.down.Add(key);
            holds.Clear();
            var events = new List<(EventType, Vector2)>(mouse);
            mouse.Clear();
            foreach (var (type, at) in events) { pointer = at; Input.mouseDown |= type == EventType.MouseDown; }
            Input.mousePosition = new Vector3(pointer.x, Screen.height - pointer.y, 0);

            var scripts = new List<MonoBehaviour>();
            foreach (var g in GameObject.All) foreach (var c in g.comps) if (c is MonoBehaviour m) scripts.Add(m);
            foreach (var m in scripts) if (m && m.running) m.Send("Update");
            foreach (var m in scripts) if (m && m.running) m.Send("LateUpdate");
            // OnGUI gets only the queued mouse events and one Repaint; Unity also sends a Layout
            // event before each of them, which never happens here.
            events.Add((EventType.Repaint, pointer));
            foreach (var (type, at) in events)
            {
                Event.current = new Event { type = type, point = at };
                pass = new();
                foreach (var m in scripts)
                    if (m && m.running)
                    {
                        GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.enabled = true;
                        m.Send("OnGUI");
                    }
                if (type == EventType.Repaint) Drawn = pass;
            }
            Event.current = null;
            Input.down.Clear();
            Input.mouseDown = false;
        }
    }
}
}
