// Stand-in for the game's items, crafting data, item database, inventory and save package (global namespace).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s) { uint h = 2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return (int)h; }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => "(" + x + "," + y + ")";
}

public static class Version { public enum Item { Current = 1 } }

public class ZPackage
{
    readonly MemoryStream data = new MemoryStream(); readonly BinaryWriter w; readonly BinaryReader r;
    public ZPackage() { w = new BinaryWriter(data); r = new BinaryReader(data); }
    public ZPackage(byte[] bytes) : this() { data.Write(bytes, 0, bytes.Length); data.Position = 0; }
    public void Write(int v) => w.Write(v);
    public void Write(string v) => w.Write(v);
    public int ReadInt() => r.ReadInt32();
    public string ReadString() => r.ReadString();
    public byte[] GetArray() => data.ToArray();
}

public class StatusEffect : ScriptableObject { }
public class PieceTable : MonoBehaviour { }
public class Piece : MonoBehaviour { [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; } }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item; public int m_amount = 1, m_minStationLevel = 1; public bool m_enabled = true, m_noCraftOnlyUpgrade, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation; public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared; public GameObject m_dropPrefab; public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos; public int m_stack = 1, m_quality = 1, m_variant; public bool m_equipped;

        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name : ""); pkg.Write(m_stack); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_quality); pkg.Write(m_variant);
            pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            // The version argument is ignored, so every field is read in one fixed order whatever
            // version was saved.
            item.m_stack = pkg.ReadInt(); item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>(); for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
        }

        public enum ItemType { None, Chest, Legs, Shoulder, Tool }

        public class SharedData
        {
            public string m_name = "", m_description = ""; public ItemType m_itemType; public PieceTable m_buildPieces; public bool m_useDurability, m_questItem;
            public int m_maxStackSize = 1; public float m_weight = 1; public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect;
            public Sprite[] m_icons = new Sprite[0]; public Material m_armorMaterial;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>(); public List<Recipe> m_recipes = new List<Recipe>();
    Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; Register(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); Register(); }

    void Register()
    {
        m_itemByHash.Clear(); m_itemByData.Clear();
        foreach (var go in m_items) { m_itemByHash[go.name.GetStableHashCode()] = go; m_itemByData[go.GetComponent<ItemDrop>().m_itemData.m_shared] = go; }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
}

public class Inventory
{
    public int m_width, m_height, m_revision;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos == new Vector2i(x, y));
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int quality, Vector2i pos)
    {
        var item = Make(prefab); item.m_quality = quality; item.m_gridPos = pos; m_inventory.Add(item); Changed(true, true); return item;
    }
    static ItemDrop.ItemData Make(GameObject prefab) { var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; return item; }

    public bool RemoveItem(ItemDrop.ItemData item) { bool gone = m_inventory.Remove(item); Changed(true, true); return gone; }
    public int CountItems(string name) { int n = 0; foreach (var i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack; return n; }
    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.ToArray())
            if (amount > 0 && i.m_shared.m_name == name) { int take = Math.Min(amount, i.m_stack); i.m_stack -= take; amount -= take; if (i.m_stack == 0) m_inventory.Remove(i); }
        Changed(true, true);
    }

    /// <summary>
    /// Only m_revision changes here: the save and notify arguments are ignored, while the game's
    /// inventory also runs its change handling.
    /// </summary>
    void Changed(bool save, bool notify) => m_revision++;

    public void Save(ZPackage pkg) { pkg.Write((int)Version.Item.Current); pkg.Write(m_inventory.Count); foreach (var i in m_inventory) i.Save(pkg); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) { m_inventory.Clear(); LoadItems(pkg); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool keepItems) { if (!keepItems) m_inventory.Clear(); LoadItems(pkg); }

    void LoadItems(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab ? Make(prefab) : new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, version);
            if (prefab) m_inventory.Add(item);
        }
        Changed(false, true);
    }
}
