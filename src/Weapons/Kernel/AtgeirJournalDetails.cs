/*
 * Builds the Atgeir journal text. Describe adds a localized block of numbers after the action's
 * prose, taking rank and skill from the session, the coating kind and element from their rules,
 * and damage and reach from each technique's rules. Revision folds every session- and
 * choice-dependent input that Describe reads into one integer, so a caller can tell when a shown
 * page is stale. Every template goes through Format, which looks the template up with Tr.Get.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>Derives Atgeir journal numbers from their runtime rules.</summary>
    internal static class AtgeirJournalDetails
    {
        internal static bool Supports(string id) =>
            AtgeirPowerUsage.Supports(id);

        internal static int Revision(SwordPlayerSession session)
        {
            // With no player there is nothing to hash, so a fixed 0 is returned.
            if (session?.Player == null) return 0;
            WeaponTalentModifiers modifiers = WeaponTalentProvider
                .Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Polearms));
            // Each step multiplies the running value by 37 and adds the next input. A change in
            // rank, skill factor, talent cost, cooldown, charges, equipped state, focus, reap area
            // or reap pull therefore gives a different value in most cases.
            return (((((((session.WeaponMastery.Rank(WeaponMasteryKind.Polearms) * 37
                + session.Player.GetSkillFactor(Skills.SkillType.Polearms).GetHashCode())
                * 37 + modifiers.Cost.GetHashCode())
                * 37 + modifiers.Cooldown.GetHashCode())
                * 37 + modifiers.Charges)
                * 37 + modifiers.Equipped.GetHashCode())
                * 37 + (modifiers.Focus ? 1 : 0))
                * 37 + SaintChoiceEffects.ReapArea().GetHashCode())
                * 37 + (SaintChoiceEffects.ReapPulls() ? 1 : 0);
        }

        internal static string Describe(
            string id,
            string prose,
            ActionUsage usage,
            SwordPlayerSession session)
        {
            // Unsupported ids, a null usage or a missing player return the prose unchanged, so the
            // page still shows text.
            if (!Supports(id) || usage == null || session?.Player == null) return prose;
            Player player = session.Player;
            int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Polearms);
            float skill = player.GetSkillFactor(Skills.SkillType.Polearms);
            int kind = AtgeirCoatingRules.Kind(id);
            AtgeirElementRules.Definition element = AtgeirElementRules.ForKind(kind);
            string text = prose + "\n\n" + Format(
                element != null && element.NeedsEikthyr
                    ? "atgeir_values_requirement_eikthyr"
                    : "atgeir_values_requirement",
                RequiredRank(id, element), rank) + "\n";
            // Kind 0 skips the coating usage line. A non-zero kind without an element definition
            // still falls through to the id checks below.
            if (kind != 0)
                text += Format("atgeir_values_coating", usage.ResourceCost,
                    usage.Attacks, usage.PreparationSeconds) + "\n";
            // Element actions stop here with a recovery line and an elemental line. Kind 3 picks
            // the lightning template and any other kind picks the fire one.
            if (element != null)
                return text + Format("atgeir_values_recovery",
                    usage.CooldownSeconds, 18f) + "\n" + Format(
                        kind == 3
                            ? "atgeir_values_lightning"
                            : "atgeir_values_fire",
                        25f);
            if (id == "atgeir_gale")
                return text + Format(
                    "atgeir_values_gale",
                    AtgeirCoatingRules.Damage(kind),
                    160f,
                    TechniqueParityRules.ThrustDistance(rank),
                    0.22f,
                    0.9f);
            if (id == "atgeir_sweep")
                return text + Format(
                    "atgeir_values_sweep",
                    2f,
                    0.4f,
                    40f,
                    1.5f,
                    6f,
                    0.5f);
            // Any id not handled above gets the loaded usage line. Mill returns next, and every
            // other id is described as reap.
            text += Format("atgeir_values_loaded", usage.ResourceCost,
                usage.Attacks, usage.PreparationSeconds) + "\n";
            if (id == "atgeir_mill")
                return text + Format("atgeir_values_mill",
                    WeaponTalents.Reach(player, Skills.SkillType.Polearms,
                        AtgeirMillRules.Range(rank)),
                    AtgeirMillRules.DamageMultiplier(rank, skill),
                    35f,
                    1f);
            // Reap area is the talent-adjusted reach scaled by the choice factor, so a reach of 4
            // and a factor of 1.5 show 6.
            float area = WeaponTalents.Reach(player, Skills.SkillType.Polearms,
                    AtgeirReapRules.Range(rank))
                * SaintChoiceEffects.ReapArea();
            text += Format(
                "atgeir_values_reap",
                1.75f,
                AtgeirReapRules.DamageMultiplier(rank, skill),
                area,
                20f,
                1.5f);
            // The pull line is added only while the reap pull choice is active.
            return SaintChoiceEffects.ReapPulls()
                ? text + "\n" + Tr.Get("atgeir_values_reap_pull")
                : text;
        }

        /// <summary>
        /// An element's own rank takes precedence. Otherwise gale needs 2, sweep 1, mill 3 and any
        /// other id 4.
        /// </summary>
        private static int RequiredRank(string id, AtgeirElementRules.Definition element)
        {
            if (element != null) return element.Rank;
            if (id == "atgeir_gale") return 2;
            if (id == "atgeir_sweep") return 1;
            return id == "atgeir_mill" ? 3 : 4;
        }

        /// <summary>
        /// Values are formatted with CurrentCulture, so decimal separators follow the player's
        /// locale. A template that names more placeholders than there are values throws
        /// FormatException.
        /// </summary>
        private static string Format(string key, params object[] values) =>
            string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
    }
}
