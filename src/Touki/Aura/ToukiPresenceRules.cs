/*
 * Stateless math that turns level, activity, pulse and barrier fraction into a density, and
 * density into haze, rim intensity and tint share; ToukiHeatHaze applies the results. Finite turns
 * NaN or infinite inputs into 0, and Clamp bounds each output. Several constants serve more than
 * one role: ActivityDensity also sets the barrier factor's floor and the distortion rim slope, and
 * FadeSeconds also sets the plain rim slope and the distortion rim cap.
 */
using System;

namespace PRIRONOR.Touki.Aura
{
    /// <summary>Calm field math; the renderer only applies it.</summary>
    public static class ToukiPresenceRules
    {
        public const float Thickness = 0.03f;
        public const float RestDensity = 0.22f;
        public const float LevelDensity = 0.015f;

        public const float ActivityDensity = 0.35f;
        public const float CalmSpeed = 2f;
        public const float FullSpeedSpan = 5f;
        public const float CombatActivity = 0.5f;

        public const float HitThreshold = 0.01f;
        public const float BreakPulse = 1.6f;
        public const float NpcTintBoost = 3f;

        /// <summary>
        /// Never below PulseSeconds, 0.45: a drop of 0.1 gives 0.75, and drops of about 0.184 or
        /// more hit the cap of 1.
        /// </summary>
        public static float HitPulse(float drop)
            => Clamp(PulseSeconds + Finite(drop) * 3f, PulseSeconds, 1f);

        public static float Density(int level, float activity, float pulse,
            float fraction, float time)
        {
            // Levels are clamped to 0 to 10 and activity to 0 to 1.
            var clampedLevel = Math.Max(0, Math.Min(10, level));
            var density = RestDensity + LevelDensity * clampedLevel +
                ActivityDensity * Clamp(activity, 0f, 1f);
            var weight = Clamp(fraction, 0f, 1f);
            // A full barrier keeps the density (×1.0) and an empty one scales it to 0.35. For
            // example, level 10 at rest with a full barrier gives 0.37.
            density *= ActivityDensity + 0.65f * weight;
            if (weight < 0.2f)
                density *= 0.75f + 0.25f * (float)Math.Sin(Finite(time) * 18f);
            // The pulse is added after scaling, so a hit shows fully even on a weak barrier.
            return Math.Max(0f, density + Math.Max(0f, Finite(pulse)));
        }

        public const float HazePerDensity = 0.02f;
        public const float MaxHaze = 0.05f;
        public const float RiseSpeed = 0.9f;
        public const float FadeSeconds = 0.6f;
        public const float PulseSeconds = 0.45f;

        /// <summary>
        /// Density 2.5 or more gives the 0.05 haze cap.
        /// </summary>
        public static float Haze(float density) => Clamp(Finite(density) * HazePerDensity, 0f, MaxHaze);

        public static float RimIntensity(float density, bool distortion)
        {
            // With distortion, density × 0.35 capped at 0.6; without it, density × 0.6 capped at
            // 1.
            return Clamp(Finite(density) * (distortion ? ActivityDensity : FadeSeconds),
                0f, distortion ? FadeSeconds : 1f);
        }

        /// <summary>How far the pulse pulls the core toward white.</summary>
        public static float TintShare(float pulse) => Clamp(0.12f + 0.5f * Finite(pulse), 0.12f, 0.7f);

        private static float Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f;
        private static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
    }
}
