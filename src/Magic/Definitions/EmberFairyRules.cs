using System;
namespace PRIRONOR.Magic.Definitions
{
    public static class EmberFairyRules
    {
        public const float Range = 4;
        public const float CombatWindow = 3;
        public const float Interval = 6;
        public const float WarmthInterval = 0.25f;
        public const float MeltInterval = 1;

        /// <summary>
        /// Rank is clamped to 0..6, so fire runs from 3 up to 5.
        /// </summary>
        public static float Fire(int rank) { return 3 + Math.Max(0, Math.Min(6, rank)) / 3f; }
        /// <summary>
        /// Rank is clamped to 0..6, so the radius runs from 8 up to 11.
        /// </summary>
        public static float WarmthRadius(int rank) { return 8 + .5f * Math.Max(0, Math.Min(6, rank)); }
        public static bool MayHelp(bool active, bool sneaking, bool hostile, bool visible,
            bool burning, float distance, float now, float combatAt, float availableAt)
        {
            // A missing combat stamp is older than every clock; a present stamp may count down to zero.
            return active && !sneaking && hostile && visible && !burning &&
                Finite(distance) && distance >= 0 && distance <= Range &&
                Finite(now) && Finite(combatAt) && Finite(availableAt) &&
                now >= combatAt && now - combatAt <= CombatWindow && now >= availableAt;
        }

        // Snow is a real ground layer, not cosmetic particles; never create it where none exists.
        public static bool ShouldMeltSnow(float snowBuildup) { return Finite(snowBuildup) && snowBuildup > .001f; }
        /// <summary>
        /// Any one cold or wet condition is enough to call for warmth.
        /// </summary>
        public static bool NeedsWarmth(bool freezing, bool cold, bool frost, bool wet)
        {
            return freezing || cold || frost || wet;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
