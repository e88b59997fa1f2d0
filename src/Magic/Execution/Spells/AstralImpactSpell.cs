using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
using static PRIRONOR.Magic.Execution.Vfx.MagicFx;

namespace PRIRONOR.Magic.Execution.Spells
{
    // Impacto Astral. Un meteoro cae en vertical desde el cielo sobre el punto apuntado.
    internal static class AstralImpactSpell
    {
        /// <summary>Lanza el meteoro sin gravedad y devuelve el resultado.</summary>
        internal static SpellOutcome Cast(Player caster, MagicSpellDefinition spell, MagicCastContext context)
        {
            ProjectileSpellStats stats = ProjectileSpellRules.Get(spell, context.SchoolRank, context.Charge);
            Vector3 target = AimPoint(caster, spell.Range);
            // Spawns 40 units above the aimed point and falls straight down, so the impact lands
            // on the target whatever the caster's position.
            Vector3 spawn = target + Vector3.up * 40f;
            Projectile meteor = MagicFx.Projectile(caster, spell, context, "projectile_meteor",
                Vector3.down, stats.Speed, Damage(context.Power, stats), stats.Push, spawn,
                null, 4f, stats.Area, stats.Stagger, ProjectileLook.Default, -1f);
            if ((Object)meteor == (Object)null) { return SpellOutcome.Failed; }
            // With gravity turned off, the meteor falls along a straight line at its own speed and
            // lands on the point below its spawn.
            meteor.m_gravity = 0f;
            return SpellOutcome.Fired;
        }
    }
}
