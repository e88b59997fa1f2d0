/*
 * Registers three spell handlers under string keys, and each handler reads its spell's rule data,
 * plays visuals and applies damage. The beam and the nova work out a duration from talents, make
 * one PracticeOnce per cast and schedule a repeating callback. That callback keeps using the
 * player, rules and charge it captured when the spell was cast. The barrage fires a fan of
 * projectiles and reports failure only when none of them spawns.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Talents;
using UnityEngine;
using static PRIRONOR.Magic.Execution.Vfx.MagicFx;

namespace PRIRONOR.Magic.Execution.Spells
{
    // Los tres hechizos antiguos:
    //
    //   · Haz Abrasador     → rayo sostenido que funde nieve y quema en línea
    //   · Nova Ígnea        → estallido central + llamas + quema persistente
    //   · Metralla de Hielo → abanico de proyectiles de hielo
    internal static class AncientFireSpells
    {
        /// <summary>
        /// Candidate beam prefab names, passed to FirstExisting in this order.
        /// </summary>
        private static readonly string[] BeamPrefabs =
        {
            "goblinking_beam", "vfx_goblinking_beam_OLD",
        };

        /// <summary>
        /// Binds each spell key to its handler; the keys must match the ones spell definitions use
        /// for lookup.
        /// </summary>
        internal static void Register()
        {
            SpellEffectRegistry.Register("haz_abrasador", SearingBeam);
            SpellEffectRegistry.Register("nova_ignea", IgneousNova);
            SpellEffectRegistry.Register("metralla_hielo", IceBarrage);
        }

        // ---------------------------------------------------------------- haz_abrasador

        /// <summary>
        /// Rayo sostenido desde el origen del lanzamiento. Funde la nieve a lo largo del haz,
        /// daña a los enemigos en línea y, cada pocos pulsos, a los árboles del punto apuntado.
        /// </summary>
        private static SpellOutcome SearingBeam(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var d = FireAreaSpellRules.Get(s);
            float dur = MagicTalentEffects.DurationSeconds(p, s, d.Duration);

            Vector3 origin = CastOrigin(p);
            Vector3 dir = AimDir(p);
            // When FirstExisting returns null, the beam visual is sent with an empty prefab name.
            string prefab = FirstExisting(BeamPrefabs) ?? string.Empty;
            ElementalVfxRpc.Send(ElementalVisual.Breath, origin, dir, dur, 1f, 0f, 0f,
                default(Color), default(Color), prefab, p.GetZDOID(), default(ZDOID), true);
            Visual("sfx_goblinking_beam", CastOrigin(p), 1f);

            // A single tracker serves the whole cast, so every hit from every tick reports to the
            // same PracticeOnce.
            var practice = new SpellEffectRegistry.PracticeOnce(p, s);
            HitData.DamageTypes power = Damage(ctx.Power, d);
            int tick = 0;
            MagicScheduler.Repeat(d.Interval, dur, delegate
            {
                // A null or dead caster only skips this tick; the repeat still runs until its
                // duration ends.
                if (p == null || p.IsDead()) { return; }
                // CastOrigin and AimDir are read again on every tick, so the melt line follows the
                // caster's current aim. Samples fall every 2 units from 0 up to Reach inclusive,
                // so a Reach of 10 melts at 0, 2, 4, 6, 8 and 10.
                for (float dist = 0f; dist <= d.Reach; dist += 2f)
                {
                    FireSnowTerrain.Melt(p, CastOrigin(p) + AimDir(p) * dist,
                        FireAreaSpellRules.Radius(d, ctx.Charge) * ctx.TalentRangeFactor);
                }
                List<Character> victims = EnemiesInLine(p, d.Reach,
                    FireAreaSpellRules.Radius(d, ctx.Charge), ctx.TalentRangeFactor);
                for (int i = 0; i < victims.Count; i++)
                {
                    practice.Hit(Hit(p, victims[i], power, d.Push, d.Stagger, s));
                    // The tick counter goes up only on the tree line below, so hit visuals appear
                    // on ticks 0, 2, 4 and so on.
                    if (tick % 2 == 0) { Visual("fx_goblinking_beam_hit", victims[i].GetCenterPoint(), 1f); }
                }
                // Because of the post-increment, trees are damaged on ticks 0, 4, 8 and so on,
                // starting with the first pulse.
                if (tick++ % 4 == 0) { DamageTrees(p, ctx, AimPoint(p, d.Reach), 2.5f, 80f); }
            });
            return SpellOutcome.Fired;
        }

        // ------------------------------------------------------------ nova_ignea

        /// <summary>
        /// Estallido central con onda, chispas, destello y temblor; daño inmediato en el radio,
        /// llamas en el suelo y quema sostenida fuera del centro durante toda la duración.
        /// </summary>
        private static SpellOutcome IgneousNova(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var d = FireAreaSpellRules.Get(s);
            float dur = MagicTalentEffects.DurationSeconds(p, s, d.Duration);

            // The centre is fixed at the caster's position when the spell is cast, so the later
            // burn stays there even if the caster moves.
            Vector3 pt = ((Component)p).transform.position;
            // This one radius drives the wave, the melt, the first hits and the sustained burn;
            // the flames use 80% of it.
            float radius = FireAreaSpellRules.Radius(d, ctx.Charge) * ctx.TalentRangeFactor;
            Visual("fx_goblinking_groundpunch", pt, 1f);
            Visual("fx_goblinking_nova", pt, 1.5f);
            FireVfx.Wave(pt, radius, 0.6f, null, null);
            FireVfx.Burst(pt + Vector3.up, 4f, 220);
            FireVfx.Flash(pt, 30f, 7f, 1f, null);
            Shake(pt, 40f, 1.2f);

            var practice = new SpellEffectRegistry.PracticeOnce(p, s);
            FireSnowTerrain.Melt(p, pt, radius);
            List<Character> caught = EnemiesInRadius(p, pt, radius);
            HitData.DamageTypes power = Damage(ctx.Power, d);
            for (int i = 0; i < caught.Count; i++)
            {
                practice.Hit(Hit(p, caught[i], power, d.Push, d.Stagger, s));
            }
            FireVfx.Flames(pt, radius * 0.8f, dur, 160f, 0.7f);

            // Quema sostenida fuera del centro durante toda la duración.
            HitData.DamageTypes burn = Damage(ctx.Power, 0f, 0f, 0f, d.AfterFire, 0f, 0f, 0f, 0f);
            // This value is compared with a squared distance, so 4 means 2 units: enemies within 2
            // units of the centre take no burn.
            float safe = 4f;
            MagicScheduler.Repeat(d.Interval, dur, delegate
            {
                // Unlike the beam, only a null caster is checked here, so burning goes on after
                // the caster dies.
                if (p == null) { return; }
                List<Character> still = EnemiesInRadius(p, pt, radius);
                for (int i = 0; i < still.Count; i++)
                {
                    if ((still[i].transform.position - pt).sqrMagnitude > safe)
                    {
                        practice.Hit(Hit(p, still[i], burn, 0f, 1f, s));
                    }
                }
            });
            return SpellOutcome.Fired;
        }

        // --------------------------------------------------------- metralla_hielo

        private static SpellOutcome IceBarrage(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Speed, count, spread and push depend on school rank and charge.
            var d = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);

            Vector3 dir = AimDir(p);
            Vector3 origin = CastOrigin(p);
            Visual("vfx_ColdBall_launch", origin, 1f);
            Visual("sfx_dragon_coldbreath_start", origin, 1f);
            HitData.DamageTypes power = Damage(ctx.Power, d);

            // Horizontal axis at right angles to the aim, used for pitch jitter. When aiming
            // almost straight up or down the cross product is near zero, so the player's right is
            // used instead.
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            if (side.sqrMagnitude < 0.01f) { side = ((Component)p).transform.right; }

            // Abanico horizontal con algo de dispersión aleatoria en cada disparo.
            int fired = 0;
            for (int i = 0; i < d.Count; i++)
            {
                // Spreads shots evenly around the aim. With Count 5 and Spread 10, the base yaws
                // are -20, -10, 0, 10 and 20, each plus up to 1.5 degrees of jitter. A single shot
                // has a base yaw of 0.
                float yaw = (i - (d.Count - 1) / 2f) * d.Spread + Random.Range(-1.5f, 1.5f);
                float pitch = Random.Range(-2f, 2f);
                Vector3 shotDir = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, side) * dir;
                Projectile shard = MagicFx.Projectile(p, s, ctx, "dragon_ice_projectile",
                    shotDir, d.Speed, power, d.Push,
                    null, "Frost", 1f, 0f, 1f, ProjectileLook.IceLance, -1f);
                if ((Object)shard != (Object)null) { fired++; }
            }
            // The cast fails only if no shard spawned; a partial volley still counts as Fired.
            if (fired <= 0) { return SpellOutcome.Failed; }
            return SpellOutcome.Fired;
        }
    }
}
