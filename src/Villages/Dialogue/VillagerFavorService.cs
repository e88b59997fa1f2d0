/*
 * Runs one villager errand for the local player. It reads the stored record, derives the cycle
 * from world time, and either offers the row chosen for this villager or asks for delivery of the
 * row already accepted. Collect wraps that step in a conversation option whose callback runs
 * later, while Interact performs it at once. Delivery swaps items for coins and writes the Done
 * entry only after both inventory changes check out.
 */
using UnityEngine;

namespace PRIRONOR.Villages.Dialogue;

/// <summary>Local, player-owned errands. Completion pays coins into the player's inventory.</summary>
internal static class VillagerFavorService
{
    internal static void Collect(Villagers.VillagerBrain villager, Player? player, System.Collections.Generic.List<Foundation.Public.Npc.ConversationOption> options, bool calm, string busy)
    {
        // Only the local player is served, because the record lives in that player's custom data.
        if (villager == null || player == null || player != Player.m_localPlayer) return;
        string id = villager.VillagerId; if (string.IsNullOrEmpty(id)) return;
        long cycle = VillagerFavorRules.Cycle(Cycle());
        var state = VillagerFavorRules.State(Stored(player), id, cycle, out int captured);
        // With no entry the row comes from OfferIndex; otherwise the stored row is reused, so
        // delivery asks for what was accepted.
        if (state == VillagerFavorState.None) captured = VillagerFavorRules.OfferIndex(villager.Role, id, cycle);
        var favor = VillagerFavorRules.Get(villager.Role, captured);
        // The callbacks capture the cycle and row now, so choosing the option after a cycle
        // boundary still acts on the cycle that was shown.
        if (state == VillagerFavorState.None) options.Add(new Foundation.Public.Npc.ConversationOption
        { Title = Localization.Tr.Get("favor_offer"), Order = 2, Available = calm, Status = busy, Detail = Describe(favor), Choose = p => Accepted(p, villager, cycle, captured, favor) });
        else if (state == VillagerFavorState.Accepted) options.Add(new Foundation.Public.Npc.ConversationOption
        { Title = Localization.Tr.Get("favor_deliver"), Order = 2, Available = calm, Status = busy, Detail = Describe(favor), Choose = p => Deliver(p, villager, cycle, captured, favor) });
        else options.Add(new Foundation.Public.Npc.ConversationOption { Title = Localization.Tr.Get("favor_offer"), Order = 2, Available = false, Status = Localization.Tr.Get("favor_done"), Choose = _ => Localization.Tr.Get("favor_done") });
    }

    internal static string Interact(Villagers.VillagerBrain villager, Player? player)
    {
        string? id = villager != null ? villager.VillagerId : null;
        // A missing player or villager id returns the done text rather than failing.
        if (player == null || string.IsNullOrEmpty(id)) return Localization.Tr.Get("favor_done");
        long cycle = VillagerFavorRules.Cycle(Cycle());
        var stored = VillagerFavorRules.State(Stored(player), id!, cycle, out int index);
        if (stored == VillagerFavorState.Done) return Localization.Tr.Get("favor_done");
        if (stored == VillagerFavorState.None) index = VillagerFavorRules.OfferIndex(villager!.Role, id!, cycle);
        var favor = VillagerFavorRules.Get(villager!.Role, index);
        return stored == VillagerFavorState.None
            ? Accepted(player, villager, cycle, index, favor)
            : Deliver(player, villager, cycle, index, favor);
    }

    private static string Accepted(Player player, Villagers.VillagerBrain villager, long cycle, int index, VillagerFavor favor)
    {
        if (!VillagerFavorRules.TrySet(Stored(player), villager.VillagerId, cycle, index,
            VillagerFavorState.Accepted, out string updated)) return Localization.Tr.Get("favor_done");
        player.m_customData[VillagerFavorRules.CustomDataKey] = updated;
        return Localization.Tr.Get(favor.AskKey) + "\n" + Localization.Tr.Get("favor_accepted") + " " + Describe(favor);
    }

    private static string Deliver(Player player, Villagers.VillagerBrain villager, long cycle, int index, VillagerFavor favor)
    {
        Inventory? inventory = player.GetInventory();
        GameObject? item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(favor.ItemId) : null;
        GameObject? money = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        string? name = item?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        string? coin = money?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        // Item and coin names are read from ObjectDB prefabs, because counting and removal here go
        // by the shared item name.
        if (inventory == null || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(coin)) return Localization.Tr.Get("favor_missing");
        if (inventory.CountItems(name) < favor.Count) return Localization.Tr.Get("favor_missing") + " " + Describe(favor);
        // All checks run before anything changes: enough items, room for the whole coin reward,
        // and an allowed transition. The Done record is prepared here but saved only at the end.
        if (!inventory.CanAddItem(money!, favor.Reward)) return Localization.Tr.Get("favor_full");
        if (!VillagerFavorRules.TrySet(Stored(player), villager.VillagerId, cycle, index,
            VillagerFavorState.Done, out string done)) return Localization.Tr.Get("favor_done");
        int before = inventory.CountItems(name);
        inventory.RemoveItem(name, favor.Count);
        int removed = before - inventory.CountItems(name);
        // If removal took a different amount, whatever was taken is handed back and the errand
        // stays Accepted.
        if (removed != favor.Count) { if (removed > 0) inventory.AddItem(item!, removed); return Localization.Tr.Get("favor_missing"); }
        int beforeCoin = inventory.CountItems(coin);
        inventory.AddItem(money!, favor.Reward);
        int gained = inventory.CountItems(coin) - beforeCoin;
        // If the coins did not all arrive, the added coins are taken back, the items are returned,
        // and the errand is not recorded as Done.
        if (gained != favor.Reward)
        {
            if (gained > 0) inventory.RemoveItem(coin, gained);
            inventory.AddItem(item!, favor.Count);
            return Localization.Tr.Get("favor_full");
        }
        // Example: the farmer's Wood errand removes 20 wood, adds 12 coins and only then saves the
        // Done entry.
        player.m_customData[VillagerFavorRules.CustomDataKey] = done;
        return Localization.Tr.Get("favor_thanks") + " (+" + favor.Reward + ")";
    }

    private static string Describe(VillagerFavor favor)
    {
        GameObject? prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(favor.ItemId) : null;
        string english = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? favor.ItemId;
        // Example: "20 × " followed by the translated item name; the raw item id is used when the
        // prefab is missing.
        return favor.Count + " × " + (Jotunn.Managers.LocalizationManager.Instance?.TryTranslate(english) ?? english);
    }

    internal static bool RecentlyHelped(Villagers.VillagerBrain villager, Player? player)
    {
        string? id = villager != null ? villager.VillagerId : null;
        return !string.IsNullOrEmpty(id) && player != null && VillagerFavorRules.RecentlyHelped(Stored(player), id!, VillagerFavorRules.Cycle(Cycle()));
    }

    /// <summary>
    /// Returns the empty string when the player, its custom data or the key is absent, which the
    /// rules read as no errands.
    /// </summary>
    private static string Stored(Player? player) { if (player == null || player.m_customData == null) return string.Empty; player.m_customData.TryGetValue(VillagerFavorRules.CustomDataKey, out string v); return v ?? string.Empty; }
    private static long Cycle()
    {
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        float length = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
        if (float.IsNaN(length) || length < 1f) length = 1800f;
        return (long)System.Math.Floor(System.Math.Max(0.0, seconds) / length);
    }
}
