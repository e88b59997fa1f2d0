/*
 * Computes the stamina cost, cooldown and duration of sword techniques from catalog definitions,
 * talent modifiers and session state. TryProject copies an incoming ActionUsage, replacing cost,
 * cooldown and duration and adding the charged-art interval.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;

namespace PRIRONOR.Weapons.Techniques
{
    internal static class SwordPowerUsage
    {
        internal static bool Supports(string id) => SwordTechniqueCatalog.TryGet(id, out _);
        internal static WeaponTalentModifiers Talents(SwordPlayerSession session) => WeaponTalentProvider.Instance.For(session?.Player, WeaponTalents.Index(Skills.SkillType.Swords));
        /// <summary>
        /// Cost modifiers come from WeaponTalents.For. Cooldown and duration come from the
        /// provider's Swords entry.
        /// </summary>
        internal static WeaponTalentModifiers CostTalents(SwordPlayerSession session) => WeaponTalents.For(session?.Player);
        /// <summary>
        /// Posture techniques and FlowGuard ids are priced once, not per hit.
        /// </summary>
        internal static bool PaysPerHit(SwordTechniqueDefinition definition) => !definition.IsPosture && !Utilities.FlowGuard.Is(definition.Id);

        internal static float Cost(SwordTechniqueDefinition definition, SwordPlayerSession session)
            => definition.StaminaCost * CostTalents(session).Cost * TechniqueParityRules.HitCostFactor(
                PaysPerHit(definition), PaysPerHit(definition) ? session.Techniques.MaxCharges(definition.Id) : 1);
        internal static float Cooldown(SwordTechniqueDefinition definition, SwordPlayerSession session)
            => definition.CooldownSeconds * Talents(session).Cooldown;

        internal static bool TryProject(string id, PRIRONOR.Foundation.Public.Actions.ActionUsage usage, SwordPlayerSession session,
            out PRIRONOR.Foundation.Public.Actions.ActionUsage projected)
        {
            projected = null;
            // Missing input or an unknown id returns false with projected left null.
            if (usage == null || session?.Player == null || session.Techniques == null || !SwordTechniqueCatalog.TryGet(id, out SwordTechniqueDefinition definition)) return false;
            // Only "still_edge" gets a new duration, from its style rank times the talent duration
            // factor. Other techniques keep the incoming duration.
            float duration = id == "still_edge" ? StillEdgeRules.Duration(
                session.Progress.RankFor(definition.Style)) * Talents(session).Duration : usage.DurationSeconds;
            projected = new PRIRONOR.Foundation.Public.Actions.ActionUsage(usage.CastKind, usage.ResourceIconId,
                Cost(definition, session), Cooldown(definition, session), usage.CastSeconds, duration,
                usage.PreparationSeconds, usage.Attacks, usage.Blocks, ChargedArtRules.Interval(id));
            return true;
        }
    }
}
