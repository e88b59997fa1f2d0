/*
 * Stateless formulas for step cost, duration, recovery, chaining and payment choice, computed from
 * level, chain position and the config values the caller passes in.
 */
using System;
using PRIRONOR.Touki.Progression;

namespace PRIRONOR.Touki.Step
{
    public static class StepRules
    {
        public const float Speed = 16F;
        public const float InvulnerableSeconds = 0.15F;
        public const float StaminaPerCharge = 2F;
        public const float WithoutMantleDuration = 0.6F;
        /// <summary>
        /// Clamps to levels 1–10 and maps them onto 0–1; level 5 gives 4/9.
        /// </summary>
        private static float LevelFraction(int level) => (Math.Max(1, Math.Min(10, level)) - 1) / 9F;
        /// <summary>
        /// Level 1 on the first step costs 10. Level 10 with two previous steps and 0.5 extra per
        /// step costs 15 × 2 = 30.
        /// </summary>
        public static float ChargeCost(int level, int previousSteps, float extraPerStep) => (10F + 5F * LevelFraction(level)) * (1F + previousSteps * extraPerStep);
        /// <summary>
        /// Ranges from 1.4 s at level 1 to 5 s at level 10; paying with stamina scales this by 0.6,
        /// giving 3 s at level 10.
        /// </summary>
        public static float Duration(int level, ToukiPayment payment) => (1.4F + 3.6F * LevelFraction(level)) * (payment == ToukiPayment.Stamina ? WithoutMantleDuration : 1F);
        public static float Recovery(int level, float atLevel4, float atLevel10, bool enemyAhead, float breakDistance, int previousSteps, float extraPerStep)
        {
            // Levels at or below 4 take the level-4 value. From level 7, an enemy ahead multiplies
            // recovery by breakDistance before the per-chain extra is added.
            float fraction = (Math.Max(4, Math.Min(10, level)) - 4) / 6F;
            float recovery = atLevel4 + (atLevel10 - atLevel4) * fraction;
            if (level >= 7 && enemyAhead) recovery *= breakDistance;
            return recovery + previousSteps * extraPerStep;
        }
        public static int PreviousSteps(float now, float lastUse, int chain, float window) => now - lastUse < window ? chain : 0;
        /// <summary>
        /// A maximum of 0 or less means the chain is unlimited.
        /// </summary>
        public static bool IsExhausted(int previousSteps, int maximum) => maximum > 0 && previousSteps >= maximum;
        public static ToukiPayment SelectPayment(bool mantleActive, float charge, float stamina, float cost, bool allowWithoutMantle)
        {
            // Eitr under the mantle is preferred; stamina must cover twice the cost. A NaN or
            // infinite cost yields None.
            if (!Valid(cost) || cost < 0F) return ToukiPayment.None;
            if (mantleActive && Valid(charge) && charge >= cost) return ToukiPayment.MantleCharge;
            if (allowWithoutMantle && Valid(stamina) && stamina >= cost * StaminaPerCharge) return ToukiPayment.Stamina;
            return ToukiPayment.None;
        }
        public static bool IsStepVisible(bool isAwakened, bool isMantleActive, bool allowWithoutMantle, float cooldownRemaining, bool isClaimed) =>
            isAwakened && ((isMantleActive || allowWithoutMantle || isClaimed));
        public static bool CanExecuteStep(bool isAwakened, bool isMantleActive, bool allowWithoutMantle, float cooldownRemaining, bool isClaimed) =>
            isAwakened && (isMantleActive || allowWithoutMantle || isClaimed) && (!Valid(cooldownRemaining) || cooldownRemaining <= 0f);

        private static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
