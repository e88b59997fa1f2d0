namespace PRIRONOR.Magic.Definitions
{
    public static class ChronosphereRules
    {
        public const string Id = "chronosphere";
        public const float ManaCost = 240;
        public const float Cooldown = 300;
        public const float CastTime = 1.5f;
        public const float Radius = 20;
        public const float Duration = 30;
        public const float SlowSeconds = 5;

        // One shared curve avoids seams between the render sphere and movement.
        public static float FreezeFraction(double now, double entered, double end)
        {
            // Zero before entry, at or after the end, or on any non-finite clock, so a stale or
            // corrupt stamp never freezes anyone.
            if (!Finite(now) || !Finite(entered) || !Active(now, end) || now <= entered) return 0;

            // Smoothstep over SlowSeconds: at 2.5 s of 5, t = 0.5 and the fraction is 0.5; from 5
            // s on it holds at 1.
            double t = System.Math.Min(1, (now - entered) / SlowSeconds);
            return (float)(t * t * (3 - 2 * t));
        }

        public static bool Contains(float distanceSquared)
        {
            // NaN and infinity fail here so a bad distance never counts as inside; the edge at
            // exactly Radius squared (400) is included.
            return !float.IsNaN(distanceSquared) && !float.IsInfinity(distanceSquared) &&
                distanceSquared >= 0 && distanceSquared <= Radius * Radius;
        }

        // Round up the last millisecond so a synchronized watcher never expires a late field.
        public static long Stamp(double end) { return (long)System.Math.Ceiling(end * 1000); }
        /// <summary>
        /// Inverse of Stamp to the millisecond; a deadline of 12.3454 s stamps as 12346 and reads
        /// back as 12.346.
        /// </summary>
        public static double EndTime(long stamp) { return stamp / 1000.0; }
        public static bool Active(double now, double end) { return Finite(now) && Finite(end) && now < end; }
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        // Reject absent or absurd serialized deadlines before they become a forever effect.
        public static bool AcceptWindow(double now, double end)
        {
            // Half a second of slack beyond Duration allows for the upward rounding in Stamp and
            // small clock drift.
            return Active(now, end) && end - now <= Duration + 0.5;
        }

        // The caster keeps full order while every finite field overlays the target.
        public static bool Affects(float distanceSquared, bool isCaster, double now, double end)
        {
            return !isCaster && Active(now, end) && Contains(distanceSquared);
        }
    }
}
