/*
 * Registers the presa_gravitatoria handler. It rejects any caster other than the local player and
 * otherwise asks the current plugin's cast controller to start the grasp at the caster's school
 * rank.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Gravity Grasp: only the local player can cast it; the cast controller starts the grasp.</summary>
    internal static class GravityGraspSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("presa_gravitatoria", Cast);
        }

        private static SpellOutcome Cast(Player player, MagicSpellDefinition spell, MagicCastContext context)
        {
            if (player != Player.m_localPlayer) return SpellOutcome.Failed;
            var plugin = Magic.Kernel.MTMagicPlugin.Current;
            // A missing plugin or a missing controller counts as a failed start.
            bool started = plugin != null && plugin.CastCtrl != null
                && plugin.CastCtrl.EnsureGravityGrasp(player, context.SchoolRank);
            return started ? SpellOutcome.Fired : SpellOutcome.Failed;
        }
    }
}
