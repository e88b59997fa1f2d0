/*
 * Pure rules for the Step and Warcry abilities: level gates, fixed costs, a Warcry cooldown that
 * shrinks with level, and the choice of paying a cost from mantle charge or from stamina.
 */
using System;

namespace PRIRONOR.Touki.Progression
{
    public static class ToukiAbilityRules
    {
        public const int StepRequiredLevel = 1;
        public const int WarcryRequiredLevel = 5;
        public const float StepChargeCost = 12f;
        public const float StepStaminaCost = 20f;
        public const float WarcryRadius = 8f;
        public const float WarcryChargeCost = 20f;
        public const float WarcryStaminaCost = 25f;
        public const int WarcryCooldownAtUnlock = 45;
        public const int WarcryCooldownAtMaximum = 30;

        public static bool CanUseStep(int level)
        {
            return level >= StepRequiredLevel;
        }

        public static bool CanUseWarcry(int level)
        {
            return level >= WarcryRequiredLevel;
        }

        public static int WarcryCooldownSeconds(int level)
        {
            if (!CanUseWarcry(level)) return 0;
            // Levels above 10 count as 10, so the cooldown drops 3 seconds per level from 45:
            // level 5 gives 45, level 8 gives 36, and level 10 or higher gives 30. Levels below 5
            // return 0.
            int step = (Math.Min(10, level) - WarcryRequiredLevel) * 3;
            return Math.Max(WarcryCooldownAtMaximum, WarcryCooldownAtUnlock - step);
        }

        public static ToukiPayment SelectPayment(
            bool mantleActive, float charge, float stamina,
            float chargeCost, float staminaCost)
        {
            // With the mantle active only charge is checked; stamina is never a fallback, so low
            // charge yields None.
            if (mantleActive)
            {
                return IsAtLeast(charge, chargeCost) ? ToukiPayment.MantleCharge : ToukiPayment.None;
            }
            return IsAtLeast(stamina, staminaCost) ? ToukiPayment.Stamina : ToukiPayment.None;
        }

        private static bool IsAtLeast(float available, float cost)
        {
            // NaN or infinite values, or a negative cost, fail the check, so such inputs select
            // None.
            return !float.IsNaN(available) && !float.IsInfinity(available)
                && !float.IsNaN(cost) && !float.IsInfinity(cost)
                && cost >= 0f && available >= cost;
        }
    }
}
