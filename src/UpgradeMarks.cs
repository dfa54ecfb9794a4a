/*
 * Keeps marks on armour through an upgrade by wrapping InventoryGui.DoCrafting. The prefix
 * captures the upgrade item's marks and takes a snapshot of the inventory, but only when there are
 * marks to keep. The postfix takes the same item if it is still held. Otherwise it takes the
 * single new item with the same prefab name and grid position. It then restores the marks, raises
 * Inventory.Changed when they changed, and resyncs the ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MarkYourGear;

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class UpgradeMarks
{
  internal sealed class State
  {
    internal ItemDrop.ItemData Original;

    internal HashSet<ItemDrop.ItemData> Before;

    internal Dictionary<string, string> Marks;

    internal string Prefab;

    internal Vector2i Position;
  }

  private static void Prefix(Player player, ItemDrop.ItemData ___m_craftUpgradeItem, out State __state)
  {
    __state = null;
    var itemData = ___m_craftUpgradeItem;
    // A null state makes the postfix do nothing.
    if (!player || !Gear.Supported(itemData)) return;
    var dictionary = MarkTransfer.Capture(itemData.m_customData);
    if (dictionary.Count == 0) return;
    __state = new State
    {
      Original = itemData,
      Before = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()),
      Marks = dictionary,
      Prefab = itemData.m_dropPrefab.name,
      Position = itemData.m_gridPos
    };
  }

  /// <summary>
  /// Priority 0 is Harmony's lowest, so this postfix runs after others on DoCrafting.
  /// </summary>
  [HarmonyPriority(0)]
  private static void Postfix(Player player, State __state)
  {
    if (__state == null || !player) return;
    var inventory = player.GetInventory();
    var allItems = inventory.GetAllItems();
    ItemDrop.ItemData itemData = null;
    if (allItems.Contains(__state.Original))
    {
      itemData = __state.Original;
    }
    else
    {
      // Needs exactly one match; no match or several matches leave the marks unrestored.
      var list = allItems.Where(i => !__state.Before.Contains(i) && i.m_dropPrefab && i.m_dropPrefab.name == __state.Prefab && i.m_gridPos == __state.Position).ToList();
      if (list.Count == 1)
        itemData = list[0];
    }

    if (itemData == null) return;
    if (MarkTransfer.Restore(__state.Marks, itemData.m_customData)) AccessTools.Method(typeof(Inventory), "Changed", [typeof(bool), typeof(bool)]).Invoke(inventory, [false, false]);
    Gear.Sync(player);
  }
}
