/*
 * Rule functions for a cleave made of a chain of hits. They cover the readiness test, how many
 * hits mastery grants, each hit's damage share and side-to-side yaw, and range and damage scaling,
 * which is delegated to AxeArtRules.
 */
using System;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes
{
    internal static class AxeCleaveRules
    {
        internal const string ActionId = "axe_cleave";
        internal const int RequiredRank = 1;
        internal const float StaminaCost = 20f;
        internal const double CooldownSeconds = 8.0;
        internal const float BaseDamageMultiplier = 1.5f;
        internal const float BaseRange = 4.0f;
        internal const float HalfAngleDegrees = 40.0f;
        internal const float Knockback = 10.0f;
        internal const float Stagger = 2.0f;
        internal const float FollowUpSeconds = .22f;
        internal const float ChainYawDegrees = 22f;
        internal const float ChainHitShare = .8f;
        internal const float FinisherShare = 1.2f;
        internal const int MaxHitCount = 10;

        /// <summary>
        /// An already prepared cleave is reported before time validity, and non-finite stamina is
        /// reported as InsufficientStamina rather than InvalidState.
        /// </summary>
        internal static AxeCleaveAvailability Evaluate(bool axeEquipped, int masteryRank, float stamina, double now, double availableAt, bool prepared)
        {
            if (!axeEquipped) return AxeCleaveAvailability.WrongWeapon;
            if (masteryRank < RequiredRank) return AxeCleaveAvailability.NotLearned;
            if (prepared) return AxeCleaveAvailability.AlreadyPrepared;
            if (!IsFinite(now) || !IsFinite(availableAt)) return AxeCleaveAvailability.InvalidState;
            if (now < availableAt) return AxeCleaveAvailability.Cooldown;
            if (!IsFinite(stamina) || stamina < StaminaCost) return AxeCleaveAvailability.InsufficientStamina;
            return AxeCleaveAvailability.Ready;
        }

        /// <summary>
        /// Rank 1 gives 2 + 1 = 3 hits, rank 4 gives 6, rank 6 gives 8, and rank 7 or more jumps to
        /// the cap of 10. Ranks below 1 count as 1, and the outer clamps keep the result between 3
        /// and 10.
        /// </summary>
        internal static int HitCount(int masteryRank)
        {
            return Math.Min(MaxHitCount, Math.Max(3, masteryRank >= 7 ? MaxHitCount : 2 + Math.Max(1, masteryRank)));
        }

        /// <summary>
        /// Every hit except the last deals 0.8 of the base; the final hit deals 1.2.
        /// </summary>
        internal static float HitShare(int index, int count)
        {
            return index < count - 1 ? ChainHitShare : FinisherShare;
        }

        /// <summary>
        /// The first and last hits go straight ahead, and those between alternate: odd indices at
        /// -22 degrees, even ones at +22. For four hits the yaws are 0, -22, 22, 0.
        /// </summary>
        internal static float Yaw(int index, int count)
        {
            if (index == 0 || index >= count - 1) return 0f;
            return index % 2 != 1 ? ChainYawDegrees : -ChainYawDegrees;
        }

        internal static float Range(int masteryRank)
        {
            return AxeArtRules.Range(BaseRange, masteryRank, RequiredRank);
        }

        internal static float DamageMultiplier(int masteryRank, float skillFactor)
        {
            return AxeArtRules.Damage(BaseDamageMultiplier, masteryRank, RequiredRank, skillFactor);
        }

        static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
