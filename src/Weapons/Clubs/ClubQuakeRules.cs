/*
 * Holds constants and pure checks for the quake art. Evaluate applies the same ordered gate as the
 * crush art, starting from rank 1: weapon, rank, clock, cooldown, then stamina. Range passes the
 * legacy rank to ClubGravityRules.ImpactRadius. Damage uses the shared club art scaling with rank
 * 1 as the requirement.
 */
using System;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>Closed data for Gravity Wrath.</summary>
    internal static class ClubQuakeRules
    {
        internal const string ActionId = "club_quake";
        internal const int RequiredRank = 1;
        internal const float StaminaCost = 24f;
        /// <summary>
        /// Zero cooldown, so Evaluate reports Cooldown only when a caller passes an availableAt
        /// still in the future.
        /// </summary>
        internal const double CooldownSeconds = 0d;
        internal const float BaseRange = 10f;
        internal const float BaseDamageMultiplier = 1.1f;
        internal const float Knockback = 25f;
        internal const float Stagger = 3f;

        /// <summary>
        /// The first failing check wins. For example, a player at rank 0 holding a club with full
        /// stamina gets NotLearned.
        /// </summary>
        internal static ClubQuakeAvailability Evaluate(
            bool clubEquipped, int masteryRank, float stamina, double now, double availableAt)
        {
            if (!clubEquipped)
            {
                return ClubQuakeAvailability.WrongWeapon;
            }
            if (masteryRank < RequiredRank)
            {
                return ClubQuakeAvailability.NotLearned;
            }
            // Non-finite clock values report InvalidState, because NaN would otherwise pass the
            // cooldown comparison.
            if (!IsFinite(now) || !IsFinite(availableAt))
            {
                return ClubQuakeAvailability.InvalidState;
            }
            if (now < availableAt)
            {
                return ClubQuakeAvailability.Cooldown;
            }
            // NaN stamina would fail the `<` comparison and pass, so non-finite stamina is treated
            // as insufficient.
            if (!IsFinite(stamina) || stamina < StaminaCost)
            {
                return ClubQuakeAvailability.InsufficientStamina;
            }
            return ClubQuakeAvailability.Ready;
        }

        /// <summary>Delegates to the club's gravity field, which owns its reach
        /// curve.</summary>
        internal static float Range(int masteryRank)
        {
            // The legacy rank is computed with rank 1 as the requirement before the radius lookup.
            return ClubGravityRules.ImpactRadius(MasteryLadderRules.LegacyRank(masteryRank, RequiredRank));
        }

        internal static float DamageMultiplier(int masteryRank, float skillFactor)
        {
            return ClubArtScaleRules.Damage(BaseDamageMultiplier, masteryRank, RequiredRank, skillFactor);
        }

        private static bool IsFinite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        private static bool IsFinite(float value)
        {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }
    }
}
