/*
 * Casts an aura centred on the caster. Every living ally within 8 units gets a local minor shield
 * and a regeneration status sent through SupportTargetAuthority, both scaled by cast power.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    internal static class HolyAuraSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("aura_sagrada", HolyAura);
        }

        private static SpellOutcome HolyAura(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed;
            var center = p.transform.position;
            MagicFx.Visual("fx_DvergerMage_Support_start", center, 2f);
            MagicFx.Visual("vfx_Potion_health_medium", center, 1.5f);
            var all = Magic.Runtime.MagicQuery.All;
            bool useful = false;
            const float r = 8f;
            // Distances are compared squared, so the 8-unit radius becomes 64.
            float r2 = r * r;
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                if (a == null || a.IsDead()) continue;
                if ((a.transform.position - center).sqrMagnitude > r2) continue;
                if (!SupportSpellTargets.IsAlly(p, a)) continue;
                // Shield strength is 150 × power, e.g. power 1.2 gives 180. Regeneration is 4 ×
                // power.
                a.GetSEMan()?.AddStatusEffect(MinorShieldStatusEffect.Hash, true, 0, 150f * ctx.Power);
                float regen = 4f * ctx.Power;
                SupportTargetAuthority.Send(p, a, SupportOperation.Status,
                    SupportStatusKind.Regeneration, regen, 20f);
                useful = true;
            }
            // Useful once at least one ally was reached, otherwise Fired; a non-null caster never
            // gets Failed here.
            return useful ? SpellOutcome.Useful : SpellOutcome.Fired;
        }
    }
}
