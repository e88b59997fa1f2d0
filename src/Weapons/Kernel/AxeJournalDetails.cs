/*
 * Builds the Axe journal text. Describe adds a rank-requirement line and a usage line chosen by
 * the kind of art, then a per-art block from Specific. The core arts read their numbers from the
 * cleave, whirl, thirst and boomerang rules using mastery rank and skill. Breach and fury use
 * fixed figures. The remaining ids come from the echo or mastery art catalogs and use the art's
 * own rank. Revision hashes the inputs these figures depend on, including max health, so an open
 * page can be refreshed when they change.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>Derives Axe usage and numeric details from their runtime rules.</summary>
    internal static class AxeJournalDetails
    {
        internal static bool Supports(string id) =>
            AxePowerUsage.Supports(id);

        // Axe arts describe runtime-derived values, including masteries,
        // talents and player health. Invalidate the open page when any shown
        // contributor changes.
        internal static int Revision(SwordPlayerSession session)
        {
            // With no player, 0 is returned as a stable revision.
            if (session?.Player == null) return 0;
            WeaponTalentModifiers modifiers = WeaponTalentProvider
                .Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Axes));
            // Max health is included because the thirst healing figures scale with it. The saint
            // variant is cast to int before it is mixed in.
            return (((((((session.WeaponMastery.Rank(WeaponMasteryKind.Axes) * 37
                + session.Player.GetSkillFactor(Skills.SkillType.Axes).GetHashCode())
                * 37 + session.Player.GetMaxHealth().GetHashCode())
                * 37 + modifiers.Cost.GetHashCode())
                * 37 + modifiers.Cooldown.GetHashCode())
                * 37 + modifiers.Charges)
                * 37 + modifiers.Equipped.GetHashCode())
                * 37 + (int)SaintChoiceEffects.Variant("axe"))
                * 37 + modifiers.Duration.GetHashCode();
        }

        internal static string Describe(
            string id,
            string prose,
            ActionUsage usage,
            SwordPlayerSession session)
        {
            // Unsupported ids, a null usage or a missing player return the prose as it is.
            if (!Supports(id) || usage == null || session?.Player == null) return prose;
            int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Axes);
            float skill = session.Player.GetSkillFactor(Skills.SkillType.Axes);
            string text = prose + "\n\n" + Format(
                "axe_values_requirement", RequiredRank(id), rank) + "\n";
            // Cleave shows cost and cooldown, charged arts show cost, attacks and preparation, and
            // every other art shows cost, duration and cooldown.
            if (id == "axe_cleave")
                text += Format("axe_values_usage_prepared", usage.ResourceCost,
                    usage.CooldownSeconds);
            else if (ChargedArtRules.Axe(id))
                text += Format("axe_values_usage_charged", usage.ResourceCost,
                    usage.Attacks, usage.PreparationSeconds);
            else
                text += Format("axe_values_usage", usage.ResourceCost,
                    usage.DurationSeconds, usage.CooldownSeconds);
            return text + "\n" + Specific(id, rank, skill, usage, session);
        }

        private static string Specific(
            string id,
            int rank,
            float skill,
            ActionUsage usage,
            SwordPlayerSession session)
        {
            if (id == "axe_cleave")
            {
                float multiplier = AxeCleaveRules.DamageMultiplier(rank, skill);
                // The low and high damage figures are 0.8 and 1.2 times the cleave multiplier, so
                // a multiplier of 2 shows 1.6 and 2.4.
                return Format("axe_values_cleave", multiplier * 0.8f, 80f,
                    AxeCleaveRules.Range(rank), multiplier * 1.2f, 10f, 2f);
            }
            if (id == "axe_whirl")
                return Format("axe_values_whirl",
                    AxeWhirlRules.DamageMultiplier(rank, skill),
                    AxeWhirlRules.Range(rank), 15f, 1.5f);
            if (id == "axe_thirst")
            {
                float high = session.Player.GetMaxHealth();
                int max = AxeThirstRules.MaximumTargetsOf(rank);
                float first = AxeThirstRules.Healing(0, rank, high);
                // Healing at 0 targets is the base. The second figure is the extra gained from one
                // target: if those two values were 10 and 14, it shows 4. The last healing figure
                // uses the rank's maximum target count.
                return Format("axe_values_thirst", first,
                    AxeThirstRules.Healing(1, rank, high) - first, 10f, max,
                    AxeThirstRules.Healing(max, rank, high), 0.65f, 6f, 1.2f);
            }
            if (id == "axe_boomerang")
            {
                float multiplier = AxeBoomerangRules.DamageMultiplier(rank, skill);
                string result = Format("axe_values_boomerang", multiplier,
                    AxeBoomerangRules.Range(rank), 1f, 10f, 1.2f);
                // Bouncing takes precedence. The bleed line appears only when bouncing is off and
                // the bleed factor is above 1.
                if (SaintChoiceEffects.AxeBounces())
                    result += "\n" + Format("axe_values_saint_bounce", 6f, multiplier * 0.7f);
                else if (SaintChoiceEffects.AxeBleed() > 1f)
                    result += "\n" + Format("axe_values_saint_bleed",
                        SaintChoiceEffects.AxeBleed());
                return result;
            }
            if (id == "axe_breach")
                return Format("axe_values_breach", usage.DurationSeconds, 1.35f, 2.5f,
                    18f, Percent(1.15f), 4f);
            if (id == "axe_fury")
                return Format("axe_values_fury", usage.DurationSeconds,
                    Percent(1.3f), Percent(1.15f));
            // Echo comes from the echo catalog and every other remaining id from the mastery
            // catalog. Power and reach use the art's rank from WeaponArts, not the mastery rank.
            WeaponArtDefinition definition = id == "axe_echo"
                ? EchoArtCatalog.Find(id)
                : MasteryArtCatalog.Find(id);
            int artRank = session.WeaponArts.RankFor(definition);
            float power = definition.Power(artRank, skill);
            float reach = WeaponTalents.Reach(session.Player, definition.Skill,
                definition.Reach(artRank));
            // The pulse count shown is the larger of the echo rule count and the definition's own
            // pulses.
            if (id == "axe_echo")
                return Format("axe_values_echo",
                    Math.Max(AttackEchoRules.Count(id, artRank), definition.Pulses), 0.16f,
                    power, definition.Width, reach, definition.Push, definition.Stagger);
            if (id == "axe_splitter")
                return Format("axe_values_splitter", power, definition.Width, reach,
                    Percent(1.15f), 4f, definition.Push, definition.Stagger,
                    usage.DurationSeconds, 1.2f, 3f);
            // Any id not matched above gets the bloodchain template.
            return Format("axe_values_bloodchain", usage.DurationSeconds,
                definition.Range, power, power * 0.6f, 0.3);
        }

        /// <summary>
        /// The four core arts have fixed ranks and breach reads the tactical catalog. The rest
        /// check the echo catalog, then the mastery catalog, so the id must exist in one of them.
        /// </summary>
        private static int RequiredRank(string id)
        {
            if (id == "axe_cleave") return 1;
            if (id == "axe_whirl") return 2;
            if (id == "axe_thirst") return 3;
            if (id == "axe_boomerang") return 4;
            if (id == "axe_breach") return TacticalArtCatalog.Find(id).Rank;
            return (EchoArtCatalog.Find(id) ?? MasteryArtCatalog.Find(id)).Rank;
        }

        /// <summary>
        /// Turns a multiplier into its percent bonus: 1.15 becomes 15 and 1.3 becomes 30.
        /// </summary>
        private static float Percent(float multiplier) =>
            (multiplier - 1f) * 100f;

        private static string Format(string key, params object[] values) =>
            string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
    }
}
