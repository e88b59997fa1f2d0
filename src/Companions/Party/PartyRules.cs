/*
 * Pure membership helpers. The party is a list of nonzero companion ids stored as comma-separated
 * invariant text and capped at MaxSize. Each member gets one of four formation slots from his list
 * position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Companions.Party
{
    /// <summary>Parses, serializes, and mutates party membership without the player save or runtime entity graph.</summary>
    internal static class PartyRules
    {
        internal const int MaxSize = 4;
        internal const string LegacyKey = "mt_grupo";

        internal static string Key(string worldId)
        {
            // A null or empty world id selects the legacy key.
            return string.IsNullOrEmpty(worldId) ? LegacyKey : "mt_grupo_" + worldId;
        }

        internal static void ReadInto(string data, List<long> list)
        {
            list.Clear();
            if (string.IsNullOrEmpty(data)) return;
            // Unreadable, zero and duplicate pieces are skipped; for example, " 5,x,0,5,7" reads
            // as [5,7].
            string[] pieces = data.Split(',');
            for (int i = 0; i < pieces.Length; i++)
            {
                long id;
                if (!long.TryParse(pieces[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                if (id != 0L && !list.Contains(id)) list.Add(id);
            }
        }

        internal static string Write(List<long> list)
        {
            // A null or empty list gives an empty string, which Save turns into a removed key.
            if (list == null || list.Count == 0) return string.Empty;
            string[] pieces = new string[list.Count];
            for (int i = 0; i < list.Count; i++) pieces[i] = list[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(",", pieces);
        }

        internal static bool CanJoin(List<long> list, long id, int max)
        {
            if (id == 0L) return false;
            if (list == null) return max > 0;
            // A current member always passes, so a full party still accepts its own members.
            return list.Contains(id) || list.Count < max;
        }

        internal static bool Join(List<long> list, long id, int max)
        {
            // A null list fails here even though CanJoin allows it, so nothing is added to a
            // missing list.
            if (list == null || !CanJoin(list, id, max)) return false;
            if (!list.Contains(id)) list.Add(id);
            return true;
        }

        internal static bool Leave(List<long> list, long id)
        {
            return list != null && list.Remove(id);
        }

        internal static int SlotIndex(List<long> list, long id)
        {
            int index = list != null ? list.IndexOf(id) : -1;
            // Fallback keeps four nearby companions separate before their membership catches up.
            return index < 0 ? (int)(id & 3L) : index % PartyRules.MaxSize;
        }

        internal static void SlotOffset(int index, float spacing, out float x, out float z)
        {
            // The double modulo maps negative indexes into 0..3: -1 becomes 3.
            switch (((index % PartyRules.MaxSize) + PartyRules.MaxSize) % PartyRules.MaxSize)
            {
                // For example, slot 0 with spacing 2 gives (-2, -1.2).
                case 0: x = -spacing; z = -spacing * 0.6f; break;
                case 1: x = spacing; z = -spacing * 0.6f; break;
                case 2: x = -spacing * 0.5f; z = -spacing * 1.4f; break;
                default: x = spacing * 0.5f; z = -spacing * 1.4f; break;
            }
        }

        internal static long NewId(int random, long ticks)
        {
            // The random part is shifted left 31 bits and XORed with the ticks. A result of 0
            // becomes 1, because Join refuses id 0.
            long id = ((long)random << 31) ^ ticks;
            return id == 0L ? 1L : id;
        }
    }
}
