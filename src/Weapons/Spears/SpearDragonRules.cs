/*
 * Decides whether the spear dragon leap may be used and derives its range and damage multiplier
 * from spear mastery rank. Evaluate returns the first failing check in a fixed order: weapon, then
 * finite and non-negative inputs, then rank, then cooldown, then stamina. Range and damage
 * delegate to SpearArtRules with RequiredRank 4 as the base tier.
 */
using System;

namespace PRIRONOR.Weapons.Spears {
    internal static class SpearDragonRules {
        internal const string ActionId="spear_dragon";
        internal const int RequiredRank=4;
        internal const float StaminaCost=30f;
        internal const double CooldownSeconds=0.0;
        internal const float BaseRange=3.5f;
        internal const float BaseDamageMultiplier=1.8f;
        internal const float Knockback=30f;
        internal const float Stagger=3f;
        internal const float ForwardSpeed=18f;
        internal const float UpwardSpeed=11f;

        /// <summary>
        /// The order matters to callers: a player without a spear gets WrongWeapon even when the
        /// other inputs are invalid, and NotLearned takes precedence over Cooldown and
        /// InsufficientStamina.
        /// </summary>
        internal static SpearDragonAvailability Evaluate(bool spearEquipped,int rank,
            float stamina,double now,double availableAt) {
            if(!spearEquipped) return SpearDragonAvailability.WrongWeapon;
            if(!Finite(now)||!Finite(availableAt)||!Finite(stamina)||now<0||
                availableAt<0||rank<0) return SpearDragonAvailability.InvalidState;
            if(rank<RequiredRank) return SpearDragonAvailability.NotLearned;
            if(now<availableAt) return SpearDragonAvailability.Cooldown;
            if(stamina<StaminaCost) return SpearDragonAvailability.InsufficientStamina;
            return SpearDragonAvailability.Ready;
        }

        internal static int ExcessRank(int rank)=>SpearArtRules.ExcessRank(
            rank,RequiredRank);
        /// <summary>
        /// Range is 3.5 times (1 + 0.06 × excess), so at the excess cap of 5 it reaches 3.5 × 1.3 =
        /// 4.55.
        /// </summary>
        internal static float Range(int rank)=>SpearArtRules.Reach(BaseRange,rank,RequiredRank);
        internal static float DamageMultiplier(int rank,float skillFactor)=>SpearArtRules.Damage(
            BaseDamageMultiplier,rank,RequiredRank,skillFactor);

        private static bool Finite(float value)=>!float.IsNaN(value)&&
            !float.IsInfinity(value);
        private static bool Finite(double value)=>!double.IsNaN(value)&&
            !double.IsInfinity(value);
    }
}
