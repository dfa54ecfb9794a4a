// Stand-in for the game's network views and synced data, pad input, cursor, inventory window, pause menu, hotbar, camera and localization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public uint DataRevision;
    readonly Dictionary<string, int> ints = new Dictionary<string, int>(); readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    public int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out var v) ? v : defaultValue;
    public string GetString(string key, string defaultValue = "") => strings.TryGetValue(key, out var v) ? v : defaultValue;
    public void Set(string key, int value) { ints[key] = value; DataRevision++; }
    public void Set(string key, string value) { strings[key] = value; DataRevision++; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO(); public bool m_owner = true;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

// Pad buttons, sticks and triggers are set by the stand-in-only calls Press, Hold, SetSticks, SetTriggers and Reset.
public static class ZInput
{
    static readonly Dictionary<string, int> down = new Dictionary<string, int>(); static readonly HashSet<string> held = new HashSet<string>();
    static float lx, ly, rx, ry, lt, rt; static bool pad; static Vector3 mouse;

    public static void Press(string name) { down[name] = Time.frameCount + 1; Pad(); }
    public static void Hold(string name, bool on) { if (!on) held.Remove(name); else if (held.Add(name)) down[name] = Time.frameCount + 1; Pad(); }
    public static void SetSticks(float leftX, float leftY, float rightX, float rightY) { lx = leftX; ly = leftY; rx = rightX; ry = rightY; Pad(); }
    public static void SetTriggers(float left, float right) { lt = left; rt = right; Pad(); }
    public static void Reset() { down.Clear(); held.Clear(); lx = ly = rx = ry = lt = rt = 0; pad = false; }
    static void Pad() { pad = true; mouse = Input.mousePosition; }

    public static bool GetButtonDown(string name) => down.TryGetValue(name, out int frame) && frame == Time.frameCount;
    public static bool GetButton(string name) => held.Contains(name) || GetButtonDown(name);
    public static void ResetButtonStatus(string name) { if (GetButtonDown(name)) down.Remove(name); }
    public static float GetJoyLeftStickX() => lx;
    public static float GetJoyLeftStickY() => ly;
    public static float GetJoyRightStickX() => rx;
    public static float GetJoyRightStickY() => ry;
    public static float GetJoyLTrigger() => lt;
    public static float GetJoyRTrigger() => rt;
    public static bool IsMouseActive() { if (pad && (Input.mousePosition != mouse || Input.GetMouseButtonDown(0))) pad = false; return !pad; }
}

public static class ZCursor
{
    public static bool IsRequested { get; private set; }
    public static void Show() { IsRequested = true; Cursor.visible = true; }
    public static void Hide() { IsRequested = false; Cursor.visible = false; }
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>
    /// Returns the text unchanged, so tokens such as $piece_workbench stay as written; the game's
    /// localization replaces such tokens with translated text.
    /// </summary>
    public string Localize(string text) => text;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe; public ItemDrop.ItemData m_craftUpgradeItem;
    bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    // Crafts m_craftRecipe into a free slot, or replaces m_craftUpgradeItem by a new item one quality higher at its slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe; var old = m_craftUpgradeItem; var inv = player.GetInventory();
        int quality = old == null ? 1 : old.m_quality + 1;
        if (!recipe || !recipe.m_enabled || !player.HaveRequirements(recipe, false, quality, 1) || old != null && !inv.GetAllItems().Contains(old)) return;
        player.ConsumeResources(recipe.m_resources, 1);
        var prefab = recipe.m_item.gameObject;
        if (old == null) { inv.AddItem(prefab, 1, inv.FindEmptySlot()).m_stack = recipe.m_amount; return; }
        bool worn = old.m_equipped; player.UnequipItem(old); inv.RemoveItem(old);
        var item = inv.AddItem(prefab, quality, old.m_gridPos);
        if (worn) player.EquipItem(item);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu")) m_visible = !m_visible; }
}

public class HotkeyBar : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var p = Player.m_localPlayer; if (!p || p.IsDead()) return;
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) { var item = p.GetInventory().GetItemAt(i, 0); if (item != null) p.UseItem(p.GetInventory(), item, false); }
    }
}

public class GameCamera : MonoBehaviour
{
    void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible();
        if (free) ZCursor.Show(); else ZCursor.Hide();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
    }
}
