// Stand-in for the Unity engine (UnityEngine): objects and their lifetime, Instantiate, game objects, components, transforms and script messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }

public class Object
{
    internal static readonly HashSet<Object> Live = new();
    static int ids;
    [NonSerialized] int id;
    [NonSerialized] internal bool dead;
    string objectName = "";
    public HideFlags hideFlags { get; set; }
    public Object() => Init();
    internal void Init() { id = ++ids; dead = false; Live.Add(this); }
    internal void Kill() { dead = true; Live.Remove(this); }
    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public static implicit operator bool(Object o) => o is not null && !o.dead;
    public static bool operator ==(Object a, Object b) => a is null ? b is null || b.dead : b is null ? a.dead : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// The body is empty in this stub. Unity moves the object to a scene that survives scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object o) { }
    /// <summary>
    /// Destruction happens at once here, so the object compares equal to null straight after the
    /// call; Unity waits until the end of the current frame. A Transform passed here is removed
    /// from its object, whereas Unity refuses to destroy a Transform.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (!o || o is GameObject { dying: true }) return;
        if (o is GameObject g) { g.transform.parent?.kids.Remove(g.transform); g.Wipe(); }
        else if (o is Component c) { (c as MonoBehaviour)?.End(); c.go.comps.Remove(c); c.Kill(); }
        else o.Kill();
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    /// <summary>
    /// The sort mode is never read in this stub. Unity sorts the results by instance ID when
    /// InstanceID is asked for.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (var g in GameObject.All.ToArray())
            if (g && (inactive == FindObjectsInactive.Include || g.activeInHierarchy))
            {
                if (g is T t) found.Add(t);
                foreach (var c in g.comps) if (c is T u) found.Add(u);
            }
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, (position, rotation));
    static T Clone<T>(T original, Transform parent, bool stays, (Vector3, Quaternion)? at) where T : Object
    {
        var map = new Dictionary<Object, Object>();
        if (original is not GameObject && original is not Component)
        {
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            CopyFields(original, copy, map);
            copy.Init();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        var source = original as GameObject ?? ((Component)(Object)original).go;
        var pairs = new List<(Object, Object)>();
        var root = Tree(source, map, pairs);
        foreach (var (from, to) in pairs) CopyFields(from, to, map);
        root.name = source.name + "(Clone)";
        var t = root.transform;
        t.Link(parent);
        if (at.HasValue) { t.position = at.Value.Item1; t.rotation = at.Value.Item2; }
        else if (stays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
        root.Sync();
        return (T)map[original];
    }
    static GameObject Tree(GameObject source, Dictionary<Object, Object> map, List<(Object, Object)> pairs)
    {
        var g = new GameObject(source.name) { layer = source.layer, active = source.active, hideFlags = source.hideFlags };
        map[source] = g;
        foreach (var c in source.comps)
        {
            var copy = c is Transform ? g.transform : (Component)Activator.CreateInstance(c.GetType(), true);
            if (copy != g.transform) { copy.go = g; g.comps.Add(copy); }
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (var child in source.transform.kids) Tree(child.go, map, pairs).transform.Link(g.transform);
        return g;
    }
    // Unity-like serialization copy: [NonSerialized] fields are skipped.
    static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        for (var t = from.GetType(); t != null; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsNotSerialized) f.SetValue(to, CopyValue(f.GetValue(from), map));
    }
    static object CopyValue(object v, Dictionary<Object, Object> map)
    {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
        if (v is Array a)
        {
            var copy = (Array)a.Clone();
            if (!a.GetType().GetElementType().IsValueType)
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
            return copy;
        }
        var type = v.GetType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var e in (IList)v) list.Add(CopyValue(e, map));
            return list;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            var dictionary = (IDictionary)Activator.CreateInstance(type);
            foreach (DictionaryEntry e in (IDictionary)v) dictionary.Add(e.Key, e.Value);
            return dictionary;
        }
        var assembly = type.Assembly.GetName().Name;
        if (type.IsValueType || (type.Attributes & TypeAttributes.Serializable) == 0 || assembly.StartsWith("System") || assembly is "mscorlib" or "netstandard") return v;
        var deep = RuntimeHelpers.GetUninitializedObject(type);
        CopyFields(v, deep, map);
        return deep;
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// The new instance gets no Awake or OnEnable call in this stub. Unity sends both when it
    /// creates a ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    [NonSerialized] internal readonly List<Component> comps = new();
    [NonSerialized] internal bool active = true, dying;
    public int layer;
    public Transform transform { get; }
    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { go = this };
        comps.Add(transform);
        All.Add(this);
    }
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.go.activeInHierarchy);
    public void SetActive(bool value) { if (active != value) { active = value; Sync(); } }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        comps.Add(c);
        (c as MonoBehaviour)?.Sync(activeInHierarchy);
        return c;
    }
    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public T[] GetComponents<T>() { var r = new List<T>(); foreach (var c in comps) if (c is T t) r.Add(t); return r.ToArray(); }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); GetComponentsInChildren(includeInactive, r); return r.ToArray(); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(includeInactive, result); }
    void Collect<T>(bool inactive, List<T> result)
    {
        if (!inactive && !activeInHierarchy) return;
        foreach (var c in comps) if (c is T t) result.Add(t);
        foreach (var k in transform.kids) k.go.Collect(inactive, result);
    }
    // Brings every script below in line with the hierarchy: Awake once active, OnEnable/OnDisable on change.
    internal void Sync()
    {
        bool on = activeInHierarchy;
        foreach (var c in comps.ToArray()) if (c is MonoBehaviour m && m) m.Sync(on);
        foreach (var k in transform.kids.ToArray()) if (k) k.go.Sync();
    }
    internal void Wipe()
    {
        dying = true;
        foreach (var c in comps.ToArray()) (c as MonoBehaviour)?.End();
        foreach (var k in transform.kids.ToArray()) k.go.Wipe();
        foreach (var c in comps) c.Kill();
        All.Remove(this);
        Kill();
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go.name; set => go.name = value; }
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
}

