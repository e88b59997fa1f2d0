/*
 * Produces knife power value text for the combat journal, plus a revision number used by the
 * catalog's rebuild check. Describe appends a requirement line, a usage line and a power-specific
 * block to the prose. The values come from knife mastery rank, knife skill, attack speed and the
 * knife talent modifiers, the same inputs Revision hashes.
 */
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Kernel
{
    internal static class KnifeJournalDetails
    {
        internal static int Revision(SwordPlayerSession session)
        {
            if (session?.Player == null) return 0;
            // Combines knife rank, knife skill, attack speed, the equipped weapon's skill type (0
            // with no weapon) and knife talent power, multiplying by 37 at each step.
            return (((session.WeaponMastery.Rank(WeaponMasteryKind.Knives) * 37 + session.Player.GetSkillFactor(Skills.SkillType.Knives).GetHashCode()) * 37 +
                session.AttackSpeedFactor.GetHashCode()) * 37 + (int)(session.Player.GetCurrentWeapon()?.m_shared?.m_skillType ?? 0)) * 37 +
                WeaponTalentProvider.Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Knives)).Power.GetHashCode();
        }

        internal static string Describe(string id, string prose, ActionUsage usage, SwordPlayerSession session)
        {
            // Unsupported ids or a missing player return the prose as is, keeping the catalog's
            // Describe chain intact.
            if (!KnifePowerUsage.Supports(id) || session?.Player == null) return prose;
            int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Knives);
            int required = RequiredRank(id);
            bool global = KnifePowerUsage.IsGlobal(id);
            // Global powers are labelled as working with any weapon; the rest as daggers only.
            string requirement = Format("knife_values_requirement", required, rank,
                Tr.Get(global ? "knife_values_any_weapon" : "knife_values_daggers"));
            // Powers with no positive duration use the template without a duration slot.
            string activeUsage = usage.DurationSeconds > 0
                ? Format("knife_values_usage", usage.ResourceCost, usage.DurationSeconds, usage.CooldownSeconds)
                : Format("knife_values_usage_no_duration", usage.ResourceCost, usage.CooldownSeconds);
            return prose + "\n\n" + requirement + "\n" + activeUsage + "\n" + Specific(id, rank, usage, session);
        }

        private static string Specific(string id, int rank, ActionUsage usage, SwordPlayerSession session)
        {
            WeaponTalentModifiers talents = WeaponTalentProvider.Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Knives));
            // Fan damage is scaled by talent power, and its two costs and cooldown by the talent
            // cost and cooldown modifiers. A positive attack count is shown as a number; otherwise
            // the dagger cap text is shown with 60.
            if (id == "knife_fan")
                return Format("knife_values_fan", 5,
                    KnifeFanRules.Range(rank), KnifeFanRules.DamageMultiplier(rank,
                    session.Player.GetSkillFactor(Skills.SkillType.Knives)) * talents.Power,
                    22f * talents.Cost, 8f * talents.Cost,
                    usage.PreparationSeconds, usage.Attacks > 0 ? usage.Attacks.ToString(CultureInfo.CurrentCulture) : string.Format(CultureInfo.CurrentCulture, Tr.Get("knife_values_fan_dagger_cap"), 60),
                    12d * talents.Cooldown, 30f, 2f, 5f);
            if (id == "knife_echo")
            {
                WeaponArtDefinition echoArt = EchoArtCatalog.Find(id);
                int shadows = AttackEchoRules.KnifeShadows(rank);
                // Echo strength is the art's power at this rank and skill, multiplied by the share
                // each shadow gets for the current shadow count.
                float echo = echoArt.Power(rank, session.Player.GetSkillFactor(Skills.SkillType.Knives)) * AttackEchoRules.KnifeShadowShare(shadows);
                // Attack speed is clamped to 1..2, so the shown interval 0.16/speed stays between
                // 0.16 and 0.08; a factor of 1.25 shows 0.128.
                float speed = System.Math.Max(1f, System.Math.Min(2f, session.AttackSpeedFactor));
                return Format("knife_values_reflection", 8f, shadows, echo,
                    0.16f / speed, usage.PreparationSeconds, 12f * talents.Cooldown,
                    3f, 20.000004f);
            }
            if (id == "knife_dance")
                return Format("knife_values_dance", 35.000004f,
                    KnifeDanceRules.CriticalChance(rank) * 100f, KnifeDanceRules.CriticalMultiplier(rank),
                    20f, 0.16f,
                    0.12, 10d * talents.Cooldown);
            if (id == "knife_deadly_rhythm")
                return Format("knife_values_relentless", 10,
                    2.5f, 7f);
            if (id == "knife_veil")
                return Format("knife_values_veil", 12f,
                    2.5f, 0.8f,
                    2f);
            // Any id not matched above gets the raven text.
            return Format("knife_values_raven", 30f,
                0.5f, 0.16f);
        }

        private static int RequiredRank(string id)
        {
            // Deadly rhythm and echo need rank 3, veil and fan rank 2 and dance rank 1; any other
            // id needs rank 3.
            if (id == "knife_deadly_rhythm" || id == "knife_echo") return 3;
            if (id == "knife_veil") return 2;
            if (id == "knife_fan") return 2;
            return id == "knife_dance" ? 1 : 3;
        }

        private static string Format(string key, params object[] values)
        {
            return string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
        }
    }
}
