/*
 * Builds the numeric text shown under a sword technique's prose, and an int fingerprint of the
 * progress and talent values that text draws on. Describe looks the technique up in the catalog
 * and writes a requirement line. It then writes one usage line chosen by technique shape and hands
 * off to Specific for the technique's own figures. Specific works out the skill factor and damage
 * once and switches on the technique id. BlockCost and Incoming read from the posture rule list.
 */
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Utilities;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    internal static class SwordJournalDetails
    {
        /// <summary>
        /// An id must have usage support and must not be marked removed.
        /// </summary>
        internal static bool Supports(string id)
        {
            return SwordPowerUsage.Supports(id)
                && !ActionRetirementRules.IsRemoved(id);
        }

        /// <summary>
        /// Returns 0 without a player. Otherwise each value is folded in as revision * 37 + term:
        /// the overall rank, then the ranks for style values 0 through 2, then the skill factor and
        /// the talent values.
        /// </summary>
        internal static int Revision(SwordPlayerSession session)
        {
            if (session?.Player == null) return 0;
            WeaponTalentModifiers modifiers = SwordPowerUsage.Talents(session);
            int revision = session.Progress.Rank;
            for (int i = 0; i <= 2; i++)
                revision = revision * 37 + session.Progress.RankFor((SwordStyle)i);
            revision = revision * 37
                + session.Player.GetSkillFactor(Skills.SkillType.Swords).GetHashCode();
            // The cost term comes from a separate talent source, while cooldown, charges, equipped
            // and duration come from the general modifiers.
            WeaponTalentModifiers costModifiers = SwordPowerUsage.CostTalents(session);
            revision = revision * 37 + costModifiers.Cost.GetHashCode();
            revision = revision * 37 + modifiers.Cooldown.GetHashCode();
            revision = revision * 37 + modifiers.Charges;
            revision = revision * 37 + modifiers.Equipped.GetHashCode();
            return revision * 37 + modifiers.Duration.GetHashCode();
        }

        internal static string Describe(string id, string prose,
            ActionUsage usage, SwordPlayerSession session)
        {
            SwordTechniqueDefinition definition;
            // The catalog lookup is part of the guard, so an id with usage support but no
            // definition gets the bare prose.
            if (!Supports(id) || usage == null || session?.Player == null
                || !SwordTechniqueCatalog.TryGet(id, out definition))
                return prose;

            int rank = session.TechniqueRank(definition);
            string text = prose + "\n\n" + Format("sword_values_requirement",
                definition.RequiredRank, rank) + "\n";

            // The first matching shape wins. Guard ids other than flow use the guard line; flow
            // itself takes the later branches. Postures come next, then techniques with a
            // preparation time, then charge-based techniques. Each line passes both the usage
            // cooldown and the definition's own cooldown.
            if (FlowGuard.Is(id) && id != "flow")
                text += Format("sword_values_guard",
                    usage.ResourceCost, usage.Blocks, usage.CooldownSeconds,
                    definition.CooldownSeconds);
            else if (definition.IsPosture)
                text += Format("sword_values_posture",
                    usage.ResourceCost, usage.DurationSeconds,
                    usage.CooldownSeconds, definition.CooldownSeconds);
            else if (usage.PreparationSeconds > 0.0f)
                text += Format("sword_values_strike",
                    usage.ResourceCost, usage.Attacks,
                    usage.PreparationSeconds, usage.CooldownSeconds,
                    definition.CooldownSeconds);
            else
                text += Format("sword_values_charges",
                    usage.ResourceCost, usage.Attacks,
                    usage.CooldownSeconds, definition.CooldownSeconds);

            // The tick interval is added to the end of the same line, after a space, only when it
            // is positive.
            if (usage.TickIntervalSeconds > 0.0f)
                text += " " + Format("sword_values_interval", usage.TickIntervalSeconds);
            return text + "\n" + Specific(definition, rank, usage, session);
        }

        private static string Specific(SwordTechniqueDefinition def, int rank,
            ActionUsage usage, SwordPlayerSession session)
        {
            // Falls back to Swords when no weapon is held or its shared data is missing.
            // Techniques that require a sword use the Swords skill whatever is held.
            Skills.SkillType skill = session.Player.GetCurrentWeapon()?.m_shared?.m_skillType
                ?? Skills.SkillType.Swords;
            float skillFactor = session.Player.GetSkillFactor(
                def.RequiresSwordOnly ? Skills.SkillType.Swords : skill);
            // This damage uses the technique's own rank, not the overall rank.
            float damage = TechniqueParityRules.Damage(
                def.DamageMultiplier, rank, def.RequiredRank, skillFactor);
            switch (def.Id)
            {
                // Air slash scales power and range by the overall progress rank rather than the
                // technique rank.
                case "air_slash":
                    return Format("sword_values_wave",
                        Techniques.AirSlash.AirSlashRules.Power(session.Progress.Rank, skillFactor),
                        Techniques.AirSlash.AirSlashRules.Range(session.Progress.Rank),
                        1.6f, def.PushForce, def.StaggerMultiplier);
                case "wind_thrust":
                    return Format("sword_values_thrust", damage,
                        TechniqueParityRules.ThrustDistance(rank),
                        def.PushForce, def.StaggerMultiplier);
                // Supersonic recomputes damage with the overall progress rank in place of the
                // technique rank.
                case "supersonic":
                    return Format("sword_values_damage", TechniqueParityRules.Damage(
                        def.DamageMultiplier, session.Progress.Rank,
                        def.RequiredRank, skillFactor));
                case "long_sword_light":
                    return Format("sword_values_light", damage,
                        PRIRONOR.Weapons.Techniques.Runtime.SwordTechniqueManager.LightReach(
                            rank, def.RequiredRank), 150f, def.PushForce,
                        def.StaggerMultiplier);
                // Flow's block cost is looked up from the posture rules by its id.
                case "flow":
                    return Format("sword_values_flow", 12f,
                        BlockCost(def.Id), 1.5f, 2f);
                case "spell_cut":
                    return Format("sword_values_spell_cut",
                        FlowGuard.DrainFraction(rank) * 100f,
                        FlowGuard.ReflectChance(rank) * 100f);
                case "last_stand":
                    return Format("sword_values_last_stand",
                        Incoming(def.Id), 35f);
                case "true_strike":
                    return Format("sword_values_true_strike", usage.Attacks);
                case "still_edge":
                    return Format("sword_values_still_edge",
                        StillEdgeRules.Radius(rank),
                        StillEdgeRules.MaxCounters(rank),
                        StillEdgeRules.CounterDamageFactor(rank, skillFactor),
                        3.5f, 0.8f);
                // Ring techniques report a radius that also depends on the skill factor. Other
                // techniques report a flight range plus their width.
                default:
                    return def.IsRing
                        ? Format("sword_values_ring", damage,
                            TechniqueParityRules.RingRadius(def.Range,
                                rank, def.RequiredRank, skillFactor),
                            def.PushForce, def.StaggerMultiplier)
                        : Format("sword_values_wave", damage,
                            TechniqueParityRules.FlightRange(def.Range,
                                rank, def.RequiredRank),
                            def.Width, def.PushForce,
                            def.StaggerMultiplier);
            }
        }

        /// <summary>
        /// Returns the block cost of the first posture rule with this id, or 1.0 when none matches.
        /// </summary>
        private static float BlockCost(string id)
        {
            foreach (MartialPostureRule rule in MartialPostureRules.All)
                if (rule.Id == id) return rule.BlockCost;
            return 1.0f;
        }

        /// <summary>
        /// Returns the incoming factor of the first posture rule with this id, or 1.0 when none
        /// matches.
        /// </summary>
        private static float Incoming(string id)
        {
            foreach (MartialPostureRule rule in MartialPostureRules.All)
                if (rule.Id == id) return rule.Incoming;
            return 1.0f;
        }

        private static string Format(string key, params object[] values)
        {
            return string.Format(CultureInfo.CurrentCulture,
                Tr.Get(key), values);
        }
    }
}
