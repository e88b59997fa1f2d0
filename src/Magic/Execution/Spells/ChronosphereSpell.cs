/*
 * Binds the chronosphere spell id to a handler that leaves all of the work to ChronosphereRpc.Cast
 * and turns its boolean result into a spell outcome.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Chronosphere: the cast is handed to the chronosphere network call.</summary>
    internal static class ChronosphereSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("chronosphere", Cast);
        }

        private static SpellOutcome Cast(Player caster, MagicSpellDefinition spell, MagicCastContext context)
        {
            // A false result from the network call becomes Failed. Success only ever yields Fired
            // and never Useful.
            if (!ChronosphereRpc.Cast(caster, context)) return SpellOutcome.Failed;
            return SpellOutcome.Fired;
        }
    }
}
