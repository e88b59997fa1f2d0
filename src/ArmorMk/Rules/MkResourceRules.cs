using UnityEngine;

namespace PRIRONOR.ArmorMk.Rules
{
    /// <summary>Eitr payments and the cannon's barrel count by quality.</summary>
    internal static class MkResourceRules
    {
        /// <summary>A cost of zero or less is always payable.</summary>
        internal static bool CanPay(float eitr, float cost)
        {
            return cost <= 0f || eitr >= cost;
        }

        /// <summary>
        /// Eitr drained in one frame: 0.5 per second with multiplier 1 over 0.02 s gives 0.01.
        /// </summary>
        internal static float DrainCost(float perSecond, float multiplier, float deltaTime)
        {
            return Mathf.Max(0f, perSecond) * Mathf.Max(0f, multiplier) * Mathf.Max(0f, deltaTime);
        }

        /// <summary>One barrel per quality level, from 1 to 4.</summary>
        internal static int BarrelCount(int quality)
        {
            return Mathf.Clamp(quality, 1, 4);
        }

        /// <summary>
        /// Each barrel past the first adds half the base cost: 3 barrels cost 2 times a shot.
        /// </summary>
        internal static float BarrelMultiplier(int quality)
        {
            return 1f + 0.5f * (BarrelCount(quality) - 1);
        }
    }
}
