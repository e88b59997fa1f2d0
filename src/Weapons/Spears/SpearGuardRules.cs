/*
 * Decides whether the spear guard art may be used and how far and how hard each guard pulse
 * reaches. Checks run in the same fixed order as the dragon art, with rank 3 as the learned tier.
 * Range adds 6% per excess rank, capped at 5. Damage adds 8% per excess rank and also scales with
 * the clamped skill factor.
 */
using System;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Spears {
    internal static class SpearGuardRules {
        internal const string ActionId="spear_guard";
        internal const int RequiredRank=3;
        internal const float StaminaCost=20f;
        internal const double CooldownSeconds=0.0;
        internal const float DurationSeconds=3f;
        internal const float DamageReductionFraction=0.4f;
        internal const int PulseCount=6;
        internal const float BaseRange=3.5f;
        internal const float HalfAngleDegrees=55f;
        internal const float BaseDamageMultiplier=0.35f;
        internal const float Knockback=30f;
        internal const float Stagger=1.2f;

        internal static SpearGuardAvailability Evaluate(bool spearEquipped,int rank,
            float stamina,double now,double availableAt) {
            if(!spearEquipped) return SpearGuardAvailability.WrongWeapon;
            if(!Finite(now)||!Finite(availableAt)||!Finite(stamina)||now<0||
                availableAt<0||rank<0) return SpearGuardAvailability.InvalidState;
            if(rank<RequiredRank) return SpearGuardAvailability.NotLearned;
            if(now<availableAt) return SpearGuardAvailability.Cooldown;
            if(stamina<StaminaCost) return SpearGuardAvailability.InsufficientStamina;
            return SpearGuardAvailability.Ready;
        }

        /// <summary>
        /// The 0–5 clamp is computed here directly, using the same LegacyRank conversion as
        /// SpearArtRules.
        /// </summary>
        internal static int ExcessRank(int rank)=>Math.Max(0,
            Math.Min(5,MasteryLadderRules.LegacyRank(rank,RequiredRank)-RequiredRank));
        internal static float Range(int rank)=>BaseRange*(1f+0.06f*ExcessRank(rank));
        /// <summary>
        /// The damage multiplier is 0.35 × (1 + 0.08 × excess) × (0.6 + 0.4 × skill). For example,
        /// excess 5 and skill 0.5 give 0.35 × 1.4 × 0.8 = 0.392. A NaN or infinite skill factor
        /// counts as 0, which leaves the 0.6 floor.
        /// </summary>
        internal static float DamageMultiplier(int rank,float skillFactor)=>BaseDamageMultiplier*
            (1f+0.08f*ExcessRank(rank))*(0.6f+DamageReductionFraction*Clamp01(skillFactor));

        private static float Clamp01(float value)=>Finite(value)
            ? Math.Max(0f,Math.Min(1f,value)):0f;
        private static bool Finite(float value)=>!float.IsNaN(value)&&
            !float.IsInfinity(value);
        private static bool Finite(double value)=>!double.IsNaN(value)&&
            !double.IsInfinity(value);
    }
}