public class Behaviour : Component
{
    bool on = true;
    public bool enabled
    {
        get => on;
        set { if (on == value) return; on = value; (this as MonoBehaviour)?.Sync(go.activeInHierarchy); }
    }
}

public class MonoBehaviour : Behaviour
{
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    [NonSerialized] internal bool awoken, running;
    /// <summary>
    /// Sync and End send only Awake, OnEnable, OnDisable and OnDestroy. Unity also calls Start
    /// before a script's first Update.
    /// </summary>
    internal void Sync(bool on)
    {
        if (on && !awoken) { awoken = true; Send("Awake"); }
        bool run = on && enabled && awoken && !dead;
        if (run != running) { running = run; Send(run ? "OnEnable" : "OnDisable"); }
    }
    internal void End()
    {
        if (running) { running = false; Send("OnDisable"); }
        if (awoken) { awoken = false; Send("OnDestroy"); }
    }
    internal void Send(string message)
    {
        var type = GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        try { method?.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine(message + " of " + type.Name + ": " + e.InnerException); }
    }
}

public sealed class Transform : Component
{
    /// <summary>
    /// These are public fields here, where Unity has properties. So assigning to localPosition.x
    /// compiles and takes effect in this stub, but it is a compile error in Unity.
    /// </summary>
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    [NonSerialized] Transform par;
    [NonSerialized] internal readonly List<Transform> kids = new();
    public Transform parent { get => par; set => SetParent(value); }
    internal void Link(Transform p)
    {
        par?.kids.Remove(this);
        par = p;
        p?.kids.Add(this);
    }
    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        Vector3 position = this.position, scale = lossyScale;
        Quaternion rotation = this.rotation;
        Link(p);
        if (worldPositionStays)
        {
            this.position = position;
            this.rotation = rotation;
            var s = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / s.x, scale.y / s.y, scale.z / s.z);
        }
        go.Sync();
    }
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    public bool IsChildOf(Transform t) { for (var c = this; c is not null; c = c.par) if (c == t) return true; return false; }
    public Matrix4x4 localToWorldMatrix => par is null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : par.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position
    {
        get => localToWorldMatrix.GetColumn(3);
        set => localPosition = par is null ? value : par.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => par is null ? localRotation : par.rotation * localRotation;
        set => localRotation = par is null ? value : Quaternion.Inverse(par.rotation) * value;
    }
    public Vector3 lossyScale { get { var s = par is null ? Vector3.one : par.lossyScale; return new(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z); } }
    public Vector3 forward => rotation * Vector3.forward;
    public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
}
}
