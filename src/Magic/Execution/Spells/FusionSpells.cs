/*
 * Registers four fusion spell ids, each handled by a one-shot cast whose later steps run as
 * MagicScheduler callbacks after the handler has already returned its outcome. The whirl and the
 * pit capture the caster, centre and timing in closures, and their callbacks re-check that the
 * caster is alive before touching targets. The ice prison tracks its projectile until it vanishes
 * or times out, then bursts at the last seen position. Healing rain acts on allies right away.
 */
using System;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Four catalogue fusions: fire whirl, spike pit, ice prison and healing rain.</summary>
    internal static class FusionSpells
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("remolino_fuego", FireWhirl);
            SpellEffectRegistry.Register("fosa_lanzas", SpikePit);
            SpellEffectRegistry.Register("prision_hielo", IcePrison);
            SpellEffectRegistry.Register("lluvia_sanadora", HealingRain);
        }

        /// <summary>Shared base value for a tier.</summary>
        private static float B(int tier) { return MagicPowerRules.Base(tier); }

        private static SpellOutcome FireWhirl(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed;
            // The whirl starts at the aim point, up to 25 units out, and travels along the
            // caster's flattened facing. A facing with almost no horizontal part falls back to
            // world forward.
            var start = MagicFx.AimPoint(p, 25f);
            var dir = p.transform.forward; dir.y = 0f;
            dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
            var area = FireAreaSpellRules.Get(s);
            // A radius derived from the area rules and the cast charge sets both the damage reach
            // and the snow melt on every tick.
            float traveled = FireAreaSpellRules.Radius(area, ctx.Charge);
            float t0 = Time.time;
            var dmg = MagicFx.Damage(ctx.Power, area);
            TornadoVisual.Create(start, area.Duration, true, dir);
            MagicScheduler.Repeat(area.Interval, area.Duration, () =>
            {
                if (p == null || p.IsDead()) return;
                // Position advances 1.5 units per second since the cast; for example, 2 s in it
                // sits 3 units along dir, 0.8 above the ground.
                var pos = start + dir * ((Time.time - t0) * 1.5f);
                pos.y = MagicFx.GroundY(pos) + 0.8f;
                FireSnowTerrain.Melt(p, pos, traveled);
                FireVfx.Embers(pos + Vector3.up, traveled * 0.5f, 10, 0.8f);
                var targets = MagicFx.EnemiesInRadius(p, pos, traveled);
                for (int i = 0; i < targets.Count; i++)
                {
                    var c = targets[i];
                    if (c == null || c.IsDead()) continue;
                    MagicFx.Hit(p, c, dmg, area.Push, area.Stagger, s);
                    var body = c.GetComponent<Rigidbody>();
                    // The velocity of a non-boss body is replaced by 3 units/s toward the whirl
                    // centre plus 3 upward.
                    if (body != null && !c.IsBoss())
                        body.linearVelocity = (pos - c.transform.position).normalized * 3f + Vector3.up * 3f;
                }
            });
            return SpellOutcome.Useful;
        }

        private static SpellOutcome SpikePit(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed;
            var center = MagicFx.AimPoint(p, 25f);
            // Pit radius scales with AreaMult, e.g. 8 × 1.5 = 12.
            float radius = 8f * ctx.AreaMult;
            GravityVisuals.GravityPoint(center, radius, 140);
            // For 1.5 s, every 0.25 s, each living non-boss enemy in the radius has its velocity
            // set to 6 units/s toward the centre.
            MagicScheduler.Repeat(0.25f, 1.5f, () =>
            {
                if (p == null || p.IsDead()) return;
                var targets = MagicFx.EnemiesInRadius(p, center, radius);
                for (int i = 0; i < targets.Count; i++)
                {
                    var c = targets[i];
                    if (c == null || c.IsDead() || c.IsBoss()) continue;
                    var body = c.GetComponent<Rigidbody>();
                    if (body != null) body.linearVelocity = (center - c.transform.position).normalized * 6f;
                }
            });
            MagicScheduler.After(1.6f, () =>
            {
                if (p == null || p.IsDead()) return;
                for (int i = 0; i < 6; i++)
                {
                    // Six rock effects sit at 60° steps on a ring at 40% of the radius.
                    var pos = center + Quaternion.Euler(0f, 60f * i, 0f) * Vector3.forward * (radius * 0.4f);
                    MagicFx.Visual("vfx_RockHit", pos, 1.4f);
                }
                MagicFx.Visual("fx_gdking_rootspawn", center, 1.2f);
                MagicFx.Shake(center, 20f, 0.6f);
                // radius * 0.6 / AreaMult cancels the area multiplier, so the value passed is 8 ×
                // 0.6 = 4.8 for any nonzero AreaMult.
                MagicFx.DamageArea(p, ctx, center, radius * 0.6f / ctx.AreaMult,
                    MagicFx.Damage(ctx.Power, EarthSpellRules.PitStrike),
                    EarthSpellRules.PitStrike.Push, EarthSpellRules.PitStrike.Stagger, s);
            });
            return SpellOutcome.Useful;
        }

        private static SpellOutcome IcePrison(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed;
            // Only one damage slot is nonzero, holding the ice impact damage for the cast power. A
            // null component means no projectile was made, and the cast fails.
            var dmg = MagicFx.Damage(1f, 0f, 0f, 0f, 0f,
                IceImpactRules.Damage(ctx.Power), 0f, 0f, 0f);
            var comp = MagicFx.Projectile(p, s, ctx, "dragon_ice_projectile",
                MagicFx.AimDir(p), 28f, dmg, 0f, null, null, 1f, 0f, 1f, ProjectileLook.IceLance, -1f);
            if (comp == null) return SpellOutcome.Failed;

            var last = comp.transform.position;
            float start = Time.time;
            float maxFlight = 1.2714286f;
            bool burst = false;
            // The first damaging hit of the burst counts as practice for the spell.
            var practice = new SpellEffectRegistry.PracticeOnce(p, s);
            // Polls every 0.05 s. The extra 0.3 s past the flight cap lets a poll run after the
            // cap is reached.
            MagicScheduler.Repeat(0.05f, maxFlight + 0.3f, () =>
            {
                if (burst) return;
                bool alive = comp != null && comp.gameObject.activeInHierarchy;
                if (alive) last = comp.transform.position;
                // While the projectile is active and inside the flight cap, only its position is
                // tracked. Once it is gone or the cap has passed, the burst fires once at the last
                // seen position, and the projectile is destroyed if it is still active.
                if (alive && Time.time - start < maxFlight) return;
                burst = true;
                if (alive) UnityEngine.Object.Destroy(comp.gameObject);
                PrisonBurst(p, s, last, dmg, practice);
            });
            // Returns Fired, not Useful; usefulness is recorded later through PracticeOnce when
            // the burst damages something.
            return SpellOutcome.Fired;
        }

        private static void PrisonBurst(Player p, MagicSpellDefinition s, Vector3 center, HitData.DamageTypes damage,
            SpellEffectRegistry.PracticeOnce practice)
        {
            const float r = 5f;
            MagicFx.Visual("fx_DvergerMage_Nova_ring", center, 1.2f);
            MagicFx.Visual("vfx_dragon_ice_hit", center, 1f);
            MagicFx.Visual("sfx_dragon_coldball_explode", center, 1f);
            // A frost cage over water freezes it.
            Magic.Execution.WorldParity.WorldWaterIce.Freeze(center, r, 8f);
            if (p == null || p.IsDead()) return;
            var targets = MagicFx.EnemiesInRadius(p, center, r);
            for (int i = 0; i < targets.Count; i++)
            {
                var c = targets[i];
                if (c == null || c.IsDead()) continue;
                practice.Hit(MagicFx.Hit(p, c, damage, 0f, 0f, s));
                MagicFx.Visual("fx_iceshard_hit", c.GetCenterPoint(), 0.5f);
                // Each target still in the radius is also sent the prison through
                // FrozenImpactAuthority after its hit.
                FrozenImpactAuthority.SendPrison(p, c);
            }
        }

        private static SpellOutcome HealingRain(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed;
            // Allies are gathered within 10 × AreaMult of the caster. Regeneration is 4 × power ×
            // the rank factor.
            var allies = SupportSpellTargets.Allies(p, p.transform.position, 10f * ctx.AreaMult);
            float regen = 4f * ctx.Power * SupportParityRules.RegenerationRankFactor(ctx.SchoolRank);
            WaterVisuals.Splash(p.transform.position + Vector3.up * 3f, 6f, 40);
            bool useful = false;
            for (int i = 0; i < allies.Count; i++)
            {
                var a = allies[i];
                // Only the shield cleanse result can make the cast Useful; the regeneration send
                // is not counted.
                useful |= SupportTargetAuthority.Send(p, a, SupportOperation.Cleanse,
                    SupportStatusKind.Shield, 0f, 0f);
                SupportTargetAuthority.Send(p, a, SupportOperation.Status,
                    SupportStatusKind.Regeneration, regen, 0f);
                WaterVisuals.Splash(a.transform.position + Vector3.up * 2f, 1.2f, 12);
            }
            // No allies gives Failed, any successful cleanse gives Useful, and otherwise the
            // result is Fired.
            return allies.Count == 0 ? SpellOutcome.Failed : useful ? SpellOutcome.Useful : SpellOutcome.Fired;
        }
    }
}
