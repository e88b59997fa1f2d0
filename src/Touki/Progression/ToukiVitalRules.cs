/*
 * Gives the health or stamina bonus for an awakened Touki: the Strength of the level, capped at
 * 10, times a non-negative per-strength amount. Otherwise the bonus is zero.
 */
using System;

namespace PRIRONOR.Touki.Progression
{
    public static class ToukiVitalRules
    {
        public const float DefaultHealthPerStrength = 15f;
        public const float DefaultStaminaPerStrength = 20f;

        public static float Bonus(bool awakened, int level, float perStrength)
        {
            if (!awakened || level <= 0 || float.IsNaN(perStrength) || float.IsInfinity(perStrength)) return 0f;
            return ToukiMobilityRules.Strength(Math.Min(level, 10)) * Math.Max(0f, perStrength);
        }
    }
}
