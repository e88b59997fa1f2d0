using System;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.UI;
using UnityEngine;

namespace PRIRONOR.Companions.Public;

/// <summary>External settings for backpacks owned by another NPC framework.</summary>
/// <param name="canGive">Returns whether a player may place an item into this backpack.</param>
public sealed class NpcBackpackProfile(int startingGold, bool allowCapeChange, Func<Player, bool> canGive)
{
    public int StartingGold { get; } = startingGold;
    public bool AllowCapeChange { get; } = allowCapeChange;
    /// <summary>
    /// A null give check is rejected here so later checks can call it without guarding.
    /// </summary>
    public Func<Player, bool> CanGive { get; } = canGive ?? throw new ArgumentNullException(nameof(canGive));
}

/// <summary>Attaches this mod's inventory/equipment backpack to another PRIRONOR NPC body.</summary>
public static class NpcBackpackApi
{
    /// <returns>True when the GameObject has both a humanoid and a network view.</returns>
    public static bool Configure(GameObject npc, NpcBackpackProfile profile)
    {
        if (npc == null || profile == null || npc.GetComponent<Humanoid>() == null || npc.GetComponent<ZNetView>() == null)
        {
            return false;
        }
        (npc.GetComponent<CompanionBackpack>() ?? npc.AddComponent<CompanionBackpack>()).ConfigureExternal(profile);
        return true;
    }

    /// <returns>True only when the shared gift window opens for the item.</returns>
    public static bool TryGive(GameObject npc, Player giver, ItemDrop.ItemData item)
    {
        CompanionBackpack backpack = npc != null ? npc.GetComponent<CompanionBackpack>() : null;
        return backpack != null && GiftWindow.Instance != null && GiftWindow.Instance.Open(backpack, giver, item);
    }
}
