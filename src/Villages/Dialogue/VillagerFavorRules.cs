/*
 * Holds the errand tables for four villager roles and keeps each player's progress as one string
 * of "id|cycle|index|state" entries joined by semicolons. Time is split into three-day cycles, and
 * OfferIndex picks a table row that stays fixed for a villager within a cycle. State reads an
 * entry back, and TrySet builds every new record, allowing None to Accepted and then Accepted to
 * Done for the same row.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Villages.Villagers;

namespace PRIRONOR.Villages.Dialogue;

/// <summary>Favor tables and the compact per-player record of accepted and finished errands.</summary>
internal static class VillagerFavorRules
{
    /// <summary>
    /// The service stores the record under this key in the player's custom data, so records saved
    /// under a different key are not read.
    /// </summary>
    internal const string CustomDataKey = "mt_villages_favor_v1";
    internal const int CycleDays = 3;
    internal const int MaxEntries = 24;

    private static readonly VillagerFavor[] Farmer =
    {
        F("Raspberry", 10, 15, "favor_ask_farmer_0"),
        F("Mushroom", 6, 15, "favor_ask_farmer_1"),
        F("Wood", 20, 12, "favor_ask_farmer_2"),
    };

    private static readonly VillagerFavor[] Woodcutter =
    {
        F("Resin", 10, 15, "favor_ask_woodcutter_0"),
        F("Flint", 8, 15, "favor_ask_woodcutter_1"),
        F("LeatherScraps", 6, 18, "favor_ask_woodcutter_2"),
    };

    private static readonly VillagerFavor[] Elder =
    {
        F("Honey", 4, 20, "favor_ask_elder_0"),
        F("Feathers", 8, 18, "favor_ask_elder_1"),
        F("DeerHide", 4, 20, "favor_ask_elder_2"),
    };

    private static readonly VillagerFavor[] Innkeeper =
    {
        F("CookedMeat", 5, 20, "favor_ask_innkeeper_0"),
        F("Dandelion", 10, 15, "favor_ask_innkeeper_1"),
        F("Blueberries", 8, 18, "favor_ask_innkeeper_2"),
    };

    private static VillagerFavor F(string item, int count, int reward, string key)
        => new VillagerFavor { ItemId = item, Count = count, Reward = reward, AskKey = key };

    /// <summary>
    /// Example: world day 7 gives cycle 2; any negative day maps to cycle 0.
    /// </summary>
    internal static long Cycle(long worldDay) => worldDay >= 0 ? worldDay / CycleDays : 0;

    /// <summary>
    /// Any role other than the three named ones gets the Elder table.
    /// </summary>
    private static VillagerFavor[] Table(VillagerRole role)
    {
        switch (role)
        {
            case VillagerRole.Innkeeper: return Innkeeper;
            case VillagerRole.Woodcutter: return Woodcutter;
            case VillagerRole.Farmer: return Farmer;
            default: return Elder;
        }
    }

    internal static int OfferIndex(VillagerRole role, string villagerId, long cycle)
    {
        // The cycle is mixed into the id hash, so the offered row can change each cycle but stays
        // the same for every call within it. The multiply wraps in unchecked arithmetic.
        int hash = StableHash(villagerId) ^ unchecked((int)(cycle * 2654435761L));
        // Folding with -(hash + 1) keeps int.MinValue in range, where plain negation would
        // overflow. The modulo then gives 0 to 2 for the three-row tables.
        if (hash < 0) hash = -(hash + 1);
        return hash % Table(role).Length;
    }

    internal static VillagerFavor Get(VillagerRole role, int index)
    {
        VillagerFavor[] table = Table(role);
        // Clamps the index, so 5 reads row 2 and -1 reads row 0, and a stale stored index never
        // throws.
        return table[System.Math.Max(0, System.Math.Min(table.Length - 1, index))];
    }

    internal static VillagerFavorState State(string stored, string villagerId, long cycle, out int index)
    {
        index = -1;
        if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(villagerId)) return VillagerFavorState.None;
        // The first valid entry for this villager and cycle decides; malformed entries are
        // skipped.
        foreach (string entry in stored.Split(';'))
        {
            if (TryParse(entry, out string? id, out long entryCycle, out int entryIndex, out VillagerFavorState state)
                && id == villagerId && entryCycle == cycle)
            {
                index = entryIndex;
                return state;
            }
        }
        return VillagerFavorState.None;
    }

    internal static bool TrySet(string stored, string villagerId, long cycle, int index, VillagerFavorState next, out string updated)
    {
        updated = stored ?? string.Empty;
        // Ids containing either separator are refused, since they would break the entry layout.
        if (string.IsNullOrEmpty(villagerId) || villagerId.IndexOf(';') >= 0 || villagerId.IndexOf('|') >= 0 || cycle < 0) return false;
        VillagerFavorState current = State(stored!, villagerId, cycle, out int currentIndex);
        // Done is only allowed for the row that was accepted, so a delivery cannot complete a
        // different errand.
        bool allowed = (current == VillagerFavorState.None && next == VillagerFavorState.Accepted)
            || (current == VillagerFavorState.Accepted && next == VillagerFavorState.Done && currentIndex == index);
        if (!allowed) return false;
        var kept = new List<string>(MaxEntries);
        if (!string.IsNullOrEmpty(stored))
        {
            string[] entries = stored.Split(';');
            // Rebuilding drops the old entry for this villager and cycle, plus any entry that
            // fails to parse.
            for (int i = 0; i < entries.Length; i++)
                if (TryParse(entries[i], out string? id, out long entryCycle, out _, out _)
                    && (id != villagerId || entryCycle != cycle)) kept.Add(entries[i]);
        }
        kept.Add(villagerId + "|" + cycle.ToString(CultureInfo.InvariantCulture) + "|"
            + index.ToString(CultureInfo.InvariantCulture) + "|" + ((int)next).ToString(CultureInfo.InvariantCulture));
        // Example: 24 earlier entries plus the new one make 25, so skip is 1 and the oldest entry
        // is dropped from the front.
        int skip = kept.Count > MaxEntries ? kept.Count - MaxEntries : 0;
        updated = string.Join(";", kept.GetRange(skip, kept.Count - skip).ToArray());
        return true;
    }

    internal static bool RecentlyHelped(string stored, string villagerId, long cycle)
        => State(stored, villagerId, cycle, out _) == VillagerFavorState.Done
            || (cycle > 0 && State(stored, villagerId, cycle - 1, out _) == VillagerFavorState.Done);

    private static bool TryParse(string entry, out string? id, out long cycle, out int index, out VillagerFavorState state)
    {
        id = null;
        cycle = 0;
        index = 0;
        state = VillagerFavorState.None;
        if (string.IsNullOrEmpty(entry)) return false;
        string[] parts = entry.Split('|');
        // An entry with the wrong field count, an empty id, unparsable numbers or a state other
        // than 1 or 2 is treated as absent.
        if (parts.Length != 4 || parts[0].Length == 0
            || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out cycle)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
            || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw)
            || (raw != 1 && raw != 2)) return false;
        id = parts[0];
        state = (VillagerFavorState)raw;
        return true;
    }

    private static int StableHash(string text)
    {
        // The result depends only on the characters, so an id always hashes the same way; null
        // returns the seed.
        int hash = unchecked((int)2166136261);
        if (text != null)
            for (int i = 0; i < text.Length; i++) hash = unchecked((hash ^ text[i]) * 16777619);
        return hash;
    }

    /// <summary>
    /// Appends to the caller's list without clearing it or removing duplicates.
    /// </summary>
    internal static void AllKeys(List<string> keys)
    {
        foreach (VillagerFavor[] table in new[] { Farmer, Woodcutter, Elder, Innkeeper })
            for (int i = 0; i < table.Length; i++) keys.Add(table[i].AskKey);
        keys.Add("favor_offer");
        keys.Add("favor_accept");
        keys.Add("favor_accepted");
        keys.Add("favor_deliver");
        keys.Add("favor_missing");
        keys.Add("favor_thanks");
        keys.Add("favor_done");
        keys.Add("favor_full");
    }
}
