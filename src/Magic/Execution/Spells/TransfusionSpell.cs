/*
 * Picks the first eligible, visible enemy within 12 units in line, opens a token on the caster's
 * TransfusionDamageRpc endpoint and shows the tether, then runs a UtilitySpellSession that sends
 * pulses. The session's end callback closes the token and clears the tether. If the session does
 * not start, the same cleanup runs inline and the cast fails. A caster already in a session for
 * this spell is refused.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Presentation.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Transfusión: a persistent life ribbon to one visible enemy in line. Up to four pulses are sent;
    /// the target's death, leaving range or staying occluded ends it.</summary>
    internal static class TransfusionSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("transfusion", Cast);
        }

        internal static SpellOutcome Cast(Player caster, MagicSpellDefinition spell, MagicCastContext context)
        {
            if (caster == null || Execution.Utility.UtilitySpellSession.Has(caster, spell.Id))
                return SpellOutcome.Failed;
            var candidates = MagicFx.EnemiesInLine(caster, 12f, 1.5f);
            Character target = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!TransfusionDamageRpc.Eligible(caster, candidates[i], 12f)) continue;
                if (!TransfusionDamageRpc.Visible(caster, candidates[i])) continue;
                target = candidates[i];
                break;
            }
            // Power must pass LifeTransferRules.FinitePositive, or the cast fails before any token
            // is opened.
            if (target == null || !LifeTransferRules.FinitePositive(context.Power))
                return SpellOutcome.Failed;
            var endpoint = TransfusionDamageRpc.Endpoint(caster);
            long token = endpoint.Begin(context.Power, spell);
            LifeTetherView.Set(caster, target, true);
            float elapsed = 0f, occluded = 0f; int emitted = 0; bool completed = false;
            // The tick keeps the session running only while the target stays eligible within 15
            // units, wider than the 12 used to pick it. Returning false ends the session.
            if (Execution.Utility.UtilitySpellSession.Start(caster, spell, context, 4f, 8f,
                dt =>
                {
                    // Break the spell when the target dies, leaves range or stays occluded for 0.25s.
                    if (!TransfusionDamageRpc.Eligible(caster, target, 15f))
                        return false;
                    bool seen = TransfusionDamageRpc.Visible(caster, target);
                    // Occluded time only builds up over consecutive unseen ticks and resets on any
                    // visible tick.
                    occluded = seen ? 0f : occluded + dt;
                    if (occluded > 0.25f) return false;
                    elapsed += dt;
                    // Pulse n falls due once elapsed reaches n seconds; for example, at elapsed
                    // 2.3 pulses 1 and 2 are due. The 0.0001 tolerance lets exactly 1.0 count. A
                    // pulse that falls due while the target is unseen is counted but not sent.
                    while (emitted < 4 && elapsed + 0.0001f >= emitted + 1f)
                    {
                        emitted++;
                        if (seen) endpoint.Send(target, token, emitted);
                    }
                    // completed turns true only once all four pulses are counted, and it is the
                    // value passed to End.
                    completed = emitted == 4;
                    return true;
                },
                () =>
                {
                    // Both a clean end and an interruption end the token.
                    endpoint.End(token, completed);
                    LifeTetherView.Set(caster, null, true);
                }, null) != null) return SpellOutcome.Fired;
            endpoint.End(token, false);
            LifeTetherView.Set(caster, null, true);
            return SpellOutcome.Failed;
        }
    }
}
