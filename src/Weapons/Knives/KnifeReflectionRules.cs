/*
 * Fixed tuning for the technique with id knife_echo: it needs rank 3 and costs 24 stamina, has a
 * 12-second cooldown, and sets separate range, cone width, target radius and owner-travel limits.
 */
using BepInEx.Bootstrap;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal static class KnifeReflectionRules
    {
        internal const string Id = "knife_echo";
        internal const int RequiredRank = 3;
        internal const float StaminaCost = 24f;
        internal const float CooldownSeconds = 12f;
        internal const float BaseDamageMultiplier = 0.32f;
        internal const float BaseRange = 2.8f;
        internal const float WidthDegrees = 75f;
        internal const float Knockback = 1f;
        internal const float Stagger = 0.4f;
        /// <summary>
        /// An int, unlike the float figures around it, so any division by it in integer math
        /// truncates.
        /// </summary>
        internal const int CostDivisor = 6;
        internal const float TargetRadius = 8f;
        internal const float MaximumOwnerTravel = 3f;
        internal const float AttackSpeed = 1.2f;
    }
}
