/*
 * Keeps the set of villagers a player has met as one semicolon-joined string of ids. Contains
 * matches whole ids only. Remember appends a new id and keeps only the newest 32, dropping the
 * oldest. Both treat a null or empty stored string as an empty list.
 */
using System.Collections.Generic;

namespace PRIRONOR.Villages.Dialogue
{
    /// <summary>
    /// The per-player memory of met villagers, a single key on the Player's custom
    /// data carrying a bounded list of stable villager ids.
    /// </summary>
    internal static class VillagerMemoryRules
    {
        internal const string CustomDataKey = "mt_villages_met_v1";
        internal const int MaxEntries = 32;
        private const char Separator = ';';

        internal static bool Contains(string stored, string villagerId)
        {
            if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(villagerId))
            {
                return false;
            }
            // Exact token comparison, so id ab does not match a stored abc;x.
            var parts = stored.Split(Separator);
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i] == villagerId)
                {
                    return true;
                }
            }
            return false;
        }

        internal static string Remember(string stored, string villagerId)
        {
            // An id holding the separator would split into several entries, so it is refused and
            // the stored value is returned unchanged, with null turned into empty.
            if (string.IsNullOrEmpty(villagerId) || villagerId.IndexOf(Separator) >= 0)
            {
                return stored ?? string.Empty;
            }
            if (Contains(stored, villagerId))
            {
                return stored;
            }
            var ids = new List<string>(MaxEntries);
            if (!string.IsNullOrEmpty(stored))
            {
                var parts = stored.Split(Separator);
                for (var i = 0; i < parts.Length; i++)
                {
                    // Empty tokens left by doubled or trailing separators are dropped while
                    // rebuilding.
                    if (parts[i].Length > 0)
                    {
                        ids.Add(parts[i]);
                    }
                }
            }
            ids.Add(villagerId);
            // Oldest first out: bounded memory, the newest meetings stay.
            var start = ids.Count > MaxEntries ? ids.Count - MaxEntries : 0;
            // Example: 32 stored ids plus one new gives 33, start is 1, and the oldest id falls
            // out.
            return string.Join(Separator.ToString(), ids.GetRange(start, ids.Count - start).ToArray());
        }
    }
}
