/*
 * Constants and small checks for status and sustained effects: landing detection, paralysis
 * length, weather and absolute-zero parameters, the holy aura, and the earth fortress ring. The
 * fortress checks treat a bit mask as the set of standing sides.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Defaults and landing rules shared by runtime status/sustain effects.</summary>
    internal static class MagicSideEffectRules
    {
        /// <summary>
        /// An effect cannot count as landed during the first .35 seconds, even if it is grounded.
        /// </summary>
        internal const float LandingGrace = .35f;
        internal const float LandingTail = .15f;
        internal const float ParalysisDefault = 2f;
        internal const float ParalysisPlayerCap = 6f;
        internal const float ElectricParalysisInterval = 2f;
        internal const float AbsoluteZeroWaterIce = 30f;
        internal const float AbsoluteZeroDuration = 30f;
        internal const float AbsoluteZeroRadius = 15f;
        internal const float AbsoluteZeroPulse = 2.5f;
        internal const float WeatherPulse = 2f;
        internal const float DelugeSeconds = 90f;
        internal const float DelugeRadius = 25f;
        internal const float DelugeSlow = .3f;
        internal const float BlizzardSeconds = 60f;
        internal const float BlizzardRadius = 20f;
        internal const float BlizzardSlow = .3f;
        internal const float BlizzardFrostFactor = .1f;
        internal const float HolyAuraShield = 150f;
        internal const float HolyAuraRegeneration = 4f;
        internal const float HolyAuraRegenerationSeconds = 20f;
        internal const float FortressInnerRadius = 2.96f;
        internal const float FortressMaxHeight = 4f;
        internal const int FortressMinSides = 4;

        internal static bool HasLanded(float elapsed, bool groundedSwimmingOrAttached)
        {
            return elapsed > LandingGrace && groundedSwimmingOrAttached;
        }
        internal static float ParalysisSeconds(float requested, bool isPlayer)
        {
            // A zero or negative request uses the 2 second default; players are capped at 6
            // seconds, and other targets are not capped.
            float seconds = requested > 0f ? requested : ParalysisDefault;
            return isPlayer && seconds > ParalysisPlayerCap ? ParalysisPlayerCap : seconds;
        }
        internal static bool ElectricParalysisReady(bool sustainStarted, float now, float next)
        {
            // Ready as soon as the sustain has started, or otherwise once the next allowed time is
            // reached.
            return sustainStarted || now >= next;
        }
        internal static int CountSides(int mask)
        {
            int count = 0;
            // Clearing the lowest set bit on each pass counts the set bits; e.g. mask 0b1011 gives
            // 3.
            while (0 != mask) { count++; mask &= mask - 1; }
            return count;
        }
        internal static bool InsideFortressRing(float dx, float dy, float dz)
        {
            // Horizontal distance uses x and z and height uses y, so a point 4 units above the
            // centre is still inside.
            return Math.Abs(dy) <= FortressMaxHeight && dx * dx + dz * dz <= FortressInnerRadius * FortressInnerRadius;
        }
        /// <summary>
        /// The fortress stands only while at least four side bits are set.
        /// </summary>
        internal static bool FortressStanding(int sideMask) { return CountSides(sideMask) >= FortressMinSides; }
    }
}
