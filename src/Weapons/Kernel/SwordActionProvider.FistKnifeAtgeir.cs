/*
 * Builds action-slot display states and runs activations for fist, knife and atgeir weapon arts.
 * Each TryGet…State method returns false for ids it does not own, and each Execute… method returns
 * null for foreign ids, so a caller can try the handlers one after another until one claims the
 * id. State methods only read cooldown, charge and equipped data from the session's runtimes.
 * Execute methods call those runtimes, which perform or refuse the action, and turn each refusal
 * into a message key that is both shown through Notice and carried in the failed result.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Knives;
using UnityEngine;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider
    {
        /// <summary>
        /// Bastion stays usable while it is active. Otherwise it needs valid fists, rank 4 or more,
        /// no remaining cooldown, and at least 18 talent resource. Its total cooldown is 30 seconds
        /// scaled by the talent cooldown factor; for example, a factor of 0.8 gives 24 seconds.
        /// </summary>
        private static bool TryGetFistState(SwordPlayerSession session, string actionId, out ActionSlotState state)
        {
            // Assigned first so the out parameter still holds an empty slot when the id is not a
            // fist technique and false is returned further down.
            state = ActionSlotState.Empty(-1);
            if (actionId == "fist_bastion")
            {
                // Read once and used three times: as the usable shortcut, for the punch capacity,
                // and for the equipped flag.
                bool Active = session.Fists.Bastion.Active;
                // Because && binds tighter than ||, Active alone makes the slot usable; otherwise
                // all four conditions must hold. The last value is the running bastion's
                // MaximumPunches while active, else the count FistBastionRules.Punches gives for
                // the current fist rank.
                state = new ActionSlotState(-1, actionId, Active ||
                                                   session.Fists.Valid && session.Fists.Rank >= FistBastionRules.RequiredRank &&
                                                   session.Fists.Bastion.Remaining <= 0f &&
                                                   WeaponTalents.Available(session.Player) >= FistBastionRules.Cost,
                        session.Fists.Bastion.Remaining,
                        FistBastionRules.Cooldown * FistPowerUsage.Talents(session).Cooldown,
                        session.Fists.Bastion.ChargedPunches,
                        Active
                            ? session.Fists.Bastion.MaximumPunches
                            : FistBastionRules.Punches(session.Fists.Rank))
                    .AsEquipped(Active);
                // True means the id was handled, even when the slot is shown as unusable.
                return true;
            }

            // While a fist technique is prepared, it shows its remaining charges. Otherwise it
            // shows the full attack count.
            if (!FistRules.TryGet(actionId, out var Definition))
                return false;
            // Computed once so the usable flag and the charge count agree on whether the technique
            // is prepared.
            bool Prepared = session.Fists.IsPrepared(actionId);
            // Only FistAvailability.Ready counts as usable when not prepared; any other value,
            // such as cooldown or stamina, disables the slot. The last argument is always the full
            // attack count, so while prepared the pair reads as charges left out of attacks, for
            // example 2 of 3. Equipped comes from Fists.Active, which is a separate check from
            // Prepared.
            state = new ActionSlotState(-1, actionId, Prepared ||
                    session.Fists.Availability(Definition) ==
                    FistAvailability.Ready, session.Fists.Remaining(Definition),
                    FistPowerUsage.Cooldown(Definition, session),
                    Prepared
                        ? session.Fists.ChargesOf(actionId)
                        : FistPowerUsage.Attacks(Definition, session),
                    FistPowerUsage.Attacks(Definition, session))
                .AsEquipped(session.Fists.Active(actionId));
            return true;
        }

        /// <summary>
        /// Returns null for ids that are not fist ids, so the caller's ?? chain moves on to the
        /// next handler.
        /// </summary>
        private ActionInvocationResult? ExecuteFistArt(SwordPlayerSession session, string id)
        {
            // Tested before the FistRules lookup, so this id always goes through the bastion
            // runtime even if FistRules also listed it.
            if (id == "fist_bastion")
            {
                // Execute both attempts the cast and reports why it refused through Failure;
                // nothing is shown on success.
                if (session.Fists.Bastion.Execute(out var Failure))
                    return ActionInvocationResult.Succeeded();
                // Any failure value not listed here, including ones added later to
                // FistAvailability, falls through to the generic tech_unavailable key.
                var Reason = Failure == FistAvailability.Stamina
                    ? "utility_stamina"
                    : Failure == FistAvailability.Cooldown
                        ? "tech_cooldown"
                        : Failure == FistAvailability.NotLearned
                            ? "fist_bastion_locked"
                            : "tech_unavailable";
                // A stamina failure gets only the HUD flash and no text notice; the
                // null-conditional skips the flash when no HUD exists, but the failed result still
                // carries the key.
                if (Failure == FistAvailability.Stamina)
                    global::Hud.instance?.StaminaBarEmptyFlash();
                else
                    Notice(session.Player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            // Default of the nullable result is null, which tells the caller this id is not a fist
            // technique.
            if (!FistRules.TryGet(id, out var Definition))
                return default;
            // Availability is only read when Execute returns false.
            if (session.Fists.Execute(Definition, out var Availability))
                return ActionInvocationResult.Succeeded();
            // NoCombo has its own message. NotLearned uses the id-specific "<id>_locked" key.
            var Fail = Availability == FistAvailability.NoCombo
                ? "fist_need_combo"
                : Availability == FistAvailability.Stamina
                    ? "utility_stamina"
                    : Availability == FistAvailability.Cooldown
                        ? "tech_cooldown"
                        : Availability == FistAvailability.NotLearned
                            ? id + "_locked"
                            : "tech_unavailable";
            // Same split as the bastion path: stamina flashes the bar, every other reason shows a
            // notice.
            if (Availability == FistAvailability.Stamina)
                global::Hud.instance?.StaminaBarEmptyFlash();
            else
                Notice(session.Player, Fail);
            return ActionInvocationResult.Failed(Fail);
        }

        /// <summary>
        /// Deadly rhythm stays shown as equipped after preparation ends, for as long as the knife
        /// critical runtime has time remaining.
        /// </summary>
        private static bool TryGetKnifeCriticalState(SwordPlayerSession session, string actionId, out ActionSlotState state)
        {
            // Set to default rather than Empty, so callers must rely on the return value, not on
            // the state contents, when false comes back.
            state = default;
            if (actionId != "knife_deadly_rhythm")
                return false;
            // The runtime is read only for Remaining, which keeps the slot marked as equipped
            // after preparation ends.
            var Runtime = session.KnifeCritical;
            var Ability = WeaponArtActions.Find(actionId);
            // Only one weapon art can be prepared at a time through PreparedId, so preparing
            // another art clears this flag. Prepared also counts as usable during cooldown, and
            // both charge values below are 0, so this slot never shows a counter.
            bool Prepared = session.WeaponArts.PreparedId == actionId;
            // Ability comes from WeaponArtActions.Find and is dereferenced without a check, so
            // this id has to be present in that catalog.
            state = new ActionSlotState(-1, actionId,
                    Prepared || session.WeaponArts.Ready(Ability), session.WeaponArts.Remaining(Ability),
                    Ability.Cooldown, 0, 0)
                .AsEquipped(Prepared || Runtime.Remaining > 0f);
            return true;
        }

        /// <summary>
        /// Returns null for ids that are not knife ids. Veil and dance toggle: a second press while
        /// active cancels instead of casting again.
        /// </summary>
        private ActionInvocationResult? ExecuteKnifeArt(SwordPlayerSession session, string actionId)
        {
            // Cached for the Notice calls in every branch.
            var player = session.Player;
            if (actionId == "knife_ravenstep")
            {
                // ToggleAim reports success and, on failure, an optional reason key through one
                // call.
                if (session.RavenStep.ToggleAim(out var Reason))
                    return ActionInvocationResult.Succeeded();
                // ToggleAim may fail without a reason, so a generic key is substituted.
                Reason ??= "tech_unavailable";
                // Ravenstep shows a notice for every failure and has no stamina flash, unlike the
                // fist paths.
                Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            // Veil and dance test their active flag before trying to cast, so a second press
            // cancels instead of reporting a cooldown or stamina refusal.
            if (actionId == "knife_veil")
            {
                if (session.KnifeVeil.Active)
                {
                    session.KnifeVeil.Cancel();
                    // Cancelling always counts as success, whatever state the runtime is left in.
                    return ActionInvocationResult.Succeeded();
                }

                if (session.KnifeVeil.TryExecute(out var availability))
                    return ActionInvocationResult.Succeeded();
                // Veil uses the shared tech_cooldown key for cooldowns, while dance, fan and parry
                // use their own prefixed cooldown keys.
                var Reason = availability == KnifeVeilAvailability.InsufficientStamina
                    ? "knife_veil_stamina"
                    : availability == KnifeVeilAvailability.Cooldown
                        ? "tech_cooldown"
                        : availability == KnifeVeilAvailability.NotLearned
                            ? "knife_veil_locked"
                            : "knife_veil_unavailable";
                // Knife paths always show a text notice, stamina refusals included.
                Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            if (actionId == "knife_dance")
            {
                if (session.KnifeDance.IsActive)
                {
                    session.KnifeDance.Cancel();
                    return ActionInvocationResult.Succeeded();
                }

                // TryActivate is only reached when the dance is not already running.
                if (!session.KnifeDance.TryActivate(out var availability))
                {
                    var Reason = availability == KnifeDanceAvailability.InsufficientStamina
                        ? "knife_dance_stamina"
                        : availability == KnifeDanceAvailability.Cooldown
                            ? "knife_dance_cooldown"
                            : availability == KnifeDanceAvailability.NotLearned
                                ? "knife_dance_locked"
                                : "knife_dance_unavailable";
                    Notice(player, Reason);
                    return ActionInvocationResult.Failed(Reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "knife_fan")
            {
                // The fan fires in deferred mode only on later pulses of a prepared attack, where
                // PulseIndex is greater than 0.
                bool Deferred = session.PreparedWeaponAttacks.IsPrepared(actionId) &&
                                session.PreparedWeaponAttacks.PulseIndex(actionId) > 0;
                // Deferred is false when the fan is not prepared or on its first pulse, where the
                // index is 0. For example, a prepared fan at pulse 2 passes true.
                if (!session.KnifeFan.TryExecute(out var availability, Deferred))
                {
                    var Reason = availability == KnifeFanAvailability.InsufficientStamina
                        ? "knife_fan_stamina"
                        : availability == KnifeFanAvailability.Cooldown
                            ? "knife_fan_cooldown"
                            : availability == KnifeFanAvailability.NotLearned
                                ? "knife_fan_locked"
                                : "knife_fan_unavailable";
                    Notice(player, Reason);
                    return ActionInvocationResult.Failed(Reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Parry has no active check, so every press is a fresh attempt.
            if (actionId == "knife_parry")
            {
                if (!session.KnifeParry.TryExecute(out var availability))
                {
                    var Reason = availability == KnifeParryAvailability.InsufficientStamina
                        ? "knife_parry_stamina"
                        : availability == KnifeParryAvailability.Cooldown
                            ? "knife_parry_cooldown"
                            : availability == KnifeParryAvailability.NotLearned
                                ? "knife_parry_locked"
                                : "knife_parry_unavailable";
                    Notice(player, Reason);
                    return ActionInvocationResult.Failed(Reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Null for any id none of the knife branches matched.
            return default;
        }

        /// <summary>
        /// Availability is recomputed here instead of being asked for: the element must be known,
        /// off cooldown, and the player alive, steady, not teleporting or swimming, holding a
        /// polearm and with enough stamina. The total cooldown is fixed at 18 seconds.
        /// </summary>
        private static bool TryGetAtgeirElementState(SwordPlayerSession session, string id,
            out ActionSlotState state)
        {
            // Find returns null for ids that are not atgeir elements; Empty is assigned before the
            // null check so a false return still carries an empty slot.
            var Definition = AtgeirElementRules.Find(id);
            state = ActionSlotState.Empty(-1);
            if (Definition == null) return false;
            var player = session.Player;
            bool Prepared = session.PreparedWeaponAttacks.IsPrepared(id);
            // The element cooldown is passed as the remaining time, and the same value gates
            // availability below.
            float Cooldown = session.PreparedWeaponAttacks.ElementCooldown(id);
            // The short-circuit order matters: player != null is tested before any player call,
            // and the ?. chain yields null when no weapon is held, which fails the polearm
            // comparison. Unlike the fist path, being prepared does not force usable here.
            bool Available = session.PreparedWeaponAttacks.ElementKnown(id) && Cooldown <= 0f &&
                             player != null && !player.IsDead() && !player.IsStaggering() &&
                             !player.IsTeleporting() && !player.IsSwimming() &&
                             player.GetCurrentWeapon()?.m_shared?.m_skillType ==
                             Skills.SkillType.Polearms && player.HaveStamina(Definition.Cost);
            // Charges and maximum show only while prepared and are 0 and 0 otherwise, so an
            // unprepared element shows no counter. A prepared element with cooldown left shows as
            // equipped but unusable.
            state = new ActionSlotState(-1, id,
                    Available, Cooldown, AtgeirElementRules.Cooldown, Prepared
                        ? session.PreparedWeaponAttacks.Charges(id)
                        : 0, Prepared ? session.PreparedWeaponAttacks.Maximum(id) : 0)
                .AsEquipped(Prepared);
            return true;
        }

        /// <summary>
        /// Returns null for ids that are not atgeir ids. Each failure reason key is "&lt;id&gt;_"
        /// followed by stamina, cooldown, locked or unavailable.
        /// </summary>
        private ActionInvocationResult? ExecuteAtgeirArt(SwordPlayerSession session, string actionId)
        {
            // Cached for the Notice calls in every branch.
            var player = session.Player;
            // All four atgeir branches follow the same pattern: TryExecute, map the refusal to a
            // prefixed key, show a notice and return the failure. None of them has a toggle or a
            // stamina flash.
            if (actionId == "atgeir_sweep")
            {
                if (!session.AtgeirSweep.TryExecute(out var availability))
                {
                    var reason = availability == AtgeirSweepAvailability.InsufficientStamina
                        ? "atgeir_sweep_stamina"
                        : availability == AtgeirSweepAvailability.Cooldown
                            ? "atgeir_sweep_cooldown"
                            : availability == AtgeirSweepAvailability.NotLearned
                                ? "atgeir_sweep_locked"
                                : "atgeir_sweep_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Same mapping as sweep, with the gale prefix and availability enum.
            if (actionId == "atgeir_gale")
            {
                if (!session.AtgeirGale.TryExecute(out var availability))
                {
                    var reason = availability == AtgeirGaleAvailability.InsufficientStamina
                        ? "atgeir_gale_stamina"
                        : availability == AtgeirGaleAvailability.Cooldown
                            ? "atgeir_gale_cooldown"
                            : availability == AtgeirGaleAvailability.NotLearned
                                ? "atgeir_gale_locked"
                                : "atgeir_gale_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Same mapping as sweep, with the mill prefix and availability enum.
            if (actionId == "atgeir_mill")
            {
                if (!session.AtgeirMill.TryExecute(out var availability))
                {
                    var reason = availability == AtgeirMillAvailability.InsufficientStamina
                        ? "atgeir_mill_stamina"
                        : availability == AtgeirMillAvailability.Cooldown
                            ? "atgeir_mill_cooldown"
                            : availability == AtgeirMillAvailability.NotLearned
                                ? "atgeir_mill_locked"
                                : "atgeir_mill_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Same mapping as sweep, with the reap prefix and availability enum.
            if (actionId == "atgeir_reap")
            {
                if (!session.AtgeirReap.TryExecute(out var availability))
                {
                    var reason = availability == AtgeirReapAvailability.InsufficientStamina
                        ? "atgeir_reap_stamina"
                        : availability == AtgeirReapAvailability.Cooldown
                            ? "atgeir_reap_cooldown"
                            : availability == AtgeirReapAvailability.NotLearned
                                ? "atgeir_reap_locked"
                                : "atgeir_reap_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // Null for any id none of the atgeir branches matched.
            return default;
        }
    }
}
