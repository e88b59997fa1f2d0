using UnityEngine;

namespace PRIRONOR.ArmorMk.Rules
{
    /// <summary>When the propulsion may fire and how hard a powered landing hits.</summary>
    internal static class MkMotionRules
    {
        internal const float StepCost = 15f;
        internal const float MaxFallSeconds = 3f;

        /// <summary>
        /// A dash needs power, input, the 15 eitr it costs and an elapsed cooldown; in the air
        /// only one dash is allowed until landing.
        /// </summary>
        internal static bool CanStep(bool powered, bool inputBlocked, bool airborne, bool airStepUsed,
            float eitr, float now, float availableAt)
        {
            return powered && !inputBlocked && !(airborne && airStepUsed)
                && MkResourceRules.CanPay(eitr, StepCost) && now >= availableAt;
        }

        /// <summary>
        /// Seconds of free fall for the height (at 9.81 m/s²), capped at three; below the
        /// threshold the landing does nothing. A 5 m fall gives about 1.01.
        /// </summary>
        internal static float LandingFactor(float height, float threshold)
        {
            if (height < threshold) return 0f;
            return Mathf.Min(MaxFallSeconds, Mathf.Sqrt(2f * height / 9.81f));
        }

        /// <summary>Three metres of reach plus two per second of fall.</summary>
        internal static float LandingRadius(float factor)
        {
            return 3f + 2f * Mathf.Max(0f, factor);
        }

        /// <summary>Blunt damage per second of fall: 40 over 3 s gives 120.</summary>
        internal static float LandingDamage(float perSecond, float factor, float multiplier)
        {
            return Mathf.Max(0f, perSecond) * Mathf.Clamp(factor, 0f, MaxFallSeconds) * multiplier;
        }

        internal static float LandingPush(float factor)
        {
            return 20f * Mathf.Max(0f, factor);
        }
    }
}
