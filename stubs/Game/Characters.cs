// Stand-in for the game's characters: damage, equipment slots, the player and its controller, and the worn-gear visuals.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class HitData { public float m_damage; }

public class Character : MonoBehaviour
{
    public float m_health = 100;
    public bool IsDead() => m_health <= 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_shoulderItem, m_chestItem, m_legItem;
    protected Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { if (inventory.GetAllItems().Contains(item)) ToggleEquipped(item); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item) => item.m_equipped ? UnequipItem(item) : EquipItem(item);

    public bool EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemType.Tool: Wear(ref m_rightItem, item); break;
            case ItemType.Shoulder: Wear(ref m_shoulderItem, item); break;
            case ItemType.Chest: Wear(ref m_chestItem, item); break;
            case ItemType.Legs: Wear(ref m_legItem, item); break;
            // Only tools, shoulder, chest and legs items are worn in this stub, and every other
            // type returns false, whereas the game also equips weapons, shields, helmets and
            // utility items.
            default: return false;
        }
        SetupEquipment(); return true;
    }

    public bool UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_equipped) return false;
        if (m_rightItem == item) m_rightItem = null; if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_chestItem == item) m_chestItem = null; if (m_legItem == item) m_legItem = null;
        item.m_equipped = false; SetupEquipment(); return true;
    }

    static void Wear(ref ItemDrop.ItemData slot, ItemDrop.ItemData item) { if (slot != null) slot.m_equipped = false; slot = item; item.m_equipped = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEquipment() { var v = GetComponent<VisEquipment>(); if (v) v.SetItems(Name(m_shoulderItem), Name(m_chestItem), Name(m_legItem)); }
    static string Name(ItemDrop.ItemData i) => i != null && i.m_dropPrefab ? i.m_dropPrefab.name : "";
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public HashSet<string> m_knownStations = new HashSet<string>(), m_knownRecipes = new HashSet<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible();

    void Update() { if (this == m_localPlayer && TakeInput() && Input.GetKeyDown(KeyCode.Tab)) InventoryGui.instance.Show(); }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

    /// <summary>
    /// This stub ignores discover and qualityLevel, so an upgrade costs what a first craft does,
    /// unlike the game, which scales each requirement by quality level.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        if (recipe.m_craftingStation && !m_knownStations.Contains(recipe.m_craftingStation.m_name)) return false;
        foreach (var r in recipe.m_resources) if (m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount * amount) return false;
        return true;
    }

    /// <summary>
    /// The amount is likewise not scaled by quality level here, unlike the game's per-level
    /// resource amounts.
    /// </summary>
    public void ConsumeResources(Piece.Requirement[] resources, int amount) { foreach (var r in resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * amount); }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible();
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    string m_shoulderItem = "", m_chestItem = "", m_legItem = "";
    public int m_currentShoulderItemHash, m_currentChestItemHash, m_currentLegItemHash;
    public List<GameObject> m_shoulderItemInstances, m_chestItemInstances, m_legItemInstances;

    public void SetItems(string shoulder, string chest, string legs) { m_shoulderItem = shoulder; m_chestItem = chest; m_legItem = legs; }

    void Update() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        Slot(m_shoulderItem, ref m_currentShoulderItemHash, ref m_shoulderItemInstances);
        if (Slot(m_chestItem, ref m_currentChestItemHash, ref m_chestItemInstances)) Skin("_ChestTex", m_currentChestItemHash);
        if (Slot(m_legItem, ref m_currentLegItemHash, ref m_legItemInstances)) Skin("_LegsTex", m_currentLegItemHash);
    }

    bool Slot(string item, ref int hash, ref List<GameObject> instances)
    {
        int wanted = item.Length == 0 ? 0 : item.GetStableHashCode();
        if (wanted == hash) return false;
        if (instances != null) foreach (var go in instances) Destroy(go);
        hash = wanted; instances = wanted == 0 ? null : AttachArmor(wanted, 0, 0);
        return true;
    }

    // The body shows the worn armour's texture in its chest or legs slot, its own skin otherwise.
    void Skin(string property, int hash)
    {
        var prefab = hash == 0 ? null : ObjectDB.instance.GetItemPrefab(hash);
        var armor = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial : null;
        var body = m_bodyModel.sharedMaterial;
        body.SetTexture(property, armor && armor.HasProperty(property) ? armor.GetTexture(property) : body.GetTexture("_MainTex"));
    }

    public List<GameObject> AttachArmor(int itemHash, int variant, int third)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab) return null;
        var bones = new Dictionary<string, Transform>();
        foreach (var b in m_bodyModel.bones) bones[b.name] = b;
        var list = new List<GameObject>();
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            var go = Instantiate(prefab.transform.GetChild(i).gameObject, transform);
            foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { s.bones = Array.ConvertAll(s.bones, b => bones[b.name]); s.rootBone = m_bodyModel.rootBone; }
            list.Add(go);
        }
        return list;
    }
}
