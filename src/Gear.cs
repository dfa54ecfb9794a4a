/*
 * Reads and publishes this mod's marks for equipped armour, using FieldInfos for private Humanoid
 * and VisEquipment fields. Items qualify only as shoulder, chest or leg types with a drop prefab.
 * Marks are read from item custom data and passed through MarkData parse and encode, so invalid
 * text becomes "". Sync runs only for the ZNetView owner and copies the cape, chest, chest front
 * and four limb marks into the player's ZDO. It also copies each slot's stable hash of the prefab
 * name, writing only values that differ from the stored ones.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarkYourGear;

internal static class Gear
{
  internal static readonly FieldInfo Shoulder = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");

  internal static readonly FieldInfo Objects = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");

  internal static readonly FieldInfo Hash = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");

  internal static readonly FieldInfo Chest = AccessTools.Field(typeof(Humanoid), "m_chestItem");

  internal static readonly FieldInfo ChestObjects = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");

  internal static readonly FieldInfo ChestHash = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");

  internal static readonly FieldInfo Body = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");

  internal static readonly FieldInfo Legs = AccessTools.Field(typeof(Humanoid), "m_legItem");

  internal static readonly FieldInfo LegObjects = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");

  internal static readonly FieldInfo LegHash = AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");

  internal static bool IsChest(ItemDrop.ItemData i)
  {
    return i?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Chest;
  }

  internal static bool IsLegs(ItemDrop.ItemData i)
  {
    return i?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Legs;
  }

  internal static ItemDrop.ItemData EquippedPart(Player p, Placement part)
  {
    // Placements.Leg selects the leg item; any other placement reads the chest item.
    return (Placements.Leg(part) ? Legs : Chest).GetValue(p) as ItemDrop.ItemData;
  }

  internal static List<GameObject> PartAttachments(VisEquipment eq, Placement part)
  {
    return (Placements.Leg(part) ? LegObjects : ChestObjects).GetValue(eq) as List<GameObject>;
  }

  internal static int PartHash(VisEquipment eq, Placement part)
  {
    return (int)(Placements.Leg(part) ? LegHash : ChestHash).GetValue(eq);
  }

  internal static string ReadPart(ItemDrop.ItemData i, Placement part)
  {
    // Returns "" when the item is unsupported, has no entry for this placement, or the text fails
    // to parse.
    if (!Supported(i) || !i.m_customData.TryGetValue(Placements.Key(part), out var s) || !MarkData.TryParse(s, out var markData)) return "";
    return markData.Encode();
  }

  internal static bool Supported(ItemDrop.ItemData i)
  {
    // The prefab is converted with Unity's bool operator, so a missing or destroyed drop prefab
    // makes the item unsupported.
    if (i?.m_shared != null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs)) return i.m_dropPrefab;
    return false;
  }

  internal static ItemDrop.ItemData Equipped(Player p, bool chest)
  {
    return (chest ? Chest : Shoulder).GetValue(p) as ItemDrop.ItemData;
  }

  internal static List<GameObject> ChestAttachments(VisEquipment eq)
  {
    return ChestObjects.GetValue(eq) as List<GameObject>;
  }

  internal static string Read(ItemDrop.ItemData i, bool front = false)
  {
    // A front mark is read only from chest items, and it uses a separate key from the main emblem.
    if (!Supported(i) || front && !IsChest(i) || !i.m_customData.TryGetValue(front ? "MarkYourGear.FrontEmblem" : "MarkYourGear.Emblem", out var s) || !MarkData.TryParse(s, out var markData)) return "";
    return markData.Encode();
  }

  internal static List<GameObject> Attachments(VisEquipment eq)
  {
    return Objects.GetValue(eq) as List<GameObject>;
  }

  internal static int AttachmentSignature(List<GameObject> objects)
  {
    // Order-sensitive hash with null entries counting as 0; a null list gives 17, and a single
    // object with id 5 gives 17 × 31 + 5 = 532.
    var num = 17;
    if (objects != null)
      foreach (var gameObject in objects)
        num = num * 31 + (gameObject ? gameObject.GetInstanceID() : 0);
    return num;
  }

  internal static void Sync(Player p)
  {
    if (!p) return;
    var component = p.GetComponent<ZNetView>();
    // Only the owner writes the ZDO, so remote copies of a player never overwrite the owner's
    // values.
    if (!component || !component.IsValid() || !component.IsOwner()) return;
    var zDO = component.GetZDO();
    SyncSlot(zDO, Equipped(p, false), "MYG.Cape", "MYG.CapeItem");
    SyncSlot(zDO, Equipped(p, true), "MYG.Chest", "MYG.ChestItem");
    var text = Read(Equipped(p, true), true);
    if (zDO.GetString("MYG.ChestFront", "") != text) zDO.Set("MYG.ChestFront", text);
    foreach (var placement in new[] { Placement.LeftArm, Placement.RightArm, Placement.LeftLeg, Placement.RightLeg })
    {
      var itemData = EquippedPart(p, placement);
      var text2 = ReadPart(itemData, placement);
      var text3 = "MYG." + placement;
      // An unsupported or empty slot stores 0, which matches the default used when reading.
      var num = Supported(itemData) ? itemData.m_dropPrefab.name.GetStableHashCode() : 0;
      if (zDO.GetString(text3, "") != text2) zDO.Set(text3, text2);
      if (zDO.GetInt(text3 + "Item", 0) != num) zDO.Set(text3 + "Item", num);
    }
  }

  private static void SyncSlot(ZDO z, ItemDrop.ItemData i, string key, string hashKey)
  {
    var text = Read(i);
    if (z.GetString(key, "") != text) z.Set(key, text);
    var num = Supported(i) ? i.m_dropPrefab.name.GetStableHashCode() : 0;
    if (z.GetInt(hashKey, 0) != num) z.Set(hashKey, num);
  }
}
