/*
 * Registers estasis_hielo. The handler only finds and forwards a target: it queries enemies in a
 * line sized by IceStasisRules for the school rank, and the stasis itself is left to
 * IceStasisRpc.Send, whose false result fails the cast.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.Net;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Congelación temporal: the first creature in line within the rank's range is sent the ice stasis.</summary>
    internal static class IceStasisSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("estasis_hielo", Cast);
        }

        private static SpellOutcome Cast(Player caster, MagicSpellDefinition spell, MagicCastContext context)
        {
            if (caster == null) return SpellOutcome.Failed;
            var targets = MagicFx.EnemiesInLine(caster, IceStasisRules.Range(context.SchoolRank), 1.1f);
            // An empty line fails the cast before anything is sent; otherwise only the first entry
            // is used.
            if (targets.Count == 0) return SpellOutcome.Failed;
            if (!IceStasisRpc.Send(caster, targets[0], context)) return SpellOutcome.Failed;
            return SpellOutcome.Fired;
        }
    }
}
