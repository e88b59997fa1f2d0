/*
 * Bounds the regeneration effect: healing per second for a given power, whether a stored effect
 * stays within the caps, and whether a target still needs healing.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure bounds for the regeneration effect.</summary>
    public static class MagicRegenerationRules
    {
        public const float BaseHealingPerSecond = 4f;
        public const float MaximumDuration = 120f;
        public const float MaximumHealingPerSecond = 100f;
        /// <summary>Healing per second scaled by power, within the cap.</summary>
        public static float HealingPerSecond(float powerMultiplier)
        {
            if (float.IsNaN(powerMultiplier) || float.IsInfinity(powerMultiplier) || powerMultiplier <= 0f) return 0f;
            // Healing is 4 per second times power, capped at 100; e.g. power 2.5 gives 10 and
            // power 30 gives 100.
            return Math.Min(MaximumHealingPerSecond, BaseHealingPerSecond * powerMultiplier);
        }
        /// <summary>An untrusted persisted payload may not bypass the caps.</summary>
        public static bool IsValidEffect(float duration, float healingPerSecond)
        {
            // Both values must be positive, finite and within their caps, so a loaded effect
            // lasting 0 or 121 seconds is rejected.
            return 0f < duration && duration <= MaximumDuration && 0f < healingPerSecond && healingPerSecond <= MaximumHealingPerSecond
                && !float.IsNaN(duration) && !float.IsInfinity(duration) && !float.IsNaN(healingPerSecond) && !float.IsInfinity(healingPerSecond);
        }
        public static bool NeedsHealing(float currentHealth, float maximumHealth)
        {
            // The .01 margin stops healing once health is within a hundredth of full; non-finite
            // values or a maximum of zero or less mean no healing is needed.
            return !float.IsNaN(currentHealth) && !float.IsInfinity(currentHealth) && !float.IsNaN(maximumHealth) && !float.IsInfinity(maximumHealth) && maximumHealth > 0f && currentHealth < maximumHealth - .01f;
        }
    }
}
