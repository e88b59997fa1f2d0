/*
 * Counts a player's living summons by reading each character's ZDO. It matches on the mt_summoner
 * id and splits by the mt_legion flag into two separate pools.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    using PRIRONOR.Magic.Runtime;
using System.Collections.Generic;
    using UnityEngine;

    // counts every living summon owned by the caster; the mt_legion ZDO flag keeps
    // skeleton legions in their own pool.
    internal static class SupportSummonCensus
    {
        internal const string BigKey = "mt_big";
        internal const string LegionKey = "mt_legion";

        internal static int SharedSlots(Player summoner)
        {
            return Count(summoner, false);
        }

        internal static int Legion(Player summoner)
        {
            return Count(summoner, true);
        }

        private static int Count(Player summoner, bool legion)
        {
            // A null summoner counts as zero.
            if (summoner == null) return 0;
            long id = summoner.GetPlayerID();
            int total = 0;
            List<Character> all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                // Dead characters and those without a ZDO never count.
                if (zdo == null || c.IsDead()) continue;
                if (zdo.GetLong("mt_summoner") != id) continue;
                if (zdo.GetBool(LegionKey) != legion) continue;
                // large summons cost two shared slots
                total += !legion && zdo.GetBool(BigKey) ? 2 : 1;
            }
            return total;
        }
    }
}
