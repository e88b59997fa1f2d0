/*
 * Limits and costs for an automatic fertility rite: how many crops a school rank may tend, the
 * mana cost by crop count, and how much health one care step restores.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    // Pure contract used by the compiled automatic rite.
    internal static class FertilityRules
    {
        internal const float SelectionRange = 12f;
        internal const float AreaRadius = 4f;
        internal const int MaximumPatients = 3;
        internal const float BaseCost = 95f;

        internal static int CropLimit(int schoolRank)
        {
            // The rank is clamped to 0..6 and the bonus is rank minus 4, kept in 0..2. Ranks 0 to
            // 4 therefore allow 4 crops, rank 5 allows 6 and rank 6 allows 8.
            int bonus = Math.Max(0, Math.Min(2, Math.Max(0, Math.Min(6, schoolRank)) - 4));
            return 4 + 2 * bonus;
        }
        internal static float CropCost(int count)
        {
            // -1 marks an empty or negative count. Each crop beyond 4 adds 10, so 6 crops cost
            // 115.
            return count <= 0 ? -1 : BaseCost + 10 * Math.Max(0, count - 4);
        }
        internal static float CareAmount(float health, float maximum)
        {
            // Restores a quarter of the maximum, never past the maximum and never a negative
            // amount.
            return Math.Max(0, Math.Min(maximum - health, maximum * 0.25f));
        }
    }
}
