using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PRIRONOR.Companions.Loot;

/// <summary>
/// Enforce the body limit at the native inventory moves.
///
/// MoveItemToThis is shared by take, add/drag and the internal MoveAll loop, so
/// this one prefix and the Take All patch below close every corpse transfer
/// direction. The limit counts only stacks no longer held by the body.
///
/// Nothing may be moved into a corpse: returning false leaves both inventories
/// untouched.
/// </summary>
[HarmonyPatch]
internal static class CorpseInventoryMovePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Both overloads are patched because drag, add and MoveAll each reach one of them.
        yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
        yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) });
    }

    private static bool Prefix(Inventory __instance, Inventory fromInventory,
        ItemDrop.ItemData item, object[] __args)
    {
        if (HumanCorpseLoot.Find(__instance) != null)
        {
            // Refusing the move leaves both inventories as they were, so a corpse can only lose
            // items.
            return false;
        }

        var source = HumanCorpseLoot.Find(fromInventory);
        // The five-argument overload passes the amount as its third argument; the two-argument one
        // moves the whole stack.
        int amount = __args.Length > 2 ? (int)__args[2] : item.m_stack;
        return source == null || source.CanTake(item, amount);
    }
}

/// <summary>
/// Take All from a corpse moves coins first, then everything else, each through
/// MoveItemToThis so the limit of the move prefix above still applies. Moving
/// into a corpse is refused; every other inventory stays native.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class CorpseInventoryTakeAllPatch
{
    private static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        if (HumanCorpseLoot.Find(__instance) != null)
        {
            return false;
        }

        var source = HumanCorpseLoot.Find(fromInventory);
        if (source == null)
        {
            return true;
        }

        // Items are copied into a list first because each move changes the corpse inventory while
        // the loop runs.
        var items = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
        // Coins go first so the equipment limit never blocks them, and equipment follows until the
        // limit refuses it.
        for (int pass = 0; pass < 2; pass++)
        {
            bool coinPass = pass == 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (HumanCorpseLoot.IsCoins(items[i]) == coinPass)
                {
                    __instance.MoveItemToThis(fromInventory, items[i]);
                }
            }
        }
        return false;
    }
}

/// <summary>
/// Stack All into a corpse inventory does nothing. Returning a count of zero is
/// the native no-operation result.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
internal static class CorpseInventoryStackPatch
{
    private static bool Prefix(Inventory __instance, ref int __result)
    {
        if (HumanCorpseLoot.Find(__instance) == null)
        {
            return true;
        }

        // Zero is the native result for nothing stacked.
        __result = 0;
        return false;
    }
}

/// <summary>
/// Slot-to-slot dragging calls InventoryGrid.DropItem directly. Dropping into a
/// corpse is refused; dragging out of one is only allowed onto an empty slot and
/// within the body limit. Any non-corpse move stays native.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class CorpseInventoryDragPatch
{
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
        ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
    {
        var destination = __instance.GetInventory();
        var source = HumanCorpseLoot.Find(fromInventory);
        if (HumanCorpseLoot.Find(destination) != null)
        {
            __result = false;
            return false;
        }

        // A non-corpse source always stays native. From a corpse, the drag is only allowed onto an
        // empty slot, which rules out swaps that would put an item into the body, and only inside
        // the limit.
        if (source == null || destination.GetItemAt(pos.x, pos.y) == null
            && source.CanTake(item, amount))
        {
            return true;
        }

        __result = false;
        return false;
    }
}

/// <summary>
/// Dropping an item from a corpse inventory onto the ground is refused.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "DropItem")]
internal static class CorpseInventoryGroundDropPatch
{
    private static bool Prefix(Inventory inventory, ref bool __result)
    {
        if (HumanCorpseLoot.Find(inventory) == null)
        {
            return true;
        }

        // The item stays in the corpse.
        __result = false;
        return false;
    }
}
