using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Presentation.Utility;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>
    /// Living Flame — a companion flame that warms the area around the caster and fights beside them
    /// for the length of the session. Its warmth radius is published on the caster's ZDO.
    /// </summary>
    internal static class LivingFlameSpell
    {
        internal const string ActiveKey = "MT_Magic_LivingFlame";

        internal static void Register()
        {
            SpellEffectRegistry.Register("antorcha_viva", Cast);
        }

        static SpellOutcome Cast(Player p, MagicSpellDefinition spell, MagicCastContext ctx)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            // Only the owner of the caster's network view may write the warmth radius to the ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return SpellOutcome.Failed;
            // A second cast while a flame session is active fails instead of stacking.
            if (UtilitySpellSession.Has(p, spell.Id)) return SpellOutcome.Failed; // one at a time

            float radius = EmberFairyRules.WarmthRadius(ctx.SchoolRank);
            // The radius is published before the session starts so others see the warmth at once.
            nv.GetZDO().Set(ActiveKey, radius);
            EmberFairyCombat combat = EmberFairyCombat.Attach(p);
            EmberFairyWarmth warmth = EmberFairyWarmth.Attach(p);

            UtilitySpellSession token = UtilitySpellSession.Start(p, spell, ctx, 300f, 0.6f,
                step => { warmth.Tick(step, radius); return combat.Tick(step); },
                () => { combat.Clear(); warmth.Clear(); if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(ActiveKey, 0f); });
            // If the session could not start, the published radius is cleared so no phantom warmth
            // remains.
            if (token == null) { nv.GetZDO().Set(ActiveKey, 0f); return SpellOutcome.Failed; }
            LivingFlameView.Attach(p);
            return SpellOutcome.Useful;
        }
    }
}
