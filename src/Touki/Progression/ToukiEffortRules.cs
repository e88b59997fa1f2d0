/*
 * Scales earned effort by combat, food and rest. Combat doubles it, or quadruples it below 30%
 * health, and having no food cuts it to 15%.
 */
using System;

namespace PRIRONOR.Touki.Progression
{
    public static class ToukiEffortRules
    {
        private static readonly float[] TiredMultipliers = { 1.0f, 1.0f, 0.6f, 0.35f, 0.2f, 0.1f };

        public static float Multiplier(int foods, int missedNights, bool inCombat, float healthFraction)
        {
            float combat = inCombat ? (healthFraction < 0.30f ? 4.0f : 2.0f) : 1f;
            float nourishment = foods > 0 ? 1f : 0.15f;
            // Missed nights clamp to 0..5; 3 missed nights give 0.35.
            float rest = TiredMultipliers[Math.Min(Math.Max(0, missedNights), TiredMultipliers.Length - 1)];
            return combat * nourishment * rest;
        }
    }
}
