/*
 * For an action id, finds the rule set that owns it and returns the player's current rank from the
 * matching progression source, together with the rank that rule demands and two extra flags. The
 * sources differ by family: weapon mastery per weapon kind, the fist session rank, tactical art
 * ranks, weapon-art ranks, technique ranks, utility style progress, or MasterRepair's highest
 * rank. Catalog lookups run before the long list of fixed string comparisons, and the method only
 * reads session state.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Clubs;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider
    {
        /// <summary>
        /// Maps an action id to the player's current rank, the required rank, and two extra gate
        /// flags. Null means the id is unrecognised or removed, and IsKnown treats that as unknown.
        /// The checks run in order, so an id matched by an earlier catalog is never seen by a later
        /// one.
        /// </summary>
        internal static WeaponPowerRequirement RequirementFor(SwordPlayerSession session, string actionId)
        {
            // A null session, an empty id or a removed id all return null before any catalog is
            // consulted, so a removed id never reports a requirement even if a catalog still lists
            // it.
            if (session == null || string.IsNullOrEmpty(actionId) || SwordRemovedActions.IsRemoved(actionId)) return null;
            // Spear teleport needs spear mastery rank 3.
            if (actionId == "spear_teleport")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), SpearTeleportRules.Rank, true, true);
            // Find returns null for ids that are not atgeir elements, so those ids continue to the
            // next check.
            var atgeir = AtgeirElementRules.Find(actionId);
            if (atgeir != null)
            {
                // Read once and used both as the reported current rank and as the input to
                // EikthyrGate.
                int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Polearms);
                // An element flagged NeedsEikthyr is additionally gated on EikthyrGate at the
                // current polearm rank.
                return new WeaponPowerRequirement(
                    rank,
                    atgeir.Rank,
                    !atgeir.NeedsEikthyr || EikthyrGate.Met(rank),
                    true);
            }
            // Kind returns a negative value for ids that are not projections. For 0 and above, the
            // required rank comes from RequiredRank(projection); for example, kind 3 at a rank
            // that fails EikthyrGate gives a false third flag, while kind 1 always gives true.
            int projection = SpearProjectionRules.Kind(actionId);
            if (projection >= 0)
            {
                int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
                // Projection kind 3 alone carries the extra EikthyrGate condition.
                return new WeaponPowerRequirement(
                    rank,
                    SpearProjectionRules.RequiredRank(projection),
                    projection != 3 || EikthyrGate.Met(rank),
                    true);
            }
            // The required rank is the literal 2 rather than a rules constant.
            if (actionId == "bow_volley")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 2, true, true);
            // The current rank comes from MasterRepair.HighestRank(session), not from a weapon
            // mastery.
            if (actionId == "master_repair")
                return new WeaponPowerRequirement(
                    MasterRepair.HighestRank(session),
                    MasterRepair.RequiredRank,
                    true,
                    true);
            if (actionId == "knife_ravenstep")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), RavenStepRules.Rank, true, true);
            // Bastion reads session.Fists.Rank, a different source from the Fists weapon mastery
            // rank used for the other fist techniques below.
            if (actionId == "fist_bastion")
                return new WeaponPowerRequirement(session.Fists.Rank, FistBastionRules.RequiredRank, true, true);
            // The current rank comes from the tactical art's own rank. The fourth flag is false
            // only for tactical arts on the crossbow skill.
            var tactical = TacticalArtCatalog.Find(actionId);
            if (tactical != null)
                return new WeaponPowerRequirement(session.TacticalArts.Rank(tactical), tactical.Rank, true,
                    tactical.Skill !=
                    Skills.SkillType.Crossbows);
            // Fist techniques are gated on Fists weapon mastery against each definition's Rank.
            if (FistRules.TryGet(actionId, out var fist))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Fists), fist.Rank, true,
                    true);
            // Weapon arts report their rank through WeaponArts.RankFor, which is separate from
            // weapon mastery.
            var weaponArt = WeaponArtActions.Find(actionId);
            if (weaponArt != null)
            {
                return new WeaponPowerRequirement(session.WeaponArts.RankFor(weaponArt),
                    weaponArt.Rank, true, true);
            }

            // Knife veil is matched only after the catalogs above, so an entry for this id in any
            // of them would win.
            if (actionId == "knife_veil")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), KnifeVeilRules.RequiredRank, true, true);
            // Techniques report TechniqueRank against RequiredRank.
            if (SwordTechniqueCatalog.TryGet(actionId, out var technique))
                return new WeaponPowerRequirement(session.TechniqueRank(technique), technique.RequiredRank, true, true);
            // A util_ id that matches no utility returns null here and never falls through to the
            // weapon checks below.
            if (actionId.StartsWith("util_", StringComparison.Ordinal))
            {
                // Null slots and slots without an Ability are skipped. The ordinal comparison is
                // case-sensitive, and the first matching slot wins.
                for (int i = 0; i < session.Utilities.Length; i++)
                {
                    var ability = session.Utilities[i]?.Ability;
                    if (ability != null && string.Equals(ability.Id, actionId, StringComparison.Ordinal))
                        return new WeaponPowerRequirement(session.Progress.RankFor(ability.Style), ability.Rank,
                            true,
                            true);
                }

                return null;
            }

            // The remaining fixed ids use each weapon's mastery rank. bow_rain needs only rank 2,
            // below bow_focus and bow_bind at 3.
            if (string.Equals(actionId, "bow_fletching", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowFletchingRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_piercing", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowPiercingRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_retreat", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowRetreatRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_focus", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowFocusRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_eagle", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowEagleRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_rain", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowRainRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_bind", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowBindRules.RequiredRank, true, true);
            if (string.Equals(actionId, "bow_god", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), BowGodRules.RequiredRank, true, true);
            if (string.Equals(actionId, "axe_cleave", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), AxeCleaveRules.RequiredRank, true, true);
            if (string.Equals(actionId, "axe_whirl", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), AxeWhirlRules.RequiredRank, true, true);
            if (string.Equals(actionId, "axe_thirst", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), AxeThirstRules.RequiredRank, true, true);
            if (string.Equals(actionId, "axe_boomerang", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), AxeBoomerangRules.RequiredRank, true, true);
            // == on strings is also ordinal, so it matches exactly like the string.Equals checks
            // around it.
            if (actionId == "club_reinforce")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), ClubReinforceRuntime.RequiredRank, true, true);
            if (string.Equals(actionId, "club_quake", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), ClubQuakeRules.RequiredRank, true, true);
            if (string.Equals(actionId, "club_spin", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), ClubSpinRuntime.RequiredRank, true, true);
            if (string.Equals(actionId, "club_stand", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), ClubStandRules.RequiredRank, true, true);
            if (string.Equals(actionId, "club_crush", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), ClubCrushRules.RequiredRank, true, true);
            if (string.Equals(actionId, "spear_vault", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), SpearVaultRules.RequiredRank, true, true);
            if (string.Equals(actionId, "spear_guard", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), SpearGuardRules.RequiredRank, true, true);
            if (string.Equals(actionId, "spear_dragon", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), SpearDragonRules.RequiredRank, true, true);
            // These knife ids are reached only when no catalog above claimed them.
            if (string.Equals(actionId, "knife_dance", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), KnifeDanceRules.RequiredRank, true,
                    true);
            if (string.Equals(actionId, "knife_fan", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), KnifeFanRules.RequiredRank, true, true);
            if (string.Equals(actionId, "knife_parry", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), KnifeParryRules.RequiredRank, true,
                    true);
            // Atgeir ids already passed through AtgeirElementRules.Find above, so only ids that
            // are not elements reach these checks.
            if (string.Equals(actionId, "atgeir_sweep", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), AtgeirSweepRules.RequiredRank, true,
                    true);
            if (string.Equals(actionId, "atgeir_gale", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), AtgeirGaleRules.RequiredRank, true,
                    true);
            if (string.Equals(actionId, "atgeir_mill", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), AtgeirMillRules.RequiredRank, true,
                    true);
            if (string.Equals(actionId, "atgeir_reap", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), AtgeirReapRules.RequiredRank, true,
                    true);
            // Null for every other id, which the caller treats as unknown.
            return null;
        }
    }
}
