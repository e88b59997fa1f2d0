/*
 * Routes the axe and club weapon-art ids to the matching controller on the player's session and
 * turns each outcome into an invocation result. Each branch matches one literal id and asks its
 * controller to prepare or execute. If the controller refuses, the branch maps the returned
 * availability to a reason key; that key is both shown through Notice and returned as the failure
 * reason. A null result means the id belongs to neither weapon, so the null-coalescing chain in
 * ExecuteAction moves on to the next weapon family.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider
    {
        /// <summary>
        /// Returns null for any id other than the four axe arts, so the caller's ?? chain keeps
        /// looking. For a matched id it always returns a concrete Succeeded or Failed result.
        /// </summary>
        private System.Nullable<ActionInvocationResult> ExecuteAxeArt(SwordPlayerSession session,
            string actionId)
        {
            var player = session.Player;
            if (actionId == "axe_cleave")
            {
                // Cleave is the only axe branch that calls TryPrepare instead of TryExecute, so
                // success here means the cleave is armed rather than already performed.
                if (!session.AxeCleave.TryPrepare(out var availability))
                {
                    // The chosen string is both the localization key for the message and the
                    // failure reason. For example, Cooldown gives "axe_cleave_cooldown", and any
                    // availability not listed falls through to "axe_cleave_unavailable".
                    var reason = availability == AxeCleaveAvailability.InsufficientStamina
                        ? "axe_cleave_stamina"
                        : availability == AxeCleaveAvailability.Cooldown
                            ? "axe_cleave_cooldown"
                            : availability == AxeCleaveAvailability.NotLearned
                                ? "axe_cleave_locked"
                                : availability == AxeCleaveAvailability.AlreadyPrepared
                                    ? "axe_cleave_prepared"
                                    : availability == AxeCleaveAvailability.WrongWeapon
                                        ? "axe_cleave_unavailable"
                                        : "axe_cleave_unavailable";
                    // Notice suppresses the same key if it repeats within three seconds. Holding
                    // the key therefore shows one message, while every press still returns Failed.
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "axe_whirl")
            {
                // Whirl, thirst and boomerang share one mapping: stamina, cooldown and not-learned
                // each get their own key, and every other availability becomes the "_unavailable"
                // key.
                if (!session.AxeWhirl.TryExecute(out var availability))
                {
                    var reason = availability == AxeWhirlAvailability.InsufficientStamina
                        ? "axe_whirl_stamina"
                        : availability == AxeWhirlAvailability.Cooldown
                            ? "axe_whirl_cooldown"
                            : availability == AxeWhirlAvailability.NotLearned
                                ? "axe_whirl_locked"
                                : "axe_whirl_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "axe_thirst")
            {
                if (!session.AxeThirst.TryExecute(out var availability))
                {
                    var reason = availability == AxeThirstAvailability.InsufficientStamina
                        ? "axe_thirst_stamina"
                        : availability == AxeThirstAvailability.Cooldown
                            ? "axe_thirst_cooldown"
                            : availability == AxeThirstAvailability.NotLearned
                                ? "axe_thirst_locked"
                                : "axe_thirst_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "axe_boomerang")
            {
                if (!session.AxeBoomerang.TryExecute(out var availability))
                {
                    var reason = availability == AxeBoomerangAvailability.InsufficientStamina
                        ? "axe_boomerang_stamina"
                        : availability == AxeBoomerangAvailability.Cooldown
                            ? "axe_boomerang_cooldown"
                            : availability == AxeBoomerangAvailability.NotLearned
                                ? "axe_boomerang_locked"
                                : "axe_boomerang_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // The default of a nullable result is null, which tells ExecuteAction that this id is
            // not an axe art.
            return default;
        }

        /// <summary>
        /// Same contract as ExecuteAxeArt for the five club ids. Any other id returns null so the
        /// next handler in the chain is tried.
        /// </summary>
        private System.Nullable<ActionInvocationResult> ExecuteClubArt(SwordPlayerSession session,
            string actionId)
        {
            var player = session.Player;
            if (actionId == "club_reinforce")
            {
                // Reinforce's controller hands back the reason key itself rather than an
                // availability value, so that key goes to Notice and Failed unchanged.
                if (session.ClubReinforce.TryExecute(out var Reason))
                    return ActionInvocationResult.Succeeded();
                Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            if (actionId == "club_quake")
            {
                if (!session.ClubQuake.TryExecute(out var availability))
                {
                    // Quake, spin, stand and crush each use the same three-way mapping, with every
                    // other availability becoming the "_unavailable" key of that art.
                    var reason = availability == ClubQuakeAvailability.InsufficientStamina
                        ? "club_quake_stamina"
                        : availability == ClubQuakeAvailability.Cooldown
                            ? "club_quake_cooldown"
                            : availability == ClubQuakeAvailability.NotLearned
                                ? "club_quake_locked"
                                : "club_quake_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "club_spin")
            {
                if (!session.ClubSpin.TryExecute(out var availability))
                {
                    var reason = availability == ClubSpinAvailability.InsufficientStamina
                        ? "club_spin_stamina"
                        : availability == ClubSpinAvailability.Cooldown
                            ? "club_spin_cooldown"
                            : availability == ClubSpinAvailability.NotLearned
                                ? "club_spin_locked"
                                : "club_spin_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "club_stand")
            {
                if (!session.ClubStand.TryExecute(out var availability))
                {
                    var reason = availability == ClubStandAvailability.InsufficientStamina
                        ? "club_stand_stamina"
                        : availability == ClubStandAvailability.Cooldown
                            ? "club_stand_cooldown"
                            : availability == ClubStandAvailability.NotLearned
                                ? "club_stand_locked"
                                : "club_stand_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "club_crush")
            {
                if (!session.ClubCrush.TryExecute(out var availability))
                {
                    var reason = availability == ClubCrushAvailability.InsufficientStamina
                        ? "club_crush_stamina"
                        : availability == ClubCrushAvailability.Cooldown
                            ? "club_crush_cooldown"
                            : availability == ClubCrushAvailability.NotLearned
                                ? "club_crush_locked"
                                : "club_crush_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Null here lets the chain continue to the spear, knife and polearm handlers.
            return default;
        }
    }
}
