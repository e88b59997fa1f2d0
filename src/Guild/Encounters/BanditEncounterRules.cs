using System;

namespace PRIRONOR.Guild.Encounters
{
    /// Rules that gate bandit encounters and cap a captain's rank and level by the
    /// outlaw force's power.
    public static class BanditEncounterRules
    {
        public const float MinimumPower = 20f;
        /// <summary>
        /// Index i is the highest rank allowed once power reaches that value.
        /// </summary>
        private static readonly float[] RankThresholds = { 20f, 35f, 50f, 65f, 80f, 90f, 100f };

        public static bool CanSpawn(float power)
        {
            // NaN compares false anyway; the explicit check documents that it never spawns.
            return !float.IsNaN(power) && power >= MinimumPower;
        }

        /// -1 while the outlaw force is below the lowest badge. 0..6 thereafter.
        public static int MaximumRank(float power)
        {
            if (!CanSpawn(power)) return -1;
            for (int i = RankThresholds.Length - 1; i >= 0; i--)
                if (power >= RankThresholds[i]) return i;
            return -1;
        }

        /// <summary>
        /// Result is -1 while power is below MinimumPower, for example 30 gives min(proposed, 0).
        /// </summary>
        public static int Rank(int proposed, float power)
        {
            return Math.Min(Math.Max(0, proposed), MaximumRank(power));
        }

        /// <summary>
        /// With power 50 the rank cap is 2, so level is clamped to 2..4.
        /// </summary>
        public static int Level(int proposed, float power)
        {
            // Levels start at 2 and reach 8 at the highest rank.
            return Math.Min(Math.Max(2, proposed), MaximumRank(power) + 2);
        }
    }
}
