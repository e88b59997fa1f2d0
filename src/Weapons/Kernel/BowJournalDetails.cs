/*
 * Builds the Bow journal text. Describe adds a requirement line, then either a self-contained
 * block for focus or fletching, or a usage line followed by a per-technique block from Specific.
 * Damage figures are a fixed base times the technique's rank multiplier times the bow skill, after
 * that skill is passed through the shot rule's scale. Each damage figure is paired with a lower
 * second value. Revision hashes mastery, skill, talent modifiers and the eagle interval so that a
 * shown page can be invalidated when any of them changes.
 */
using System;
using System.Globalization;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>Derives Bow usage and numeric details from their runtime rules.</summary>
    internal static class BowJournalDetails
    {
        /// <summary>
        /// Fletching is accepted alongside the power-usage ids so that it also gets a numeric
        /// block.
        /// </summary>
        internal static bool Supports(string id) =>
            BowPowerUsage.Supports(id) || id == "bow_fletching";

        internal static int Revision(SwordPlayerSession session)
        {
            if (session?.Player == null) return 0;
            WeaponTalentModifiers modifiers = WeaponTalentProvider
                .Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Bows));
            return ((((((session.WeaponMastery.Rank(WeaponMasteryKind.Bows) * 37
                + session.Player.GetSkillFactor(Skills.SkillType.Bows).GetHashCode()) * 37
                + modifiers.Cost.GetHashCode()) * 37 + modifiers.Cooldown.GetHashCode()) * 37
                + modifiers.Charges) * 37 + modifiers.Equipped.GetHashCode()) * 37
                + SaintChoiceEffects.EagleInterval(5f).GetHashCode())
                * 37 + modifiers.Duration.GetHashCode();
        }

        internal static string Describe(
            string id,
            string prose,
            PRIRONOR.Foundation.Public.Actions.ActionUsage usage,
            SwordPlayerSession session)
        {
            if (!Supports(id) || usage == null || session?.Player == null) return prose;
            int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
            // Skill is converted with the shot rule's scale once here, and every damage figure
            // below uses the scaled value.
            float skill = BowShotRules.SkillScale(
                session.Player.GetSkillFactor(Skills.SkillType.Bows));
            string text = prose + "\n\n" + Format(
                "bow_values_requirement", RequiredRank(id), rank) + "\n";
            // Focus and fletching return before the usage line because their templates carry their
            // own figures.
            if (id == "bow_focus") return text + Focus(rank, usage);
            if (id == "bow_fletching")
                return text + Format(
                    "bow_values_fletching",
                    BowFletchingRules.ArrowCount(rank),
                    3f,
                    10f);
            // Volley shows only cost and current cooldown. The other ids also show the rank's base
            // cooldown next to the current one.
            text += id == "bow_volley"
                ? Format("bow_values_usage_plain", usage.ResourceCost,
                    usage.CooldownSeconds)
                : Format("bow_values_usage", usage.ResourceCost,
                    usage.CooldownSeconds, BaseCooldown(id, rank));
            return text + "\n" + Specific(id, rank, skill, usage);
        }

        private static string Focus(int rank, PRIRONOR.Foundation.Public.Actions.ActionUsage usage)
        {
            // Adds up the projectile damage shares of levels 0, 1 and 2 and shows the total as a
            // percent; shares of 0.1, 0.2 and 0.3 would show 60.
            float distributable = 0;
            for (int level = 0;
                level <= 2; level++)
                distributable += BowFocusRules.ProjectileDamageShare(level);
            return Format(
                "bow_values_focus", usage.ResourceCost, usage.DurationSeconds,
                usage.CooldownSeconds, BowFocusRules.Cooldown(rank),
                2, 25f,
                distributable * 100, 0.04f,
                4f, 1.8f,
                100f, 2f);
        }

        private static string Specific(
            string id,
            int rank,
            float skill,
            PRIRONOR.Foundation.Public.Actions.ActionUsage usage)
        {
            // Each damage figure below is followed by 0.4 times itself as a second value.
            const float ratio = 0.4f;
            if (id == "bow_piercing")
            {
                // Shot damage is 0.4 times the rank multiplier times the scaled skill. A
                // multiplier of 1.5 and a skill of 2 give 1.2, and then 0.48 as the paired value.
                float shot = 0.4f *
                    BowPiercingRules.RankMultiplier(rank) * skill;
                return Format("bow_values_piercing", shot, shot * ratio,
                    12f,
                    70f * BowPiercingRules.RankMultiplier(rank),
                    1.5f);
            }
            if (id == "bow_god")
            {
                float orb = 3f *
                    BowGodRules.RankMultiplier(rank) * skill;
                // Attenuation at step 1, as adjusted by the saint choice, is shown as a percent.
                float second = SaintChoiceEffects.GodAttenuation(1,
                    BowGodRules.AttenuationFor(1)) * 100;
                return Format("bow_values_god", orb, orb * ratio,
                    120f, 1.6f, second,
                    10f, 40f,
                    4f);
            }
            if (id == "bow_bind")
            {
                float arrow = 0.8f *
                    BowBindRules.RankMultiplier(rank) * skill;
                return Format("bow_values_bind", arrow, arrow * ratio,
                    60f, 2.5f,
                    usage.DurationSeconds, 4f);
            }
            if (id == "bow_rain")
            {
                float special = 3.2f *
                    BowRainRules.RankMultiplier(rank) * skill;
                return Format("bow_values_rain", special,
                    special * ratio, 6,
                    4d, BowRainRules.Radius(rank),
                    8f, 1.6f);
            }
            if (id == "bow_eagle")
            {
                // This interval is also hashed in Revision. The shot count is 60 divided by the
                // interval and truncated, so an interval of 7 shows 8.
                float interval = SaintChoiceEffects.EagleInterval(5f);
                float arrow = 1.2f *
                    BowEagleRules.RankMultiplier(rank) * skill;
                return Format("bow_values_eagle", 60f, interval,
                    (int)(60f / interval), 22f,
                    arrow, 12f, 1.4f);
            }
            if (id == "bow_retreat")
                return Format("bow_values_retreat", 10f,
                    60.000004f);
            // Any id not matched above is described as volley.
            return Format("bow_values_volley", BowVolleyRules.Arrows(rank),
                0.65f, 20f,
                usage.Attacks, usage.PreparationSeconds);
        }

        /// <summary>
        /// Retreat is the fallback for any id not listed here. Volley never reaches this method
        /// because Describe leaves out the base cooldown for it.
        /// </summary>
        private static double BaseCooldown(string id, int rank)
        {
            if (id == "bow_piercing") return BowPiercingRules.Cooldown(rank);
            if (id == "bow_god") return BowGodRules.Cooldown(rank);
            if (id == "bow_bind") return BowBindRules.Cooldown(rank);
            if (id == "bow_rain") return BowRainRules.Cooldown(rank);
            return id == "bow_eagle" ? BowEagleRules.Cooldown(rank) : BowRetreatRules.Cooldown(rank);
        }

        /// <summary>
        /// Eagle and god need rank 4, and rain and volley need 2. Any id not listed here, fletching
        /// included, needs 1.
        /// </summary>
        private static int RequiredRank(string id)
        {
            if (id == "bow_focus") return 3;
            if (id == "bow_retreat") return 2;
            if (id == "bow_eagle") return 4;
            if (id == "bow_piercing") return 1;
            if (id == "bow_god") return 4;
            if (id == "bow_bind") return 3;
            return id == "bow_rain" || id == "bow_volley" ? 2 : 1;
        }

        private static string Format(string key, params object[] values) =>
            string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
    }
}
