/*
 * Rank-tiered numbers for school effects, where each method picks one of three values: below rank
 * 3, Saint from rank 3 to 5, and God at rank 6 or more.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure formulas for intermediate and master school effects.</summary>
    public static class MagicSchoolEffectRules
    {
        public const int Saint = 3, God = 6;
        public const float FireBurstShare = .3f, FireBurstRadius = 4f, WindFanShare = .25f, WetLightningBonus = .3f;
        public const float ChainRadius = 6f, ChainShare = .5f;
        /// <summary>
        /// Saint rank gives .25 and God rank gives .5; lower ranks get no burn bonus.
        /// </summary>
        public static float FireBurnBonus(int rank) { return rank >= God ? .5f : rank >= Saint ? WindFanShare : 0f; }
        /// <summary>
        /// Bosses take half the slow; e.g. rank 3 against a boss gives .3 × .5 = .15.
        /// </summary>
        public static float WaterSlow(int rank, bool boss) { return (rank >= God ? .45f : rank >= Saint ? .3f : .15f) * (boss ? .5f : 1f); }
        public static float WindStagger(int rank) { return rank >= God ? 2f : rank >= Saint ? 1.5f : 1f; }
        /// <summary>
        /// There are no chain targets below rank 3.
        /// </summary>
        public static int ChainTargets(int rank) { return rank >= God ? 4 : rank >= Saint ? 2 : 0; }
        public static float EarthStagger(int rank) { return rank >= God ? 2f : rank >= Saint ? 1.6f : 1.25f; }
        public static float GravityCrowdBonus(int rank, int neighbours)
        {
            float step = rank >= God ? .15f : rank >= Saint ? .08f : 0f;
            // At most three neighbours count, so rank 6 with five neighbours gives 3 × .15 = .45,
            // and ranks below 3 get 0.
            return Math.Min(3, Math.Max(0, neighbours)) * step;
        }
    }
}
