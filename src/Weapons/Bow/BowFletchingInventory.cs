/*
 * Turns one piece of wood in an inventory into a stack of wood arrows. FindWood picks a stack by
 * the order of the wood prefab list, and CanConvert and TryConvert both gate on HasCapacity.
 * TryConvert removes one wood and adds the arrows. If the add fails, it takes back whatever arrows
 * landed and returns the wood. The same routines serve both the player's own inventory and a
 * chest's.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;
internal static class BowFletchingInventory
{
    /// <summary>
    /// Bound to Inventory's non-public empty-slot search. The code treats a negative x in the
    /// result as no free slot.
    /// </summary>
    private static readonly Func<Inventory, bool, Vector2i> EmptySlot = AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(AccessTools.Method(typeof(Inventory), "FindEmptySlot"), null, true);

    internal static ItemDrop.ItemData FindWood(Inventory inventory)
    {
        if (inventory == null)
        {
            return null;
        }
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // The outer loop walks the wood list, so a stack of an earlier wood type wins over any
        // later type, whatever its slot.
        foreach (string prefab in BowFletchingRules.WoodPrefabs)
        {
            // The shared display name is also looked up, so an item with no drop prefab still
            // matches by name. If ObjectDB is missing, only the prefab-name match is left.
            string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            for (int j = 0; j < items.Count; j++)
            {
                ItemDrop.ItemData item = items[j];
                if (item.m_stack <= 0)
                {
                    continue;
                }
                if ((item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == prefab) || (name != null && item.m_shared?.m_name == name))
                {
                    return item;
                }
            }
        }
        return null;
    }

    internal static bool HasWood(Inventory inventory) => FindWood(inventory) != null;

    private static bool HasCapacity(Inventory inventory, ItemDrop.ItemData wood, ItemDrop.ItemData arrow, int count)
    {
        // Only arrow stacks with the same name, the same quality and the current world level count
        // as merge targets. This matches the level TryConvert stamps on new arrows.
        int level = Game.m_worldLevel;
        int capacity = 0;
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item.m_shared.m_name == arrow.m_shared.m_name && item.m_quality == arrow.m_quality && item.m_worldLevel == level)
            {
                capacity += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
            // Returns as soon as partial stacks can absorb the whole count. For example, stacks of
            // 90 and 95 with a maximum of 100 leave 15 free, which is enough for 9 arrows.
            if (capacity >= count)
            {
                return true;
            }
        }
        // Vanilla merges one source slot. The only two-slot creation form is a
        // full same-slot wood source plus an empty slot; never count split wood.
        if (count - capacity > arrow.m_shared.m_maxStackSize)
        {
            // Whatever the partial stacks cannot absorb has to fit into a single new stack.
            return false;
        }
        if (EmptySlot(inventory, false).x >= 0)
        {
            return true;
        }
        // With no free slot, a wood stack of exactly one in a valid grid position leaves its slot
        // empty once removed, which makes room for the new arrow stack.
        return wood.m_stack == 1 && wood.m_gridPos.x >= 0 && wood.m_gridPos.y >= 0 && wood.m_gridPos.x < inventory.GetWidth() && wood.m_gridPos.y < inventory.GetHeight();
    }

    internal static bool CanConvert(Inventory inventory, int rank)
    {
        ItemDrop.ItemData wood = FindWood(inventory);
        ItemDrop.ItemData arrow = ObjectDB.instance?.GetItemPrefab("ArrowWood")?.GetComponent<ItemDrop>()?.m_itemData;
        // A missing wood stack or a missing ArrowWood prefab reports false before capacity is
        // checked.
        return wood != null && arrow != null && HasCapacity(inventory, wood, arrow, BowFletchingRules.ArrowCount(rank));
    }

    internal static bool TryConvert(Inventory inventory, int rank)
    {
        ItemDrop.ItemData source = FindWood(inventory);
        GameObject prefab = ObjectDB.instance?.GetItemPrefab("ArrowWood");
        ItemDrop.ItemData data = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        int count = BowFletchingRules.ArrowCount(rank);
        if (source == null || data == null || !HasCapacity(inventory, source, data, count))
        {
            return false;
        }

        ItemDrop.ItemData arrows = data.Clone();
        // This prefab is the native ArrowWood; assign it directly rather than by AddItem's name lookup.
        arrows.m_dropPrefab = prefab;
        arrows.m_stack = count;
        arrows.m_worldLevel = Game.m_worldLevel;
        // The copy is taken before removal so that the same wood, with its properties, can be put
        // back if adding fails.
        ItemDrop.ItemData sourceCopy = source.Clone();
        sourceCopy.m_stack = 1;
        // Wood is removed first, which frees the slot HasCapacity may have counted on.
        if (!inventory.RemoveItem(source, 1))
        {
            return false;
        }
        if (inventory.AddItem(arrows))
        {
            return true;
        }
        // Remove any partially added arrows and return the wood.
        int impossibleCopy = count - arrows.m_stack;
        List<ItemDrop.ItemData> inventoryItems = inventory.GetAllItems();
        for (int i = inventoryItems.Count - 1; i >= 0 && impossibleCopy > 0; i--)
        {
            ItemDrop.ItemData item = inventoryItems[i];
            if (item.m_shared.m_name != data.m_shared.m_name || item.m_quality != arrows.m_quality || item.m_worldLevel != arrows.m_worldLevel)
            {
                continue;
            }
            int remove = Math.Min(impossibleCopy, item.m_stack);
            if (inventory.RemoveItem(item, remove))
            {
                impossibleCopy -= remove;
            }
        }
        // The wood copy is put back, and the conversion reports failure.
        inventory.AddItem(sourceCopy);
        return false;
    }
}
