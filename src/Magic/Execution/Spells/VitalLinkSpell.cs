/*
 * Offers two paths for vinculo_vital. TryPrepareRemote picks a target and asks the caster's
 * VitalLinkAuthority endpoint to prepare it, reporting through callbacks. Cast commits that
 * prepared state if there is one; otherwise it checks range and visibility itself and starts a
 * VitalLinkSession. CancelPrepared drops a pending preparation, and SelectTarget serves both
 * paths.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Presentation.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    internal static class VitalLinkSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("vinculo_vital", Cast);
        }

        /// <summary>Prepares the remote target for the ordinary dispatcher.</summary>
        internal static bool TryPrepareRemote(Player caster, MagicSpellDefinition spell,
            MagicCastContext context, System.Action<bool> ready, System.Action<bool> committed,
            System.Action uncertain = null)
        {
            // Returns false when the caster or spell is missing, the id is not this spell, or no
            // usable target exists. Once it returns true, the result comes back through the
            // callbacks.
            if (caster == null || spell == null || spell.Id != "vinculo_vital") return false;
            Character target = SelectTarget(caster, context);
            // A target this client owns that is not a player is refused.
            if (target == null || target.IsOwner() && !target.IsPlayer()) return false;
            // If Prepare refuses, ready gets false so the caller still hears back; a null ready is
            // skipped.
            if (!VitalLinkAuthority.Endpoint(caster).Prepare(caster, target, ready, committed, uncertain)
                && ready != null) ready.Invoke(false);
            return true;
        }

        internal static void CancelPrepared(Player caster)
        {
            if (caster != null)
            {
                VitalLinkAuthority.Endpoint(caster).Cancel();
            }
        }

        /// <summary>Used only by the player's own setting.</summary>
        internal static void SetConsent(Player player, bool consent)
        {
            VitalLinkAuthority.SetConsent(player, consent);
        }

        internal static SpellOutcome Cast(
            Player caster, MagicSpellDefinition spell, MagicCastContext context)
        {
            if (caster == null) return SpellOutcome.Failed;
            var prepared = VitalLinkAuthority.Endpoint(caster);
            // A pending preparation takes priority over choosing a fresh target.
            if (prepared.Prepared)
            {
                return prepared.Commit(caster, spell, context) ? SpellOutcome.Fired : SpellOutcome.Failed;
            }
            var target = SelectTarget(caster, context);
            // The local path requires the target to be within LifeTransferRules.Range, compared
            // squared, and visible to the caster.
            if (target == null
                || (target.transform.position - caster.transform.position).sqrMagnitude
                    > LifeTransferRules.Range * LifeTransferRules.Range
                || !TransfusionDamageRpc.Visible(caster, target))
                return SpellOutcome.Failed;
            return VitalLinkSession.Begin(caster, target, spell, context) ? SpellOutcome.Fired : SpellOutcome.Failed;
        }

        private static Character SelectTarget(Player caster, MagicCastContext context)
        {
            // A support target from the context is used as it is, skipping the range and Allows
            // checks of the search below.
            var target = context.SupportTarget;
            if (target == null)
            {
                // The search keeps the allowed character in range whose centre is nearest the aim
                // point. Starting from the squared aim threshold means only characters closer than
                // it can win, and a tie keeps the earlier character.
                float best = LifeTransferRules.AimThreshold * LifeTransferRules.AimThreshold;
                var aim = MagicFx.AimPoint(caster, LifeTransferRules.Range);
                var characters = Magic.Runtime.MagicQuery.All;
                for (int i = 0; i < characters.Count; i++)
                {
                    var c = characters[i];
                    if (!VitalLinkAuthority.Allows(caster, c)
                        || (c.transform.position - caster.transform.position).sqrMagnitude
                            > LifeTransferRules.Range * LifeTransferRules.Range) continue;
                    float d = (c.GetCenterPoint() - aim).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        target = c;
                    }
                }
            }
            return target;
        }
    }
}
