/*
 * Ice lance numbers by rank: slow and duration tables indexed by a rank clamped to 0..6, the
 * target's speed after a hit, the impact radius from paid charge, and readiness and remaining-time
 * checks on double clocks.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    // Pure double-precision lance contract used by the native methods.
    public static class IceLanceRules
    {
        public const string Id = "lanza_hielo";
        public const float Frost = 45, Pierce = 22.5f, Speed = 35;
        public const float MaximumRadius = 8;
        public const float RecoverySeconds = 2;
        private static readonly float[] SlowByRank = { 0.2f, 0.3f, 0.45f, 0.6f, 0.75f, 0.9f, 1f };
        private static readonly float[] SecondsByRank = { 2, 2.5f, 3, 3.5f, 4, 4.5f, 5 };

        /// <summary>
        /// Every table lookup goes through this clamp, which keeps indexes within 0..6.
        /// </summary>
        public static int Rank(int rank) { return Math.Max(0, Math.Min(6, rank)); }
        public static float Slow(int rank) { return SlowByRank[Rank(rank)]; }
        public static float SpeedAfter(int rank, float speed)
        { return Rank(rank) == 6 ? 0 : speed * (1 - Slow(rank)); }
        public static float Duration(int rank, bool boss = false, bool player = false, bool resistant = false)
        {
            // The table value is capped by target kind (boss 0.75, player 1.25, others 5) and
            // halved if resistant. A rank-3 boss gets 0.75; the 5 cap never bites because the
            // table tops out at 5.
            return Math.Min(SecondsByRank[Rank(rank)],
                boss ? .75f : player ? 1.25f : 5f) * (resistant ? .5f : 1);
        }
        public static float Radius(int rank, float paidCharge)
        {
            if (float.IsNaN(paidCharge) || float.IsInfinity(paidCharge)) paidCharge = 1;
            // A non-finite charge counts as 1 and is then clamped to [1, MaxCharge]. The radius is
            // 2 plus 1.5 per charge above 1, capped at 8; a charge of 3 gives 5.
            float charge = Math.Max(1, Math.Min(MagicChargeRules.MaxCharge(Rank(rank)), paidCharge));
            return Math.Min(8, 2 + 1.5f * (charge - 1));
        }
        public static bool Ready(double now, double next)
        {
            return !double.IsNaN(now) && !double.IsInfinity(now) &&
                !double.IsNaN(next) && !double.IsInfinity(next) && now >= next;
        }
        public static float Remaining(double now, double end)
        {
            if (double.IsNaN(end) || double.IsInfinity(end) ||
                double.IsNaN(now) || double.IsInfinity(now)) return 0;
            // Any non-finite input gives 0; otherwise the result stays within [0, 5].
            return (float)Math.Max(0, Math.Min(5, end - now));
        }
    }
}
