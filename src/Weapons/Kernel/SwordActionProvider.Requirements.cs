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
            if (session == null || string.IsNullOrEmpty(actionId) || SwordRemovedActions.IsRemoved(actionId)) return null;
            // Spear teleport needs spear mastery rank 3.
            if (actionId == "spear_teleport")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), 3, true, true);
            var atgeir = AtgeirElementRules.Find(actionId);
            if (atgeir != null)
            {
                int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Polearms);
                // An element flagged NeedsEikthyr is additionally gated on EikthyrGate at the
                // current polearm rank.
                return new WeaponPowerRequirement(
                    rank,
                    atgeir.Rank,
                    !atgeir.NeedsEikthyr || EikthyrGate.Met(rank),
                    true);
            }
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
            if (actionId == "bow_volley")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 2, true, true);
            if (actionId == "master_repair")
                return new WeaponPowerRequirement(
                    MasterRepair.HighestRank(session),
                    10,
                    true,
                    true);
            if (actionId == "knife_ravenstep")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), 3, true, true);
            if (actionId == "fist_bastion")
                return new WeaponPowerRequirement(session.Fists.Rank, 4, true, true);
            var tactical = TacticalArtCatalog.Find(actionId);
            if (tactical != null)
                return new WeaponPowerRequirement(session.TacticalArts.Rank(tactical), tactical.Rank, true,
                    tactical.Skill !=
                    Skills.SkillType.Crossbows);
            if (FistRules.TryGet(actionId, out var fist))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Fists), fist.Rank, true,
                    true);
            var weaponArt = WeaponArtActions.Find(actionId);
            if (weaponArt != null)
            {
                return new WeaponPowerRequirement(session.WeaponArts.RankFor(weaponArt),
                    weaponArt.Rank, true, true);
            }

            if (actionId == "knife_veil")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), 2, true, true);
            if (SwordTechniqueCatalog.TryGet(actionId, out var technique))
                return new WeaponPowerRequirement(session.TechniqueRank(technique), technique.RequiredRank, true, true);
            // A util_ id that matches no utility returns null here and never falls through to the
            // weapon checks below.
            if (actionId.StartsWith("util_", StringComparison.Ordinal))
            {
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
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 1, true, true);
            if (string.Equals(actionId, "bow_piercing", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 1, true, true);
            if (string.Equals(actionId, "bow_retreat", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 2, true, true);
            if (string.Equals(actionId, "bow_focus", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 3, true, true);
            if (string.Equals(actionId, "bow_eagle", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 4, true, true);
            if (string.Equals(actionId, "bow_rain", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 2, true, true);
            if (string.Equals(actionId, "bow_bind", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 3, true, true);
            if (string.Equals(actionId, "bow_god", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 4, true, true);
            if (string.Equals(actionId, "axe_cleave", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), 1, true, true);
            if (string.Equals(actionId, "axe_whirl", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), 2, true, true);
            if (string.Equals(actionId, "axe_thirst", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), 3, true, true);
            if (string.Equals(actionId, "axe_boomerang", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Axes), 4, true, true);
            if (actionId == "club_reinforce")
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), 5, true, true);
            if (string.Equals(actionId, "club_quake", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), 1, true, true);
            if (string.Equals(actionId, "club_spin", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), 2, true, true);
            if (string.Equals(actionId, "club_stand", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), 3, true, true);
            if (string.Equals(actionId, "club_crush", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Clubs), 4, true, true);
            if (string.Equals(actionId, "spear_vault", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), 2, true, true);
            if (string.Equals(actionId, "spear_guard", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), 3, true, true);
            if (string.Equals(actionId, "spear_dragon", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Spears), 4, true, true);
            if (string.Equals(actionId, "knife_dance", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), 1, true,
                    true);
            if (string.Equals(actionId, "knife_fan", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), 2, true, true);
            if (string.Equals(actionId, "knife_parry", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Knives), 3, true,
                    true);
            if (string.Equals(actionId, "atgeir_sweep", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), 1, true,
                    true);
            if (string.Equals(actionId, "atgeir_gale", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), 2, true,
                    true);
            if (string.Equals(actionId, "atgeir_mill", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), 3, true,
                    true);
            if (string.Equals(actionId, "atgeir_reap", StringComparison.Ordinal))
                return new WeaponPowerRequirement(session.WeaponMastery.Rank(WeaponMasteryKind.Polearms), 4, true,
                    true);
            return null;
        }
    }
}
