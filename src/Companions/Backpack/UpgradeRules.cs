/*
 * Prices a gold-paid upgrade from its material units and the stage. It gates the upgrade on a gold
 * reserve, the item's quality, the station level and a cooldown. It picks the lowest-quality
 * eligible slot and reads or writes qualities in the same parallel prefab/quality lists that
 * GiftRules uses.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Companions.Backpack
{
    // 役目: 持ち物の強化の費用と、どれを強化するかを決める。
    internal static class UpgradeRules
    {
        internal const float CheckEvery = 20f;
        internal const float Cooldown = 300f;
        internal const int MinCost = 10;
        internal const int ReserveGold = 15;

        internal static int GoldPerUnit(int stage)
        {
            // The stage is clamped to 0..7, giving 3 gold per unit at stage 0 up to 17 at stage 7.
            return 3 + 2 * Math.Max(0, Math.Min(7, stage));
        }

        internal static int Cost(int materialUnits, int stage)
        {
            // Negative units count as zero, and the result never drops below MinCost. For example,
            // 4 units at stage 2 cost max(10, 4*7) = 28.
            return Math.Max(MinCost, Math.Max(0, materialUnits) * GoldPerUnit(stage));
        }

        internal static bool CanAfford(int gold, int cost)
        {
            // ReserveGold is never spent: for a cost of 28 the caller needs at least 43 gold.
            return cost > 0 && gold - ReserveGold >= cost;
        }

        internal static bool Allowed(int quality, int maxQuality, int stationLevel, int requiredLevel)
        {
            // Quality must be at least 1 and strictly below the maximum, so an item already at its
            // maximum never qualifies.
            return quality >= 1 && quality < maxQuality && stationLevel >= requiredLevel;
        }

        internal static bool Ready(double now, double last)
        {
            // now and last must use the same unit as Cooldown. With last = 0, the first upgrade
            // waits until now reaches 300.
            return now - last >= Cooldown;
        }

        // 選べる欄のうち、質の最も低いもの。無ければ -1。
        internal static int Pick(IList<int> qualities, IList<bool> eligible)
        {
            int best = -1;
            for (int i = 0; i < qualities.Count && i < eligible.Count; i++)
            {
                if (!eligible[i]) continue;
                // Strict less-than keeps the earliest index on ties. Only indexes present in both
                // lists are considered.
                if (best < 0 || qualities[i] < qualities[best]) best = i;
            }
            return best;
        }

        internal static int QualityOf(List<string> prefabs, List<int> qualities, string prefab)
        {
            int index = prefabs.IndexOf(prefab);
            // Prefabs not in the list report quality 1.
            if (index < 0 || index >= qualities.Count) return 1;
            return qualities[index];
        }

        internal static void SetQuality(List<string> prefabs, List<int> qualities, string prefab, int quality)
        {
            int index = prefabs.IndexOf(prefab);
            if (index >= 0)
            {
                qualities[index] = Math.Max(1, quality);
                return;
            }
            // A new prefab evicts the oldest entries from the front until the list is below
            // MaxGifted.
            while (prefabs.Count >= GiftRules.MaxGifted)
            {
                prefabs.RemoveAt(0);
                qualities.RemoveAt(0);
            }
            prefabs.Add(prefab);
            qualities.Add(Math.Max(1, quality));
        }
    }
}
