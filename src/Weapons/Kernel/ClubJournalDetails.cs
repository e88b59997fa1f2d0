/*
 * Builds the Club journal text. Describe adds a requirement line, a usage line that mentions
 * cooldown only when there is one, and a per-art block. Quake, stand and crush take range, waves
 * and damage from their club rules. The remaining ids are mastery-catalog arts whose power and
 * talent-adjusted reach feed Thunder, which scales each secondary figure from power. Revision
 * hashes mastery, skill, talent modifiers and the two crush choice factors that these figures
 * depend on.
 */
using System;
using System.Globalization;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>Derives Club usage details from the same runtime rules used by execution.</summary>
    internal static class ClubJournalDetails
    {
        internal static bool Supports(string id) =>
            ClubPowerUsage.Supports(id);

        /// <summary>Club journal values depend on mastery, talents and equipped modifiers.</summary>
        internal static int Revision(SwordPlayerSession session)
        {
            // With no player, 0 is returned as a stable revision.
            if (session?.Player == null) return 0;
            WeaponTalentModifiers modifiers = WeaponTalentProvider
                .Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Clubs));
            // Crush reach and stagger are included because the crush distance and stagger figures
            // are multiplied by them.
            return (((((((session.WeaponMastery.Rank(WeaponMasteryKind.Clubs)
                * 37 + session.Player.GetSkillFactor(Skills.SkillType.Clubs).GetHashCode())
                * 37 + modifiers.Cost.GetHashCode())
                * 37 + modifiers.Cooldown.GetHashCode())
                * 37 + modifiers.Charges)
                * 37 + modifiers.Equipped.GetHashCode())
                * 37 + SaintChoiceEffects.CrushReach().GetHashCode())
                * 37 + SaintChoiceEffects.CrushStagger().GetHashCode())
                * 37 + modifiers.Duration.GetHashCode();
        }

        internal static string Describe(
            string id,
            string prose,
            PRIRONOR.Foundation.Public.Actions.ActionUsage usage,
            SwordPlayerSession session)
        {
            // Unsupported ids, a null usage or a missing player leave the prose as it is.
            if (!Supports(id) || usage == null || session?.Player == null) return prose;
            int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Clubs);
            float skill = session.Player.GetSkillFactor(Skills.SkillType.Clubs);
            string text = prose + "\n\n" + Format(
                "club_values_requirement", RequiredRank(id), rank) + "\n";
            // A cooldown of zero or less selects the free template, which leaves cooldown out.
            text += usage.CooldownSeconds > 0
                ? Format("club_values_usage", usage.ResourceCost, usage.Attacks,
                    usage.PreparationSeconds, usage.CooldownSeconds)
                : Format("club_values_usage_free", usage.ResourceCost,
                    usage.Attacks, usage.PreparationSeconds);
            return text + "\n" + Specific(id, rank, skill, usage, session.Player);
        }

        private static string Specific(
            string id,
            int rank,
            float skill,
            PRIRONOR.Foundation.Public.Actions.ActionUsage usage,
            Player player)
        {
            if (id == "club_quake")
                return Format("club_values_quake", ClubQuakeRules.Range(rank),
                    1.05f,
                    ClubQuakeRules.DamageMultiplier(rank, skill), 3f);
            if (id == "club_reinforce")
                return Format("club_values_reinforce",
                    25f,
                    1.05f);
            if (id == "club_stand")
                return Format(
                    "club_values_stand", usage.DurationSeconds,
                    35f, 25f,
                    ClubGravityRules.PostureRadius(rank), 3f,
                    1.1f, 2f,
                    15f);
            if (id == "club_crush")
            {
                // The distance shown is that of the last wave, index waves minus 1, scaled by the
                // reach choice. The stagger of 3 is scaled by the stagger choice.
                int waves = ClubCrushRules.Waves(rank);
                return Format("club_values_crush", waves,
                    0.18,
                    ClubCrushRules.WaveDistance(waves - 1, rank) *
                        SaintChoiceEffects.CrushReach(),
                    ClubCrushRules.DamageMultiplier(rank, skill),
                    3f * SaintChoiceEffects.CrushStagger(),
                    6f, 20.000004f);
            }
            // The remaining ids come from the mastery catalog and, unlike the Axe arts, use the
            // mastery rank for power and reach.
            PRIRONOR.Weapons.WeaponArts.WeaponArtDefinition definition =
                MasteryArtCatalog.Find(id);
            float power = definition.Power(rank, skill);
            // The crowd bonus for 2 targets is shown as a percent, so a multiplier of 1.3 shows
            // 30.
            if (id == "club_bell")
                return Format(
                    "club_values_bell", 10f,
                    power, (ClubGravityRules.CrowdMultiplier(2) - 1) * 100,
                    4f,
                    30.000002f,
                    10.000002f);
            // Reach is adjusted by talents, and every art handled by Thunder is followed by the
            // shared note line.
            float range = WeaponTalents.Reach(player, definition.Skill, definition.Reach(rank));
            return Thunder(id, power, range, usage.DurationSeconds) + "\n" +
                Tr.Get("club_values_thunder_note");
        }

        /// <summary>
        /// Picks the template for each art id and derives secondary damage as fixed fractions of
        /// power. With power 10, earthrod shows 5 for its half-power hit and 4 for its last figure.
        /// </summary>
        private static string Thunder(
            string id,
            float power,
            float range,
            float duration)
        {
            if (id == "club_earthrod")
                return Format(
                    "club_values_earthrod", 3f,
                    power * 0.5f, duration,
                    0.5f, power * 0.08f,
                    range, power * 1.1f,
                    3,
                    7f,
                    power * 0.4f);
            if (id == "club_polar_cage")
                return Format(
                    "club_values_cage", 4, range,
                    duration, power * 0.35f,
                    0.4f,
                    power * 0.08f,
                    2f, power * 0.9f, 1.5f);
            if (id == "club_faraday")
                return Format(
                    "club_values_faraday", 3, range,
                    power * 0.65f,
                    35f);
            if (id == "club_thunderclap")
                return Format(
                    "club_values_thunderclap", range,
                    power * 0.25f, 40f,
                    0.5f,
                    power * 0.8f);
            // Any id not matched above gets the spark template.
            return Format(
                "club_values_spark", range,
                power,
                3, 8f,
                power * 0.35f, 6f,
                power * 0.2f, duration,
                power * 0.05f,
                0.4f,
                1.25f);
        }

        /// <summary>
        /// The four core arts have fixed ranks. Any other id reads its rank from the mastery
        /// catalog.
        /// </summary>
        private static int RequiredRank(string id)
        {
            if (id == "club_quake") return 1;
            if (id == "club_reinforce") return 5;
            if (id == "club_stand") return 3;
            if (id == "club_crush") return 4;
            return MasteryArtCatalog.Find(id).Rank;
        }

        private static string Format(string key, params object[] values) =>
            string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
    }
}
