/*
 * Pure formulas for the warcry art. Its level is the larger of the Touki level and control / 10,
 * clamped to 0..10; the warcry is known from level 5. Radius, duration and cooldown change
 * linearly from 5 to 10, so level 10 gives radius 12, reach 14, duration 4 and cooldown 30.
 */
using System;

namespace PRIRONOR.Touki.Progression
{
    public static class UniversalArtRules
    {
        public const float WarcryCharge = 15f;
        public const float WarcryMana = 25f;
        public const float WaveTravel = 2.2f;

        public static float Level(int touki, float control) =>
            Math.Min(10f, Math.Max(0f, Math.Max(touki, control / 10f)));

        public static bool KnowsWarcry(float level) => level >= 5f;

        private static float Above(float level, float start) => Math.Min(10f - start, Math.Max(0f, level - start));

        public static float WarcryRadius(float level) => 8f + 0.8f * Above(level, 5f);

        public static float WarcryReach(float level) => WarcryRadius(level) + (level >= 9f ? 2f : 0f);

        public static float WarcryDuration(float level) => 2.5f + 0.3f * Above(level, 5f);

        public static float WarcryCooldown(float level) => 45f - 3f * Above(level, 5f);

        /// <summary>
        /// The wave front grows linearly from 0 to the full radius over 2.2 s, then stays at the
        /// full radius.
        /// </summary>
        public static float WaveFront(float radius, float age) =>
            radius * Math.Min(1f, Math.Max(0f, age / WaveTravel));
    }
}
