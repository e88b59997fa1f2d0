/*
 * Casts the magic-disruption spell. Enemies near the caster that are mid-attack, and that are not
 * bosses, are staggered away from the caster and marked with arc and flash effects. The count of
 * staggered enemies is shown to the caster, a radial wave plays, and the caster receives a shield
 * status through SupportTargetAuthority.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    // Perturbar Magia: los enemigos cercanos que estan atacando pierden el equilibrio, y el
    // lanzador recibe un escudo breve.
    internal static class SupportDisruption
    {
        internal static SpellOutcome Cast(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // The Unity bool check rejects a null or destroyed player, and that is the only path
            // that returns Failed.
            if (!p)
                return SpellOutcome.Failed;
            float r = BarrierSpellRules.DisruptionRadius(ctx.SchoolRank);
            Vector3 c = p.GetCenterPoint();
            // Only enemies within 60% of the rank radius are checked, while the closing wave uses
            // the full radius. For a radius of 10, enemies beyond 6 units are ignored.
            List<Character> en = MagicFx.EnemiesInRadius(p, c, r * 0.6f);
            Color arc = new Color(0.65f, 0.4f, 1f, 1f);
            int cut = 0;
            for (int i = 0; i < en.Count; i++)
            {
                Character e = en[i];
                if (e == null || e.IsBoss())
                    continue;
                bool engaged = e.InAttack();
                if (!engaged)
                    continue;

                Vector3 away = e.transform.position - c;
                // A squared distance of 0.01 is 0.1 units. Enemies closer than that get the
                // caster's facing, because normalizing a near-zero vector gives no usable
                // direction.
                e.Stagger(away.sqrMagnitude > 0.01f ? away.normalized : p.transform.forward);
                ElectricArcVisual.Spawn(c, e.GetCenterPoint(), arc, 0.25f, 0.4f, 0.12f);
                FireVfx.Flash(e.GetCenterPoint(), 6f, 5f, 0.3f, arc);
                MagicFx.Visual("vfx_blob_hit", e.GetCenterPoint(), 1.2f);
                cut++;
            }

            p.Message(MessageHud.MessageType.TopLeft,
                cut > 0 ? string.Format(Localization.Tr.Get("magic_disrupt_cut"), cut)
                        : Localization.Tr.Get("magic_disrupt_none"));
            FireVfx.Wave(c, r, 0.45f, new Color(0.6f, 0.35f, 1f, 0.8f), new Color(0.2f, 0.05f, 0.4f, 0.5f));
            MagicFx.Visual("vfx_blob_hit", c, 1.5f);
            string fizzle = CastingFizzle.DisruptSound;
            // The string "none" means no fizzle sound is configured.
            if (fizzle != "none")
                MagicFx.Visual(fizzle, c, 1f);

            // The caster shields itself with value 100 for a rank-based duration. Once past the
            // null check, the cast returns Useful even when no enemy was staggered.
            SupportTargetAuthority.Send(
                p,
                p,
                SupportOperation.Status,
                SupportStatusKind.Shield,
                100f,
                BarrierSpellRules.DisruptionShieldSeconds(ctx.SchoolRank));
            return SpellOutcome.Useful;
        }
    }
}
