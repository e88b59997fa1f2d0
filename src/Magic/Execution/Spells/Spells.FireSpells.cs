/*
 * Registers the fire school's spell effects with SpellEffectRegistry under string keys, each as a
 * method that takes the caster, the spell definition and the cast context and returns a
 * SpellOutcome. Instant area spells play their visuals and then call MagicFx.DamageArea once,
 * returning Useful when it reports more than zero and Fired otherwise. Projectile spells return
 * Failed when MagicFx.Projectile gives back no object. Lingering spells hand closures to
 * MagicScheduler.After or Repeat; these capture the caster and share per-cast state such as a
 * PracticeOnce and the damage value. KindleSpell registers one more effect that feeds a nearby
 * fireplace or builds a campfire.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>
    /// The fire school's spell effects.
    /// </summary>
    internal static class FireSpells
    {
        /// <summary>
        /// Prefab name that FireballEffect and ExodusFlame both pass to MagicFx.Projectile, so
        /// changing it changes the projectile of both spells.
        /// </summary>
        const string Fireball = "staff_fireball_projectile";

        // ===================================================== Registration

        internal static void Register()
        {
            // Every key maps to a static method of this class except one, which is routed to
            // AstralImpactSpell.Cast.
            SpellEffectRegistry.Register("bola_fuego", FireballEffect);
            SpellEffectRegistry.Register("lluvia_brasas", ExodusFlame);
            SpellEffectRegistry.Register("pilar_fuego", FirePillar);
            SpellEffectRegistry.Register("grieta_ardiente", BurningRift);
            SpellEffectRegistry.Register("muralla_llamas", FlameWall);
            SpellEffectRegistry.Register("explosion", Explosion);
            SpellEffectRegistry.Register("infierno", EmeraldFire);
            SpellEffectRegistry.Register("sol_negro", StarRain);
            SpellEffectRegistry.Register("impacto_astral", AstralImpactSpell.Cast);
            SpellEffectRegistry.Register("tormenta_fuego", FlashOver);
            SpellEffectRegistry.Register("lava", LavaPool);
        }

        // ===================================================== Spells

        static SpellOutcome FireballEffect(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Power and radius both scale with ctx.Charge, and the radius also depends on whether
            // the cast reaches Saint rank, so rank affects this spell only through its radius.
            float power = FireballSpellRules.PayloadPower(ctx.Power, ctx.Charge);
            float radius = MagicChargeRules.FireballRadius(ctx.Charge, ctx.AtLeast(MagicRank.Saint));
            // The payload has a blunt part and a fire part, both taken from FireballSpellRules and
            // scaled by the charged power; the computed radius is the last argument.
            Projectile ball = MagicFx.Projectile(p, s, ctx, Fireball, MagicFx.AimDir(p), FireballSpellRules.Speed, MagicFx.Damage(power, FireballSpellRules.Blunt, 0f, 0f, FireballSpellRules.Fire), 0f, null, null, 1f, radius);
            // Projectile is a Unity object, so this check fails on both null and destroyed
            // results.
            if (!ball) return SpellOutcome.Failed;
            return SpellOutcome.Fired;
        }

        static SpellOutcome ExodusFlame(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Unlike the fireball, this spell takes its speed, area and damage from one
            // ProjectileSpellRules lookup keyed by the spell, school rank and charge.
            ProjectileSpellStats stats = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);
            Projectile ball = MagicFx.Projectile(p, s, ctx, Fireball, MagicFx.AimDir(p), stats.Speed, MagicFx.Damage(ctx.Power, stats), 0f, null, null, 2f, stats.Area);
            // Returning early skips the visuals and the self-damage below, so a launch that fails
            // costs the caster no health.
            if (!ball) return SpellOutcome.Failed;
            Vector3 origin = MagicFx.CastOrigin(p);
            FireVfx.Embers(origin, 0.5f, 60, 0.8f);
            FireVfx.Flash(origin, 8f, 3f, 0.4f);
            // the caster takes a little fire damage for this one
            HitData back = new HitData { m_damage = { m_fire = 2f } };
            p.Damage(back);
            return SpellOutcome.Fired;
        }

        static SpellOutcome FirePillar(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Fire area stats depend only on the spell definition; rank and charge do not change
            // this pillar's radius, push or stagger.
            FireAreaSpellStats stats = FireAreaSpellRules.Get(s);
            Vector3 center = MagicFx.AimPoint(p, 40f);
            FireVfx.Pillar(center, 1.6f, 18f, 3f);                                // flame column from the ground
            FireVfx.Wave(center, 4f, 0.45f);
            FireVfx.Embers(center, 1.5f, 80, 1f);
            FireVfx.Smoke(center + Vector3.up * 18f, 1.5f, 12, 0.1f, 0f);
            FireVfx.Flash(center, 14f, 4f, 3f);
            // The area is damaged once, at cast time; the visuals above are cosmetic only.
            return MagicFx.DamageArea(p, ctx, center, stats.Radius, MagicFx.Damage(ctx.Power, stats),
                stats.Push, stats.Stagger, s) > 0 ? SpellOutcome.Useful : SpellOutcome.Fired;
        }

        static SpellOutcome BurningRift(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Zeroing y before normalizing keeps the rift on the ground plane even when aiming up
            // or down; if the aim is straight up, Unity's Normalize returns a zero vector and
            // every segment lands at start.
            Vector3 fwd = MagicFx.AimDir(p); fwd.y = 0f; fwd.Normalize();
            FireAreaSpellStats area = FireAreaSpellRules.Get(s);
            Vector3 start = p.transform.position + fwd * 1.5f;
            // One set is shared by all six delayed segments, so an enemy inside several
            // overlapping segments is hit only once per cast.
            HashSet<Character> already = new HashSet<Character>();
            SpellEffectRegistry.PracticeOnce practice = new SpellEffectRegistry.PracticeOnce(p, s);
            HitData.DamageTypes damage = MagicFx.Damage(ctx.Power, area);
            // Segment i runs after 0.15·i seconds at 1.5 + 2.5·i units ahead: the first runs at
            // once at 1.5 units, the sixth after 0.75 s at 14 units.
            for (int i = 0; i < 6; i++)
            {
                int step = i; // i is overwritten before the closure runs — lambda variable capture
                MagicScheduler.After(step * 0.15f, () =>
                {
                    // If the caster is gone before a delayed segment runs, that segment does
                    // nothing.
                    if (!p) return;
                    Vector3 at = start + fwd * (step * 2.5f);
                    // Snow melt takes the radius already multiplied by TalentRangeFactor, while
                    // EnemiesInRadius receives the factor as a separate argument.
                    FireSnowTerrain.Melt(p, at, area.Radius * ctx.TalentRangeFactor);
                    GameObject fissure = ElementalVfxRpc.Copy("Fader_Fissure_AOE", at, Quaternion.LookRotation(fwd), 3f);
                    if (fissure) UnityEngine.Object.Destroy(fissure, 3f);
                    var hits = MagicFx.EnemiesInRadius(p, at, area.Radius, ctx.TalentRangeFactor);
                    for (int j = 0; j < hits.Count; j++)
                    {
                        if (!already.Add(hits[j])) continue;
                        practice.Hit(MagicFx.Hit(p, hits[j], damage, area.Push, area.Stagger, s, ctx.TalentCast));
                    }
                });
            }
            // The sound plays once at the caster, not per segment, and Fired is returned before
            // any segment has dealt damage.
            MagicFx.Visual("sfx_fader_fissure", p.transform.position);
            return SpellOutcome.Fired;
        }

        /// <summary>
        /// A straight wall of fire in front of the caster; only enemies close to its line are burned.
        /// </summary>
        static SpellOutcome FlameWall(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Uses the body's facing instead of AimDir, flattened to the ground plane, so the wall
            // stays upright in front of the caster.
            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            FireAreaSpellStats area = FireAreaSpellRules.Get(s);
            Vector3 center = p.transform.position + fwd * 5f;
            // Cross(up, fwd) runs sideways, so the visual is oriented along the wall, which lies
            // across the caster's facing five units ahead; it is scaled by Reach and destroyed
            // after Duration.
            GameObject pretty = ElementalVfxRpc.Copy("Fader_WallOfFire_AOE", center,
                Quaternion.LookRotation(Vector3.Cross(Vector3.up, fwd)), area.Reach);
            if (pretty) UnityEngine.Object.Destroy(pretty, area.Duration);
            MagicFx.Visual("sfx_fader_firewall_start", center);
            SpellEffectRegistry.PracticeOnce practice = new SpellEffectRegistry.PracticeOnce(p, s);
            HitData.DamageTypes damage = MagicFx.Damage(ctx.Power, area);
            // Registered once per cast with the wall's center, radius, duration, damage and
            // facing; each tick below hands it the filtered enemies first.
            DirectedFireInteraction.Source fireSource = DirectedFireInteraction.Register(p, s, ctx, center,
                area.Radius, area.Duration, damage, fwd);
            MagicScheduler.Repeat(area.Interval, area.Duration, () =>
            {
                if (!p) return;
                // Melts snow every 2 units along the wall line; with Radius 5, o takes the values
                // -5, -3, -1, 1, 3 and 5, giving six spots.
                for (float o = -area.Radius; o <= area.Radius; o += 2f) FireSnowTerrain.Melt(p, center + Vector3.Cross(Vector3.up, fwd) * o, 1.5f);
                List<Character> enemies = MagicFx.EnemiesInRadius(p, center, area.Radius);
                // Iterating backwards lets RemoveAt drop enemies more than 1.5 units in front of
                // or behind the wall line without skipping the next entry.
                for (int i = enemies.Count - 1; i >= 0; i--)
                {
                    float along = Vector3.Dot(enemies[i].transform.position - center, fwd);
                    if (Mathf.Abs(along) > 1.5f) enemies.RemoveAt(i);
                }
                // When Pulse returns true, this tick's direct hits are skipped, so enemies are not
                // damaged twice in one tick.
                if (fireSource.Pulse(enemies, practice, false))
                    return;
                for (int i = 0; i < enemies.Count; i++)
                {
                    float along = Vector3.Dot(enemies[i].transform.position - center, fwd);
                    if (Mathf.Abs(along) > 1.5f) continue;
                    practice.Hit(MagicFx.Hit(p, enemies[i], damage, area.Push, area.Stagger, s));
                }
            });
            return SpellOutcome.Fired;
        }

        static SpellOutcome Explosion(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            FireAreaSpellStats area = FireAreaSpellRules.Get(s);
            // Every visual, the shake and the single damage pass share this aim point.
            Vector3 center = MagicFx.AimPoint(p, 40f);
            MagicFx.Visual("fx_fireball_staff_explosion", center, 3f);
            MagicFx.Visual("fx_goblinking_nova", center);
            FireVfx.Burst(center + Vector3.up, 3f, 180);
            FireVfx.Wave(center, 7f, 0.5f);
            FireVfx.Embers(center, 1f, 150, 1.4f);
            FireVfx.Smoke(center + Vector3.up * 2f, 2.5f, 30, 0.1f, 0f);
            FireVfx.Flash(center, 25f, 6f, 0.8f);
            MagicFx.Shake(center, 30f, 1f);                  // a big one should be felt
            return MagicFx.DamageArea(p, ctx, center, area.Radius, MagicFx.Damage(ctx.Power, area),
                area.Push, area.Stagger, s) > 0 ? SpellOutcome.Useful : SpellOutcome.Fired;
        }

        /// <summary>
        /// A green flame breath: a cone in front of the caster that burns for the spell's duration.
        /// </summary>
        static SpellOutcome EmeraldFire(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            FireAreaSpellStats area = FireAreaSpellRules.Get(s);
            int emerald = (int)ElementalVisual.Breath;
            Vector3 origin = MagicFx.CastOrigin(p), aim = MagicFx.AimDir(p);
            float life = area.Duration;
            // The breath visual lasts the spell's Duration and is sent with the caster's ZDOID.
            ElementalVfxRpc.Send((ElementalVisual)emerald, origin, aim, life, 1f, 0f, 0f,
                default, default, "Fader_Flamebreath_AOE", p.GetZDOID());
            MagicFx.Visual("sfx_fader_firebreath_out", MagicFx.CastOrigin(p));

            SpellEffectRegistry.PracticeOnce practice = new SpellEffectRegistry.PracticeOnce(p, s);
            HitData.DamageTypes damage = MagicFx.Damage(ctx.Power, area);
            // Each tick re-reads the aim direction and cast origin, so the cone follows the
            // caster's current aim; ticks after death or removal do nothing.
            MagicScheduler.Repeat(area.Interval, area.Duration, () =>
            {
                if (!p || p.IsDead()) return;
                Vector3 fwd = MagicFx.AimDir(p), o = MagicFx.CastOrigin(p);
                // Melt radius grows with distance: max(1, 0.35·r) gives 1 at r = 1, 1.05 at r = 3
                // and 1.75 at r = 5.
                for (float r = 1f; r <= area.Reach; r += 2f) FireSnowTerrain.Melt(p, o + fwd * r, Mathf.Max(1f, r * 0.35f));
                var hits = MagicFx.EnemiesInCone(p, area.Reach, 0.6f);
                for (int i = 0; i < hits.Count; i++)
                    practice.Hit(MagicFx.Hit(p, hits[i], damage, area.Push, area.Stagger, s));
                // Trees are damaged at a fixed point six units along the current aim.
                MagicFx.DamageTrees(p, ctx, o + fwd * 6f, 4f, 120f);
            });
            return SpellOutcome.Fired;
        }

        /// <summary>
        /// Sol Negro — a rain of meteors around the aimed point.
        /// </summary>
        static SpellOutcome StarRain(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Stats and damage are computed once, so every meteor in this cast shares them.
            ProjectileSpellStats shot = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);
            Vector3 center = MagicFx.AimPoint(p, 40f);
            MagicFx.Shake(center, 60f, 0.6f);
            MagicFx.Visual("sfx_fader_spawn_meteor_ambience", center);
            HitData.DamageTypes damage = MagicFx.Damage(ctx.Power, shot);
            MagicScheduler.Repeat(0.25f, 4f, () =>
            {
                if (!p) return;
                // Spread their impacts, or four meteors onto one spot is one hit four times and reads
                // as a single sound.
                Vector2 ring = UnityEngine.Random.insideUnitCircle * 12f;
                // Each meteor starts 30 units above its impact point with up to 6 units of random
                // horizontal offset, and flies along the normalized direction from start to
                // impact.
                Vector3 impact = center + new Vector3(ring.x, 0f, ring.y);
                Vector3 from = impact + new Vector3(UnityEngine.Random.Range(-6f, 6f), 30f,
                                                    UnityEngine.Random.Range(-6f, 6f));
                MagicFx.Projectile(p, s, ctx, "projectile_meteor", (impact - from).normalized,
                    shot.Speed, damage, shot.Push, from, null, 1f, shot.Area, shot.Stagger);
            });
            // This runs 0.2 s after the 4 s meteor window, so the tree damage and lingering smoke
            // come after the last meteor has been launched.
            MagicScheduler.After(4.2f, () =>
            {
                MagicFx.DamageTrees(p, ctx, center, 12f, 600f);
                FireVfx.Smoke(center + Vector3.up * 3f, 5f, 40, 3f, 15f);
            });
            return SpellOutcome.Fired;
        }

        /// <summary>
        /// Fire storm — everything around the aimed point burns at once.
        /// </summary>
        static SpellOutcome FlashOver(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            FireAreaSpellStats area = FireAreaSpellRules.Get(s);
            Vector3 center = MagicFx.AimPoint(p, 30f);
            FireVfx.Wave(center, 9f, 0.6f);
            FireVfx.Burst(center + Vector3.up, 4f, 220);
            FireVfx.Embers(center, 4f, 200, 1.2f);
            FireVfx.Flash(center, 30f, 7f, 1f);
            // Six hit visuals scattered within 7 units are cosmetic only; the damage is the single
            // DamageArea call below.
            for (int i = 0; i < 6; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * 7f;
                MagicFx.Visual("vfx_FireballHit", center + new Vector3(r.x, 0f, r.y), 1.5f);
            }
            return MagicFx.DamageArea(p, ctx, center, area.Radius, MagicFx.Damage(ctx.Power, area),
                area.Push, area.Stagger, s) > 0 ? SpellOutcome.Useful : SpellOutcome.Fired;
        }

        /// <summary>
        /// A lava pool at the aimed point that burns enemies inside it for a while.
        /// </summary>
        static SpellOutcome LavaPool(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            FireAreaSpellStats area = FireAreaSpellRules.Get(s);
            // The talent-adjusted lifetime, not the raw Duration, sets how long the visuals, the
            // fire source and the repeating damage last.
            float life = MagicTalentEffects.DurationSeconds(p, s, area.Duration);
            Vector3 center = MagicFx.AimPoint(p, 25f);
            MagicFx.Crater(ctx, center, 2f);
            FireVfx.Wave(center, 4f * ctx.TalentRangeFactor, 0.5f);
            FireVfx.LavaPool(center, 4f * ctx.TalentRangeFactor, life);
            FireVfx.Flames(center, 3.5f * ctx.TalentRangeFactor, life, 60f, 0.5f);
            FireVfx.Smoke(center + Vector3.up * 0.5f, 1.5f, 0, life, 3f);
            FireVfx.Flash(center, 12f, 3f, life, new Color(1f, 0.3f, 0.05f));
            SpellEffectRegistry.PracticeOnce practice = new SpellEffectRegistry.PracticeOnce(p, s);
            HitData.DamageTypes damage = MagicFx.Damage(ctx.Power, area);
            // The fire source radius includes both AreaMult and TalentRangeFactor.
            DirectedFireInteraction.Source fireSource = DirectedFireInteraction.Register(p, s, ctx, center,
                area.Radius * ctx.AreaMult * ctx.TalentRangeFactor, life, damage);
            MagicScheduler.Repeat(area.Interval, life, () =>
            {
                if (!p) return;
                var hits = MagicFx.EnemiesInRadius(p, center, area.Radius * ctx.AreaMult, ctx.TalentRangeFactor);
                if (fireSource.Pulse(hits, practice, true))
                    return;
                // Without a pulse, the area is damaged with the base Radius, and PracticeOnce is
                // told whether anything was hit.
                practice.Hit(MagicFx.DamageArea(p, ctx, center, area.Radius, damage, area.Push, area.Stagger, s) > 0);
            });
            return SpellOutcome.Fired;
        }
    }

    /// <summary>
    /// Kindle — feeds the nearest fire close to the aimed point, or builds a campfire there when none is near.
    /// </summary>
    internal static class KindleSpell
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("encender", KindleOrCampfire);
        }

        static SpellOutcome KindleOrCampfire(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Unity null check: a destroyed or missing caster fails the cast.
            if (!p) return SpellOutcome.Failed;
            Vector3 target = MagicFx.AimPoint(p, 6f);
            // Every loaded Fireplace is scanned on each cast, unsorted, so the loop below has to
            // find the minimum itself.
            Fireplace[] fires = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None);
            Fireplace nearest = null;
            // Starting at 3.5 means only fires strictly closer than 3.5 units qualify; with fires
            // at 2 and 3 units, the one at 2 wins.
            float best = 3.5f;
            if (fires != null)
            {
                for (int i = 0; i < fires.Length; i++)
                {
                    Fireplace fire = fires[i];
                    if (!fire) continue;
                    float distance = Vector3.Distance(target, fire.transform.position);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = fire;
                    }
                }
            }
            if (nearest)
            {
                // Feeds one unit of fuel, melts snow around the fire, and counts as a useful cast.
                nearest.AddFuel(1f);
                FireSnowTerrain.Melt(p, nearest.transform.position, 2f);
                MagicFx.Visual("vfx_FireballHit", nearest.transform.position, 0.8f);
                return SpellOutcome.Useful;
            }
            GameObject campfire = MagicFx.Prefab("piece_campfire");
            // A campfire is placed only when the prefab was found and PrivateArea.CheckAccess
            // allows building within 2 units of the target.
            if (campfire && PrivateArea.CheckAccess(target, 2f, true, false))
            {
                // Snapping y to the ground height keeps the campfire from floating at the aim
                // point's height.
                Vector3 at = new Vector3(target.x, MagicFx.GroundY(target), target.z);
                GameObject built = UnityEngine.Object.Instantiate(campfire, at, Quaternion.identity);
                FireSnowTerrain.Melt(p, at, 2f);
                Piece piece = built.GetComponent<Piece>();
                // The new piece records the caster's player ID as its creator, with a default
                // platform user ID.
                if (piece) piece.SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
                MagicFx.Visual("vfx_FireballHit", at, 1.2f);
                return SpellOutcome.Useful;
            }
            // Reached when no fire was near and either the prefab is missing or access was
            // refused.
            return SpellOutcome.Failed;
        }
    }
}
