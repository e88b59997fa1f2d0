/*
 * Runs seven god-tier NPC spells by spell id. Cast checks the actor and a live enemy target, turns
 * the focus value into cast power, and dispatches by spell id to one routine. The routines find
 * victims through Enemies and apply damage through Hit. Most of them spread their effect over time
 * with MagicScheduler, and each tick checks again whether the actor is null and, in most routines,
 * whether it is dead. Enemies returns one shared static list that it clears and refills, so each
 * result must be used before the next call.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Public;
using PRIRONOR.Magic.Runtime;
using UnityEngine;

namespace PRIRONOR.Magic.Npc
{
    internal static class NpcGodSpells
    {
        /// <summary>
        /// Supports checks against this list, and the switch in Cast has a case for each entry.
        /// </summary>
        internal static readonly string[] Ids = { "haz_abrasador", "nova_ignea", "sol_negro", "impacto_astral", "cero_absoluto", "huracan", "terremoto" };
        /// <summary>
        /// MagicFx.FirstExisting picks the first of these prefabs that exists. If none exists, Beam
        /// passes an empty string.
        /// </summary>
        private static readonly string[] BeamPrefabs = { "goblinking_beam", "vfx_goblinking_beam_OLD" };
        private static readonly Color WindColor = new Color(.85f, .95f, 1f, .8f);
        /// <summary>
        /// Enemies clears and refills this buffer on every call, so a caller that holds it across
        /// ticks will see the next call's results.
        /// </summary>
        private static readonly List<Character> Targets = new List<Character>();

        internal static bool Supports(string id) { return Array.IndexOf(Ids, id) >= 0; }
        internal static bool Cast(Humanoid actor, Character target, MagicSpellDefinition spell, float focus)
        {
            // Every spell requires a live hostile target, even the area spells (Nova,
            // AbsoluteZero, Hurricane, Earthquake) that never use it.
            if (actor == null || spell == null || target == null || target.IsDead() || !BaseAI.IsEnemy(actor, target)) return false;
            MagicCastContext ctx = new MagicCastContext(MagicPowerRules.CastPower(focus, 1f, 6), 1f, 6);
            switch (spell.Id)
            {
                case "haz_abrasador": return Beam(actor, target, spell, ctx);
                case "nova_ignea": return Nova(actor, spell, ctx);
                case "sol_negro": return StarRain(actor, target, spell, ctx);
                case "impacto_astral": return Astral(actor, target, spell, ctx);
                case "cero_absoluto": return AbsoluteZero(actor, ctx);
                case "huracan": return Hurricane(actor, ctx);
                case "terremoto": return Earthquake(actor, ctx);
                default: return false;
            }
        }

        /// <summary>
        /// Casts start 1.5 units above the actor's position and 0.9 units ahead of it.
        /// </summary>
        private static Vector3 Origin(Character a) { return a.transform.position + Vector3.up * 1.5f + a.transform.forward * .9f; }
        /// <summary>
        /// Compares squared distances against radius squared. For example, radius 5 gives r2 = 25,
        /// so an enemy 4 units away (16) is added and one 6 units away (36) is not. Only characters
        /// that are live, not the actor and hostile to it are added.
        /// </summary>
        private static List<Character> Enemies(Character actor, Vector3 center, float radius)
        {
            Targets.Clear(); float r2 = radius * radius;
            List<Character> all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c != null && c != actor && !c.IsDead() && BaseAI.IsEnemy(actor, c) && (c.transform.position - center).sqrMagnitude <= r2) Targets.Add(c);
            }
            return Targets;
        }
        /// <summary>
        /// The hit direction points from the actor to the target, and push and stagger come from
        /// the caller. Any lightning damage also plays a 2-second electric effect on the target.
        /// </summary>
        internal static void Hit(Character actor, Character target, HitData.DamageTypes damage, float push, float stagger)
        {
            HitData hit = new HitData { m_damage = damage, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - actor.transform.position).normalized, m_skill = Skills.SkillType.ElementalMagic, m_pushForce = push, m_staggerMultiplier = stagger };
            hit.SetAttacker(actor); target.Damage(hit);
            if (damage.m_lightning > 0f) CharacterMagicVisuals.Electric(target, 2f);
        }

        /// <summary>
        /// Sends the beam visual once, then deals damage on every interval tick for the area's
        /// duration. Each tick tests enemies against a cylinder along the aim line, with length
        /// Reach and the charge-scaled radius.
        /// </summary>
        private static bool Beam(Character actor, Character target, MagicSpellDefinition s, MagicCastContext ctx)
        {
            FireAreaSpellStats area = FireAreaSpellRules.Get(s); float radius = FireAreaSpellRules.Radius(area, ctx.Charge);
            Vector3 dir = (target.GetCenterPoint() - Origin(actor)).normalized;
            ElementalVfxRpc.Send(ElementalVisual.Breath, Origin(actor), dir, area.Duration, 1f, 0f, 0f, default(Color), default(Color), MagicFx.FirstExisting(BeamPrefabs) ?? string.Empty, actor.GetZDOID(), default, true);
            MagicFx.Visual("sfx_goblinking_beam", Origin(actor), 1f);
            var damage = MagicFx.Damage(ctx.Power, area);
            MagicScheduler.Repeat(area.Interval, area.Duration, () =>
            {
                if (actor == null || actor.IsDead()) return;
                // Each tick aims again at the target's center while the target is alive, and falls
                // back to the actor's facing otherwise.
                Vector3 origin = Origin(actor), forward = target != null && !target.IsDead() ? (target.GetCenterPoint() - origin).normalized : actor.transform.forward;
                // The candidate sphere is Reach + 2 around the actor's feet. It is wider than the
                // cylinder because the origin sits ahead of and above the feet.
                foreach (Character c in Enemies(actor, actor.transform.position, area.Reach + 2f))
                { Vector3 rel = c.GetCenterPoint() - origin; float along = Vector3.Dot(rel, forward); if (along >= 0f && along <= area.Reach && (rel - forward * along).sqrMagnitude <= radius * radius) Hit(actor, c, damage, area.Push, area.Stagger); }
            });
            return true;
        }
        /// <summary>
        /// Deals one burst to enemies within the radius around the actor's position at cast time.
        /// Burn ticks then follow at that same fixed point for the area's duration.
        /// </summary>
        private static bool Nova(Character actor, MagicSpellDefinition s, MagicCastContext ctx)
        {
            FireAreaSpellStats area = FireAreaSpellRules.Get(s); Vector3 pt = actor.transform.position; float radius = FireAreaSpellRules.Radius(area, ctx.Charge);
            MagicFx.Visual("fx_goblinking_groundpunch", pt, 1f); MagicFx.Visual("fx_goblinking_nova", pt, 1.5f);
            FireVfx.Wave(pt, radius, .6f); FireVfx.Burst(pt + Vector3.up, 4f, 220); FireVfx.Flash(pt, 30f, 7f, .8f);
            var damage = MagicFx.Damage(ctx.Power, area);
            foreach (Character c in Enemies(actor, pt, radius)) Hit(actor, c, damage, area.Push, area.Stagger);
            FireVfx.Flames(pt, radius * .8f, area.Duration, 160, .7f);
            // The burn damage uses only AfterFire. safe is compared to a squared distance, so
            // enemies within 2 units of the center take no burn.
            var burn = MagicFx.Damage(ctx.Power, 0, 0, 0, area.AfterFire, 0, 0, 0, 0); float safe = 4f;
            // The burn loop checks only that the actor is not null, so it keeps burning after the
            // actor dies.
            MagicScheduler.Repeat(area.Interval, area.Duration, () => { if (actor == null) return; foreach (Character c in Enemies(actor, pt, radius)) if ((c.transform.position - pt).sqrMagnitude > safe) Hit(actor, c, burn, 0f, 1f); });
            return true;
        }
        /// <summary>
        /// Fires one meteor every 0.25 seconds for 4 seconds. Each lands at a random point within
        /// 12 units of the target's position at cast time. Each starts 30 units above its impact
        /// point, offset by up to 6 units on each horizontal axis.
        /// </summary>
        private static bool StarRain(Character actor, Character target, MagicSpellDefinition s, MagicCastContext ctx)
        {
            ProjectileSpellStats shot = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge); Vector3 pt = target.transform.position;
            MagicFx.Visual("sfx_fader_spawn_meteor_ambience", pt, 1f); var damage = MagicFx.Damage(ctx.Power, shot);
            MagicScheduler.Repeat(.25f, 4f, () => {
                if (actor == null || actor.IsDead()) return; Vector2 p = UnityEngine.Random.insideUnitCircle * 12f; Vector3 impact = pt + new Vector3(p.x, 0f, p.y);
                Vector3 start = impact + new Vector3(UnityEngine.Random.Range(-6f, 6f), 30f, UnityEngine.Random.Range(-6f, 6f));
                MagicFx.Projectile(actor, s, ctx, "projectile_meteor", (impact - start).normalized, shot.Speed, damage, shot.Push, start, null, 1f, shot.Area, shot.Stagger);
            }); return true;
        }
        /// <summary>
        /// Drops a single meteor from 40 units above the target, aimed straight down. Gravity is
        /// set to zero so it keeps the set speed and direction. It returns false if no projectile
        /// was spawned.
        /// </summary>
        private static bool Astral(Character actor, Character target, MagicSpellDefinition s, MagicCastContext ctx)
        {
            ProjectileSpellStats shot = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);
            Projectile p = MagicFx.Projectile(actor, s, ctx, "projectile_meteor", Vector3.down, shot.Speed, MagicFx.Damage(ctx.Power, shot), shot.Push, target.transform.position + Vector3.up * 40f, null, 4f, shot.Area, shot.Stagger);
            if (p == null) return false; p.m_gravity = 0f; return true;
        }
        /// <summary>
        /// A ring grows from 0 to 15 units over 2.5 seconds, checked every 0.1 seconds for 2.7
        /// seconds. At 1.25 seconds, for example, r = 15 × 0.5 = 7.5. The touched set means each
        /// enemy is hit and sent SendDeep only once.
        /// </summary>
        private static bool AbsoluteZero(Character actor, MagicCastContext ctx)
        {
            Vector3 center = actor.transform.position; const float radius = 15f;
            MagicFx.Visual("fx_DvergerMage_Nova_start", center, 1f); MagicFx.Visual("fx_DvergerMage_Nova_ring", center, 2.5f); MagicFx.Visual("sfx_dragon_coldball_explode", center, 1f);
            AbsoluteZeroFieldVisual.Create(center, radius, 30f);
            // Power here is fixed at 1. The only non-zero component comes from IceImpactRules
            // scaled by the cast power.
            var damage = MagicFx.Damage(1f, 0, 0, 0, 0, IceImpactRules.Damage(ctx.Power), 0, 0, 0);
            HashSet<Character> touched = new HashSet<Character>(); float start = Time.time;
            MagicScheduler.Repeat(.1f, 2.7f, () => { if (actor == null || actor.IsDead()) return; float r = radius * Mathf.Clamp01((Time.time - start) / 2.5f); foreach (Character c in Enemies(actor, center, r)) if (touched.Add(c)) { Hit(actor, c, damage, 0f, 0f); MagicFx.Visual("fx_iceshard_hit", c.GetCenterPoint(), .5f); FrozenImpactAuthority.SendDeep(actor, c); } });
            return true;
        }
        /// <summary>
        /// Ticks once per second for 10 seconds around the cast point, which stays fixed even if
        /// the actor moves. Each tick plays two wind effects and hits every enemy within 18 units.
        /// </summary>
        private static bool Hurricane(Character actor, MagicCastContext ctx)
        {
            Vector3 center = actor.transform.position; var damage = MagicFx.Damage(ctx.Power, WindSpellRules.Hurricane);
            MagicScheduler.Repeat(1f, 10f, () => { if (actor == null || actor.IsDead()) return; WindVfx.Wind(center + Vector3.up * .5f, Vector3.up, 16f, 75f, WindColor, true); WindVfx.Wind(center + UnityEngine.Random.insideUnitSphere * 8f + Vector3.up, UnityEngine.Random.onUnitSphere, 12f, 25f, WindColor, true);
                foreach (Character c in Enemies(actor, center, 18f)) Hit(actor, c, damage, WindSpellRules.Hurricane.Push, WindSpellRules.Hurricane.Stagger); });
            return true;
        }
        /// <summary>
        /// Three waves, 0.5 seconds apart, reach radii of 5, 10 and 15. Each deals a third of the
        /// cast power. An enemy within 5 units is inside all three circles, so it takes all three
        /// hits, which add up to the full power.
        /// </summary>
        private static bool Earthquake(Character actor, MagicCastContext ctx)
        {
            Vector3 center = actor.transform.position; var damage = MagicFx.Damage(ctx.Power * (1f / 3f), EarthSpellRules.Quake);
            for (int step = 1; step <= 3; step++)
            {
                // A for loop shares one variable across iterations, so without this copy every
                // delayed callback would see the final value of 4.
                int wave = step;
                MagicScheduler.After((wave - 1) * .5f, () => { if (actor == null) return; float radius = 5f * wave;
                    foreach (Character c in Enemies(actor, center, radius)) { Hit(actor, c, damage, EarthSpellRules.Quake.Push, EarthSpellRules.Quake.Stagger); MagicSlowStatusEffect.Apply(c, .9f, 4f); }
                    WorldParityVisuals.QuakeWave(center, radius, wave);
                    // Each wave places n = 1 + 3 × wave root effects (4, 7, 10) evenly around the
                    // ring. Each angle is jittered by up to half a slot and set on the ground
                    // height.
                    int n = 1 + wave * 3; for (int i = 0; i < n; i++) { float a = ((i + UnityEngine.Random.value * .5f) * Mathf.PI * 2f) / n; Vector3 p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius; MagicFx.Visual("fx_gdking_rootspawn", new Vector3(p.x, MagicFx.GroundY(p), p.z), 1f); } });
            }
            return true;
        }
    }
}
