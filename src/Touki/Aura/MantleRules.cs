/*
 * Stateless numeric rules for mantle fatigue, Touki bar and barrier capacity, surge values, cost
 * reduction, NPC durations and refill rate. The defaults that MantleConfig writes also live here
 * as constants. Most methods clamp their level argument or their result, so out-of-range or
 * non-finite input gives a bounded value instead of a negative or endless one.
 */
using System;

namespace PRIRONOR.Touki.Aura
{
    public static class MantleRules
    {
        public const float FatigueMin = 8f;
        public const float FatigueMax = 8f;
        public const float FatigueFraction = 0.5f;
        public const float FatigueEmptied = 20f;
        public const float DefaultFirstDuration = 60f;
        public const float DefaultLastDuration = 120f;
        public const float DefaultCapacityScale = 1.35f;
        public const float DefaultEnduranceScale = 1.5f;

        // Character barriers are not tied to maximum mana.
        public const float BarrierLevel1 = 50f;
        public const float BarrierLevel10 = 110f;
        public const float DefaultCapacityReference = 100f;
        public const float DefaultRegenSecondsLv1 = 60f;
        public const float DefaultRegenSecondsLv10 = 35f;
        public const float DefaultRegenDelay = 2f;
        public const float DefaultRegenRestMultiplier = 2f;
        public const float DefaultRegenMantleMultiplier = 0.5f;

        /// <summary>
        /// Unless emptied, fatigue is elapsed times fraction, held between minimum and max(minimum,
        /// maximum). For example, 30 s at 0.5 gives 15, which is cut to 8 with the defaults. An
        /// emptied bar ignores elapsed time and returns exhaustion, never below 0.1.
        /// </summary>
        public static float Fatigue(float elapsed, bool emptied, float minimum,
            float maximum, float fraction, float exhaustion)
        {
            if (!emptied)
                return Math.Max(minimum, Math.Min(Math.Max(minimum, maximum), elapsed * fraction));
            return Math.Max(0.1f, exhaustion);
        }

        public static float Scale(float value, float multiplier)
        {
            // A NaN or infinite multiplier falls back to 1; any other value is clamped to 0.1 to
            // 5, so a multiplier of 10 scales by 5.
            var safe = float.IsNaN(multiplier) || float.IsInfinity(multiplier)
                ? 1f : Math.Max(0.1f, Math.Min(5f, multiplier));
            return value * safe;
        }

        /// <summary>
        /// Below level 4: 0.06, 0.08 and 0.10 for levels 1 to 3, with level 0 or lower treated as
        /// 1. From level 4 it starts at 0.20 and grows 0.025 per level, reaching the 0.30 cap at
        /// level 8.
        /// </summary>
        public static float SurgeFill(int level)
            => level >= 4
                ? Math.Min(0.30f, 0.20f + 0.025f * (level - 4))
                : 0.04f + 0.02f * Math.Max(level, 1);

        /// <summary>
        /// Zero below level 4; 0.15 at level 4, rising to the 0.30 cap at level 10.
        /// </summary>
        public static float SurgeCapacity(int level)
            => level >= 4 ? Math.Min(0.30f, 0.15f + 0.025f * (level - 4)) : 0f;

        /// <summary>
        /// 8 s below level 4; from level 4 it is 18 s plus 2 s per level, with levels above 10
        /// counted as 10, so the maximum is 30 s.
        /// </summary>
        public static float SurgeSeconds(int level)
            => level >= 4 ? 18f + 2f * (Math.Min(level, 10) - 4) : 8f;

        /// <summary>
        /// Example: 100 max mana, level 3, shares 0.25 and 0.025 gives 100 × 0.325 = 32.5. Negative
        /// results become 0.
        /// </summary>
        public static float Capacity(float maxMana, int level, float baseShare, float levelShare)
            => Math.Max(0f, maxMana * (baseShare + level * levelShare));

        /// <summary>
        /// Linear from 50 at level 1 to 110 at level 10, for example level 4 gives 50 + 60 × 3/9 =
        /// 70. Levels above 10 stay at 110 and level 0 or below gives 0.
        /// </summary>
        public static float BarrierCapacity(int level)
            => level <= 0 ? 0f : BarrierLevel1 +
                (BarrierLevel10 - BarrierLevel1) * (Math.Min(level, 10) - 1) / 9f;

        /// <summary>
        /// Control is read against the 100 reference and clamped to 0 to 1, then eased by the 0.85
        /// power. With reduction 0.4, control 100 gives 0.6 and control 50 gives about 1 − 0.4 ×
        /// 0.555 ≈ 0.78.
        /// </summary>
        public static float CostMultiplier(float control, float reduction)
            => 1f - reduction * (float)Math.Pow(
                Math.Max(0f, Math.Min(1f, control / DefaultCapacityReference)), 0.85f);

        /// <summary>
        /// Linear between first (level 1) and last (level 10), with the level clamped to that
        /// range; with 60 and 120, level 4 gives 80.
        /// </summary>
        public static float Duration(int level, float first, float last)
            => first + (last - first) * (Math.Max(1, Math.Min(10, level)) - 1) / 9f;

        /// <summary>
        /// The whole bar refills in Duration(level, first, last) seconds, never less than 1. With
        /// the defaults 60 and 35, a 100-point bar at level 1 gains about 1.67 per second, doubled
        /// while resting. A non-positive or NaN maxCharge, or a non-finite rate, gives 0.
        /// </summary>
        public static float RegenPerSecond(float maxCharge, int level, float first,
            float last, bool resting, bool mantleActive, float restMultiplier,
            float mantleMultiplier)
        {
            if (!(maxCharge > 0f)) return 0f;
            var seconds = Math.Max(1f, Duration(level, first, last));
            var rate = maxCharge / seconds;
            if (resting) rate *= Math.Max(0f, restMultiplier);
            if (mantleActive) rate *= Math.Max(0f, mantleMultiplier);
            return float.IsNaN(rate) || float.IsInfinity(rate) ? 0f : rate;
        }

        /// <summary>
        /// A negative delay is treated as 0, so refill is ready at once.
        /// </summary>
        public static bool RegenReady(float now, float lastSpendAt, float delay)
            => now - lastSpendAt >= Math.Max(0f, delay);
    }
}
