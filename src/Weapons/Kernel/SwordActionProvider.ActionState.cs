/*
 * Builds the display state of an action slot (availability, remaining and total cooldown, charges,
 * maximum, equipped flag) from an action id. TryGetActionStateCore reads the current plugin
 * session and tries a fixed chain of lookups, returning at the first one that claims the id. The
 * chain runs through helper lookups, tactical arts, a generic prepared-attack state, more helpers,
 * hard-coded per-id blocks, the technique catalog and finally the session utilities. Returning
 * false means the id is empty, removed or unknown, or that no state should be shown. Every state
 * here is built with -1 as its first argument.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Knives;
using UnityEngine;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider
    {
        /// <summary>
        /// Finds slot state in a fixed order. Element, projection, repair, tactical and ravenstep
        /// checks come before the prepared-attack check, so those ids keep their own state even
        /// while prepared. Anything after that is overridden by a generic prepared state when
        /// prepared.
        /// </summary>
        private bool TryGetActionStateCore(string actionId, out ActionSlotState state)
        {
            // Every false return leaves this empty state in the out parameter.
            state = ActionSlotState.Empty(-1);
            // Removed ids are rejected before any session lookup, so they never report state even
            // if a runtime still knows them.
            if (string.IsNullOrEmpty(actionId) || SwordRemovedActions.IsRemoved(actionId))
                return false;
            var session = MTSwordPlugin.Current?.Session;
            // A dead player or a missing session shows no state at all, not merely an unavailable
            // one.
            if (session == null || session.Player == null || session.Player.IsDead())
                return false;
            // Each helper returns false for ids it does not claim; the next helper overwrites the
            // out state, so no earlier value leaks through.
            if (TryGetAtgeirElementState(session, actionId, out state))
                return true;

            if (TryGetSpearProjectionState(session, actionId, out state))
                return true;

            if (TryGetMasterRepairState(session, actionId, out state))
                return true;

            var tactical = TacticalArtCatalog.Find(actionId);
            if (tactical != null)
            {
                // An equipped tactical art counts as available even when its Reason reports a
                // blocking key.
                bool TacticalEquipped = session.TacticalArts.Active(tactical);
                state = new ActionSlotState(-1, actionId, TacticalEquipped ||
                                                   session.TacticalArts.Reason(tactical) == null,
                        session.TacticalArts.Remaining(tactical),
                        tactical.Cooldown, 1, 1)
                    .AsEquipped(TacticalEquipped);
                return true;
            }

            var player = session.Player;
            // Ravenstep reads as equipped both while active and while aiming.
            if (actionId == "knife_ravenstep")
            {
                state = new ActionSlotState(-1, actionId,
                        session.RavenStep.Reason == null,
                        session.RavenStep.Remaining,
                        RavenStepRules.Cooldown, 1,
                        1)
                    .AsEquipped(session.RavenStep.Active || session.RavenStep.Aiming);
                return true;
            }

            // held may be null; melee is computed once here and used only by the utilities loop at
            // the end.
            var held = player.GetCurrentWeapon();
            bool melee = IsMeleeWeapon(held);
            // Any prepared attack that reaches this point reports as available with no cooldown,
            // regardless of stamina or weapon.
            if (session.PreparedWeaponAttacks.IsPrepared(actionId))
            {
                state = new ActionSlotState(-1, actionId, true,
                    0f, 0f,
                    session.PreparedWeaponAttacks.Charges(actionId),
                    session.PreparedWeaponAttacks.Maximum(actionId));
                return true;
            }

            // These helpers sit after the prepared check, so a prepared id they would claim shows
            // the generic prepared state instead.
            if (TryGetKnifeCriticalState(session, actionId, out state))
                return true;
            if (TryGetWeaponArtState(session, actionId, out state))
                return true;
            if (TryGetFistState(session, actionId, out state))
                return true;
            // Ready already covers state, weapon, rank, cooldown and stamina, so no extra checks
            // are needed here; the remaining time comes from the runtime's deadline and the total
            // is passed as 0.
            if (actionId == "club_reinforce")
            {
                state = new ActionSlotState(-1, actionId,
                    session.ClubReinforce.Ready,
                    session.ClubReinforce.CooldownRemaining, 0f,
                    1, 1);
                return true;
            }

            if (actionId == "knife_veil")
            {
                // An active veil counts as available and equipped; its total is fixed at 25
                // seconds.
                var active = session.KnifeVeil.Active;
                state = new ActionSlotState(-1, actionId, active ||
                                                   session.KnifeVeil.Availability ==
                                                   KnifeVeilAvailability.Ready,
                        session.KnifeVeil.CooldownRemaining,
                        25f, 1,
                        1)
                    .AsEquipped(active);
                return true;
            }

            // Instant bow ids are claimed by the helper before the preparable bow blocks below.
            if (TryGetInstantBowState(session, actionId, out state))
                return true;
            if (actionId == "bow_piercing")
            {
                var availability = session.BowPiercing.Availability;
                // Cooldown is shown only when availability is Cooldown, so another blocking reason
                // never shows a stale timer.
                float cooldown = availability == BowPiercingAvailability.Cooldown
                    ? session.BowPiercing.CooldownRemaining
                    : 0f;
                // A bow preparation counts as equipped only while a bow is actually held, but it
                // stays available while prepared.
                state = new ActionSlotState(-1, actionId,
                        session.BowPiercing.IsPrepared ||
                                     availability == BowPiercingAvailability.Ready,
                        cooldown, (float)session.BowPiercing.CooldownTotal,
                        1, 1)
                    .AsEquipped(session.BowPiercing.IsPrepared && held?.m_shared?.m_skillType ==
                        Skills.SkillType.Bows);
                return true;
            }

            // God, bind and rain follow the same shape as piercing: a timer only when availability
            // is Cooldown, available while prepared, equipped only with a bow held.
            if (actionId == "bow_god")
            {
                var availability = session.BowGod.Availability;
                float cooldown = availability == BowGodAvailability.Cooldown
                    ? session.BowGod.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                        session.BowGod.IsPrepared ||
                                     availability == BowGodAvailability.Ready,
                        cooldown, (float)session.BowGod.CooldownTotal,
                        1, 1)
                    .AsEquipped(session.BowGod.IsPrepared && held?.m_shared?.m_skillType ==
                        Skills.SkillType.Bows);
                return true;
            }

            if (actionId == "bow_bind")
            {
                var availability = session.BowBind.Availability;
                float cooldown = availability == BowBindAvailability.Cooldown
                    ? session.BowBind.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                        session.BowBind.IsPrepared ||
                                     availability == BowBindAvailability.Ready,
                        cooldown, (float)session.BowBind.CooldownTotal,
                        1, 1)
                    .AsEquipped(session.BowBind.IsPrepared && held?.m_shared?.m_skillType ==
                        Skills.SkillType.Bows);
                return true;
            }

            if (actionId == "bow_rain")
            {
                var availability = session.BowRain.Availability;
                float cooldown = availability == BowRainAvailability.Cooldown
                    ? session.BowRain.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                        session.BowRain.IsPrepared ||
                                     availability == BowRainAvailability.Ready,
                        cooldown, (float)session.BowRain.CooldownTotal,
                        1, 1)
                    .AsEquipped(session.BowRain.IsPrepared && held?.m_shared?.m_skillType ==
                        Skills.SkillType.Bows);
                return true;
            }

            // For example, a prepared cleave with 2 of 3 charges shows 2/3; an unprepared one
            // shows 3/3.
            if (actionId == "axe_cleave")
            {
                var availability = session.AxeCleave.Availability;
                float cooldown = availability == AxeCleaveAvailability.Cooldown
                    ? session.AxeCleave.CooldownRemaining
                    : 0f;
                // Cleave shows its remaining charges while prepared and its full maximum
                // otherwise. The 8-second total is fixed here, not read from the runtime.
                state = new ActionSlotState(-1, actionId,
                    session.AxeCleave.IsPrepared || availability ==
                    AxeCleaveAvailability.Ready, cooldown,
                    8f,
                    session.AxeCleave.IsPrepared
                        ? session.AxeCleave.Charges
                        : session.AxeCleave.Maximum,
                    session.AxeCleave.Maximum)
                    .AsEquipped(session.AxeCleave.IsPrepared &&
                                held?.m_shared?.m_skillType == Skills.SkillType.Axes);
                return true;
            }

            // This block and the club, spear vault, guard, dragon, knife fan, parry and atgeir
            // blocks below take availability from Ready alone and never call AsEquipped, so they
            // never show as equipped.
            if (actionId == "axe_whirl")
            {
                var availability = session.AxeWhirl.Availability;
                float cooldown = availability == AxeWhirlAvailability.Cooldown
                    ? session.AxeWhirl.CooldownRemaining
                    : 0f;
                // A total of 0 here and in the similar blocks below means no fixed total is given
                // for the cooldown display.
                state = new ActionSlotState(
                    -1,
                    actionId,
                    availability == AxeWhirlAvailability.Ready,
                    cooldown,
                    0f,
                    1,
                    1);
                return true;
            }

            if (actionId == "axe_thirst")
            {
                var availability = session.AxeThirst.Availability;
                float cooldown = availability == AxeThirstAvailability.Cooldown
                    ? session.AxeThirst.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(
                    -1,
                    actionId,
                    availability == AxeThirstAvailability.Ready,
                    cooldown,
                    0f,
                    1,
                    1);
                return true;
            }

            if (actionId == "axe_boomerang")
            {
                var availability = session.AxeBoomerang.Availability;
                float cooldown = availability == AxeBoomerangAvailability.Cooldown
                    ? session.AxeBoomerang.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(
                    -1,
                    actionId,
                    availability == AxeBoomerangAvailability.Ready,
                    cooldown,
                    0f,
                    1,
                    1);
                return true;
            }

            if (actionId == "club_quake")
            {
                var availability = session.ClubQuake.Availability;
                float cooldown = availability == ClubQuakeAvailability.Cooldown
                    ? session.ClubQuake.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == ClubQuakeAvailability.Ready,
                    cooldown,
                    0f,
                    1, 1);
                return true;
            }

            if (actionId == "club_spin")
            {
                var availability = session.ClubSpin.Availability;
                float cooldown = availability == ClubSpinAvailability.Cooldown
                    ? session.ClubSpin.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == ClubSpinAvailability.Ready,
                    cooldown, 0f, 1,
                    1);
                return true;
            }

            if (actionId == "club_stand")
            {
                // Club stand passes a fixed 24-second total rather than 0.
                var availability = session.ClubStand.Availability;
                float cooldown = availability == ClubStandAvailability.Cooldown
                    ? session.ClubStand.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == ClubStandAvailability.Ready,
                    cooldown,
                    24f, 1,
                    1);
                return true;
            }

            if (actionId == "club_crush")
            {
                var availability = session.ClubCrush.Availability;
                float cooldown = availability == ClubCrushAvailability.Cooldown
                    ? session.ClubCrush.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == ClubCrushAvailability.Ready,
                    cooldown, 0f, 1,
                    1);
                return true;
            }

            if (actionId == "spear_lunge")
            {
                var availability = session.SpearLunge.Availability;
                float cooldown = availability == SpearLungeAvailability.Cooldown
                    ? session.SpearLunge.CooldownRemaining
                    : 0f;
                // Lunge follows the bow pattern but checks for a spear in hand before showing
                // equipped.
                state = new ActionSlotState(-1, actionId,
                        session.SpearLunge.IsPrepared ||
                                     availability == SpearLungeAvailability.Ready,
                        cooldown, 0f,
                        1, 1)
                    .AsEquipped(session.SpearLunge.IsPrepared && held?.m_shared?.m_skillType ==
                        Skills.SkillType.Spears);
                return true;
            }

            if (actionId == "knife_dance")
            {
                var availability = session.KnifeDance.Availability;
                float cooldown = availability == KnifeDanceAvailability.Cooldown
                    ? session.KnifeDance.CooldownRemaining
                    : 0f;
                // Knife dance counts as available and equipped while active, using IsActive
                // instead of IsPrepared, with a fixed 30-second total.
                state = new ActionSlotState(-1, actionId,
                        session.KnifeDance.IsActive ||
                                     availability == KnifeDanceAvailability.Ready,
                        cooldown, 30f,
                        1, 1)
                    .AsEquipped(session.KnifeDance.IsActive && held?.m_shared?.m_skillType ==
                        Skills.SkillType.Knives);
                return true;
            }

            if (actionId == "spear_vault")
            {
                var availability = session.SpearVault.Availability;
                float cooldown = availability == SpearVaultAvailability.Cooldown
                    ? session.SpearVault.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == SpearVaultAvailability.Ready,
                    cooldown,
                    0f, 1,
                    1);
                return true;
            }

            if (actionId == "spear_guard")
            {
                var availability = session.SpearGuard.Availability;
                float cooldown = availability == SpearGuardAvailability.Cooldown
                    ? session.SpearGuard.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == SpearGuardAvailability.Ready,
                    cooldown,
                    0f, 1, 1);
                return true;
            }

            if (actionId == "spear_dragon")
            {
                var availability = session.SpearDragon.Availability;
                float cooldown = availability == SpearDragonAvailability.Cooldown
                    ? session.SpearDragon.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == SpearDragonAvailability.Ready,
                    cooldown, 0f,
                    1, 1);
                return true;
            }

            if (actionId == "knife_fan")
            {
                var availability = session.KnifeFan.Availability;
                float cooldown = availability == KnifeFanAvailability.Cooldown
                    ? session.KnifeFan.CooldownRemaining
                    : 0f;
                // Fan and parry pass fixed totals of 12 and 10 seconds.
                state = new ActionSlotState(-1, actionId,
                    availability == KnifeFanAvailability.Ready,
                    cooldown,
                    12f,
                    1, 1);
                return true;
            }

            if (actionId == "knife_parry")
            {
                var availability = session.KnifeParry.Availability;
                float cooldown = availability == KnifeParryAvailability.Cooldown
                    ? session.KnifeParry.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == KnifeParryAvailability.Ready,
                    cooldown,
                    10f, 1,
                    1);
                return true;
            }

            if (actionId == "atgeir_sweep")
            {
                var availability = session.AtgeirSweep.Availability;
                float cooldown = availability == AtgeirSweepAvailability.Cooldown
                    ? session.AtgeirSweep.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == AtgeirSweepAvailability.Ready,
                    cooldown, 0f, 1, 1);
                return true;
            }

            if (actionId == "atgeir_gale")
            {
                var availability = session.AtgeirGale.Availability;
                float cooldown = availability == AtgeirGaleAvailability.Cooldown
                    ? session.AtgeirGale.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == AtgeirGaleAvailability.Ready,
                    cooldown, 0f, 1, 1);
                return true;
            }

            if (actionId == "atgeir_mill")
            {
                var availability = session.AtgeirMill.Availability;
                float cooldown = availability == AtgeirMillAvailability.Cooldown
                    ? session.AtgeirMill.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == AtgeirMillAvailability.Ready,
                    cooldown, 0f, 1, 1);
                return true;
            }

            if (actionId == "atgeir_reap")
            {
                var availability = session.AtgeirReap.Availability;
                float cooldown = availability == AtgeirReapAvailability.Cooldown
                    ? session.AtgeirReap.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId,
                    availability == AtgeirReapAvailability.Ready,
                    cooldown, 0f, 1, 1);
                return true;
            }

            // These locals are shared by the technique branch and the utilities loop; each branch
            // assigns ready before use.
            bool ready = false;
            float totalCooldown = 0f;
            float launchCooldown = 0f;
            // Technique readiness requires usability with the held weapon, enough rank, enough
            // stamina and no remaining launch cooldown.
            if (SwordTechniqueCatalog.TryGet(actionId, out var technique))
            {
                // All three must hold; for example, rank 4 against a required 5 is not ready even
                // with full stamina.
                ready = session.Techniques.UsableWith(actionId, held) &&
                        session.TechniqueRank(technique) >= technique.RequiredRank &&
                        session.Player.GetStamina() >= technique.StaminaCost;
                // Any remaining launch cooldown overrides the earlier result, whatever the rank
                // and stamina.
                session.Techniques.GetCooldown(actionId, out launchCooldown, out totalCooldown);
                if (launchCooldown > 0f) ready = false;
                int maxCharges = session.Techniques.MaxCharges(actionId);
                // Charges default to the maximum and are lowered below only for prepared or active
                // states.
                int charges = maxCharges;
                // Air slash shows its live charges only while it is prepared.
                if (actionId == "air_slash" && session.AirSlash != null && session.AirSlash.Prepared)
                    charges = session.AirSlash.Charges;
                // The flow branch runs after the air slash check, so for a flow id its values
                // replace any set above.
                if (FlowGuard.Is(actionId))
                {
                    // Plain "flow" reports 0 maximum charges; other flow ids take theirs from the
                    // flow runtime. Live charges are shown only while that flow is active.
                    maxCharges = actionId == "flow" ? 0 : session.Flow.MaxChargesFor(actionId);
                    charges = session.Flow.IsActive(actionId) ? session.Flow.Charges : maxCharges;
                }

                // Only multi-charge techniques read prepared charges; a maximum of 1 keeps the
                // default.
                if (maxCharges > 1 && session.Techniques.IsPrepared(actionId))
                {
                    charges = session.Techniques.ChargesOf(actionId);
                    // When a multi-charge prepared technique reaches zero charges but has no
                    // cooldown, the display shows it as full again.
                    if (charges <= 0 && launchCooldown <= 0f) charges = maxCharges;
                }

                state = new ActionSlotState(-1, actionId, ready,
                    launchCooldown, totalCooldown,
                    charges, maxCharges);
                return true;
            }

            // A linear search; the first utility whose Ability.Id matches wins.
            for (int i = 0; i < session.Utilities.Length; i++)
            {
                var ability = session.Utilities[i];
                if (ability.Ability.Id != actionId) continue;
                // Utilities need a melee weapon, enough style rank, enough stamina and eitr, their
                // own cooldown clear, and CanApply to pass.
                ready = melee &&
                        session.Progress.RankFor(ability.Ability.Style) >= ability.Ability.Rank &&
                        session.Player.GetStamina() >= ability.Ability.Stamina &&
                        session.Player.GetEitr() >= ability.Ability.Mana &&
                        ability.CanExecute(Time.timeAsDouble) &&
                        ability.Ability.CanApply(session);
                // Utilities always report one charge of one.
                state = new ActionSlotState(-1, actionId, ready,
                    ability.RemainingCooldown(Time.timeAsDouble), ability.TotalCooldown,
                    1, 1);
                return true;
            }

            // No lookup claimed the id, so the caller gets the empty state and false.
            return false;
        }

        /// <summary>
        /// Claims only ids that WeaponArtActions.Find knows; the art currently prepared counts as
        /// available and equipped even if Ready would fail.
        /// </summary>
        private static bool TryGetWeaponArtState(SwordPlayerSession session, string actionId,
            out ActionSlotState state)
        {
            state = ActionSlotState.Empty(-1);
            var ability = WeaponArtActions.Find(actionId);
            if (ability == null) return false;
            // PreparedId is compared with the id by string equality, so a null PreparedId never
            // matches a claimed id.
            bool active = session.WeaponArts.PreparedId == actionId;
            state = new ActionSlotState(
                    -1,
                    actionId,
                    active || session.WeaponArts.Ready(ability),
                    session.WeaponArts.Remaining(ability),
                    ability.Cooldown,
                    1,
                    1)
                .AsEquipped(active);
            return true;
        }
    }
}
