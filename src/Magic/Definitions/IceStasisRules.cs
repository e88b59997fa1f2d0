/*
 * Ice stasis timing and range. The end time is stored as a whole-millisecond stamp rounded up, and
 * deadlines that are already past or too far ahead are refused.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    public static class IceStasisRules
    {
        public const string Id = "estasis_hielo";
        public const float Duration = 30, ManaCost = 60, Cooldown = 45;

        /// <summary>
        /// 20 at rank 3 or below, plus 2 per rank up to 26 at rank 6.
        /// </summary>
        public static float Range(int rank) { return 20 + 2 * Math.Max(0, Math.Min(3, rank - 3)); }

        /// <summary>
        /// Rounding up means a restored end is never earlier than the real one: 12.3454 s becomes
        /// 12346 and reads back as 12.346.
        /// </summary>
        public static long Stamp(double end) { return (long)Math.Ceiling(end * 1000.0); }
        public static double EndTime(long stamp) { return stamp / 1000.0; }
        public static bool Active(double now, double end)
        { return Finite(now) && Finite(end) && end > now; }
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        public static bool AcceptWindow(double now, double end)
        {
            // The deadline must still be in the future and at most 30.5 s away, so one 31 s ahead
            // is refused.
            return Active(now, end) && end - now <= Duration + 0.5;
        }
    }
}
