/*
 * Pure numeric rules for monster loot: how star level and rank raise drop odds, the chance of a
 * coin or pack reward, how many extras are kept, and how one reward is chosen from weighted
 * offers.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Loot;

namespace PRIRONOR.Monsters.Loot
{
    public static class MonsterLootRules
    {
        public static int ExtraLimit(bool boss, int rank)
        {
            return boss || rank >= 2 ? 2 : 1;
        }

        public static float RewardChance(int level, int rank, bool pack)
        {
            if (rank > 0)
            {
                return 1f;
            }
            // Example: level 4 gives 0.15 + 0.08*3 = 0.39; the 0.55 cap is reached at level 6.
            return pack ? 0.1f : Math.Min(0.55f, 0.15f + 0.08f * Math.Max(0, level - 1));
        }

        public static float RareMultiplier(int level, int rank)
        {
            // Level adds 0.2 per level above 1 up to five, and rank 0.25 per rank up to three, so
            // the result lies between 1 and 2.75.
            return 1f + 0.2f * Math.Max(0, Math.Min(5, level - 1)) + 0.25f * Math.Max(0, Math.Min(3, rank));
        }

        public static LootReward Select(IList<LootReward> offers, float roll)
        {
            double total = 0;
            for (int i = 0; i < offers.Count; i++) total += offers[i].Chance;
            if (total <= 0) return null;

            // The roll is kept below 1 and NaN counts as 0. Offers [0.2, 0.6] with roll 0.5 give
            // target 0.4; subtracting 0.2 leaves 0.2, subtracting 0.6 goes negative, so the second
            // offer is chosen.
            double target = Math.Max(0, Math.Min(0.999999, float.IsNaN(roll) ? 0 : roll)) * total;
            for (int i = 0; i < offers.Count; i++)
            {
                target -= offers[i].Chance;
                if (target < 0) return offers[i];
            }
            return null;
        }

        public static float AnyChance(IList<LootReward> offers)
        {
            double miss = 1;
            // Multiplies the miss chances, so [0.5, 0.5] gives 1 - 0.25 = 0.75.
            for (int i = 0; i < offers.Count; i++) miss *= 1 - offers[i].Chance;
            return (float)(1 - miss);
        }

    }
}
