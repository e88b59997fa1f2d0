/*
 * Implements the wind-school spells: Register binds each string id to a handler taking the player,
 * the spell definition and the cast context. Each handler returns Failed when it has no player,
 * Useful when a hit landed or a lasting effect was started, and Fired when the cast went off
 * without hitting. Instant spells read the cast origin and aim from MagicFx, draw WindVfx effects,
 * query enemies and apply MagicFx.Hit. Lasting spells pass closures to MagicScheduler.Repeat, and
 * most of those closures check the caster again on every pulse. Two static timestamps hold
 * cooldowns that are shared by every cast in the process.
 */
namespace PRIRONOR.Magic.Execution.Spells;

using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Talents;
using UnityEngine;

// La escuela del viento: proyectiles de aire, ráfagas, dashes y tormentas.
// Cada hechizo se registra en `SpellEffectRegistry` bajo su id.
internal static class WindSpells
{
    /// <summary>
    /// Range and speed handed to WindVfx.Crescent for the crescent blade's flight.
    /// </summary>
    private const float CrescentRange = 50f;
    private const float CrescentSpeed = 40f;
    /// <summary>
    /// Limit on how many enemies one crescent blade can damage; the per-step callback returns false
    /// once this many cuts have landed.
    /// </summary>
    private const int CrescentMaxCuts = 4;

    /// <summary>
    /// Accessor built with HarmonyLib that reads Projectile's private m_owner field; WindCurtain
    /// uses it to leave the caster's own and allied projectiles alone.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    /// <summary>
    /// Layers that end the wind lance's raycast, so its blade visual and wind event stop at the
    /// first default, static, terrain or building surface.
    /// </summary>
    private static readonly int BladeStopMask =
        LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    private static readonly Color WindLineColor = new(0.83f, 0.90f, 0.86f, 0.48f);
    private static readonly Color LightningBlue = new(0.45f, 0.65f, 1.0f);
    private static readonly Color ThunderColor = new(0.68f, 0.88f, 0.92f);
    private static readonly Color ThunderWhite = new(0.68f, 0.88f, 0.92f);
    private static readonly Color WindStepGreen = new(0.45f, 1.0f, 0.40f, 0.9f);

    /// <summary>
    /// Time.time value before which ThunderLance gives no stagger; each cast that does stagger
    /// moves it 1.5 s ahead.
    /// </summary>
    private static float _lastRelampagoStagger;
    /// <summary>
    /// Next paralysis time for ElectricChain; it is passed to ElectricParalysisReady and moved 2 s
    /// ahead whenever paralysis triggers.
    /// </summary>
    private static float _nextElectricParalysis;

    // ---------- Ráfaga: empuja y dispersa todo de golpe ----------
    private static SpellOutcome Gust(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        var o = MagicFx.CastOrigin(p);
        var d = MagicFx.AimDir(p);
        // A fresh wind event on every cast; its 7 m length matches the 7 m enemy cone queried
        // below.
        DirectedFireInteraction.Wind(DirectedFireInteraction.NewEvent(), o, d, 7f, 2f);
        WindVfx.Wind(o, d, range: 9f, spreadDeg: 30f, new Color(0.9f, 0.95f, 0.9f, 0.6f));
        WindVfx.Wind(o + Vector3.up * 0.4f, d, range: 11f, spreadDeg: 18f,
            new Color(0.85f, 1f, 0.9f, 0.5f));
        WindVfx.Leaves(o, d, range: 10f, count: 70);
        WindVfx.Leaves(p.transform.position + Vector3.up * 0.3f, d, range: 7f, count: 40);
        WindVfx.Lines(o, d, range: 8f, strokes: 5);
        var dmg = MagicFx.Damage(ctx.Power, WindSpellRules.Gust);
        // Horizontal aim only, so looking up or down does not tilt the throw; if the aim points
        // straight up or down, this normalizes to zero and enemies are launched only upward.
        var flat = new Vector3(d.x, 0, d.z).normalized;
        var enemies = MagicFx.EnemiesInCone(p, 7f, 0.5f);
        var any = false;
        for (var i = 0; i < enemies.Count; i++)
        {
            var e = enemies[i];
            // any collects whether any Hit reported success, and that decides between Useful and
            // Fired.
            any |= MagicFx.Hit(p, e, dmg, WindSpellRules.Gust.Push, WindSpellRules.Gust.Stagger, s);
            // Los jefes resisten el vuelo: se les aplica el stagger pero no se les mueve.
            var rb = e.GetComponent<Rigidbody>();
            if (rb == null || e.IsBoss()) continue;
            // Replaces the current velocity with 9 m/s along the flat aim plus 13 m/s upward.
            rb.linearVelocity = flat * 9f + Vector3.up * 13f;
            WindVfx.Leaves(e.transform.position + Vector3.up * 0.5f, Vector3.up, 5f, 20);
        }
        return any ? SpellOutcome.Useful : SpellOutcome.Fired;
    }

    // ---------- Hoja de viento: proyectil penetrante ----------
    private static SpellOutcome WindCrescentBlade(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // Damage, push and stagger for the blade come from the projectile rules, scaled by school
        // rank and charge.
        var shot = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);
        var origin = MagicFx.CastOrigin(p);
        var dir = MagicFx.AimDir(p);
        WindVfx.Wind(origin, dir, 6f, 12f, WindLineColor, false);
        var damage = MagicFx.Damage(ctx.Power, shot);
        // Records the enemies already cut; TryAdd returns false for an enemy already recorded, so
        // one blade cuts each enemy only once.
        var cutter = new WindCrescent.Cutter();
        // Every Hit result during the flight is reported through this one practice object.
        var practice = new SpellEffectRegistry.PracticeOnce(p, s);
        // One wind event is shared by every step of this blade's flight, unlike Gust and
        // WindBlade, which create one per cast.
        var windEvent = DirectedFireInteraction.NewEvent();
        // Called with points along the blade's path; it returns false once the caster is missing
        // or dead, or the cut limit is reached.
        WindVfx.Crescent(origin, dir, CrescentRange, CrescentSpeed, point =>
        {
            if (p == null || p.IsDead()) return false;
            DirectedFireInteraction.Wind(windEvent, point, dir, 1f, 1.1f);
            var enemies = MagicFx.EnemiesInRadius(p, point, 6f);
            // The loop also checks the cut count, so a crowd at one point cannot push the cuts
            // past CrescentMaxCuts.
            for (var i = 0; i < enemies.Count && cutter.Count < CrescentMaxCuts; i++)
            {
                // Contact test compares squared distances against 1.1 m plus the enemy's radius,
                // which avoids a square root; for a radius of 0.5 the reach is 1.6 m, or 2.56
                // squared.
                var radius = 1.1f + enemies[i].GetRadius();
                if ((enemies[i].GetCenterPoint() - point).sqrMagnitude > radius * radius) continue;
                if (!cutter.TryAdd(enemies[i])) continue;
                var cutDamage = damage;
                // Damage falls off by 0.7 per earlier cut, using a count that already includes
                // this enemy: the cuts deal 1.0, 0.7, 0.49 and then 0.343 of the base damage.
                cutDamage.Modify(Mathf.Pow(0.7f, cutter.Count - 1));
                practice.Hit(MagicFx.Hit(p, enemies[i], cutDamage, shot.Push, shot.Stagger, s));
            }
            return cutter.Count < CrescentMaxCuts;
        });
        return SpellOutcome.Fired;
    }

    // ---------- Lanza de viento: línea penetrante ----------
    private static SpellOutcome WindBlade(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        var o = MagicFx.CastOrigin(p);
        var d = MagicFx.AimDir(p);
        var d3 = d;
        // Casts 15 m along the aim, ignoring triggers; len is the distance to the hit surface, or
        // 15 when nothing is hit. Only the wind event and the blade visual use it.
        var len = Physics.Raycast(o, d3, out var bh, 15f, BladeStopMask,
            QueryTriggerInteraction.Ignore)
            ? bh.distance : 15f;
        DirectedFireInteraction.Wind(DirectedFireInteraction.NewEvent(), o, d3, len, 1.2f);
        WindVfx.Blade(o, d3, len, new Color(0.85f, 1f, 0.9f, 0.8f));
        WindVfx.Wind(o, d3, 15f, 10f, WindLineColor);
        WindVfx.Lines(o, d3, range: 12f, strokes: 3);
        var dmg = MagicFx.Damage(ctx.Power, WindSpellRules.Blade);
        var enemies = MagicFx.EnemiesInLine(p, 15f, 1.2f);
        var any = false;
        for (var i = 0; i < enemies.Count; i++)
            any |= MagicFx.Hit(p, enemies[i], dmg, 0, 1f, s);
        return any ? SpellOutcome.Useful : SpellOutcome.Fired;
    }

    /// <summary>
    /// Binds every spell id to its handler; it must run before any cast looks a handler up by id.
    /// </summary>
    internal static void Register()
    {
        SpellEffectRegistry.Register("rafaga", Gust);
        SpellEffectRegistry.Register("hoja_viento", WindCrescentBlade);
        SpellEffectRegistry.Register("lanza_viento", WindBlade);
        SpellEffectRegistry.Register("paso_viento", WindSteps);
        SpellEffectRegistry.Register("paso_atras", StepBack);
        SpellEffectRegistry.Register("electric", ElectricChain);
        SpellEffectRegistry.Register("relampago", ThunderLance);
        SpellEffectRegistry.Register("tornado", Tornado);
        SpellEffectRegistry.Register("cortina_viento", WindCurtain);
        SpellEffectRegistry.Register("despejar_cielo", ClearSky);
        SpellEffectRegistry.Register("tormenta_electrica", Thunderstorm);
        SpellEffectRegistry.Register("huracan", Hurricane);
    }

    // ---------- Cadena eléctrica: enorme carga sobre el objetivo + descarga que salta a otros ----------
    private static SpellOutcome ElectricChain(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // Readiness depends on the current time and the stored next time; once it triggers,
        // paralysis is blocked for the next 2 s across all casts.
        var paralysis = MagicSideEffectRules.ElectricParalysisReady(
            sustainStarted: false, Time.time, _nextElectricParalysis);
        if (paralysis) _nextElectricParalysis = Time.time + 2f;
        var from = MagicFx.CastOrigin(p);
        var toPoint = MagicFx.AimPoint(p, 30f);
        MagicFx.Visual("sfx_staff_lightning_fire", from);
        // The main beam is tagged with the caster's ZDOID; the chain beams below use ZDOID.None.
        ThunderBeamVisual.Show(p.GetZDOID(), from, toPoint);
        // A quien este realmente apuntando: el impacto va al primer enemigo cerca del punto de mira,
        // no a cualquiera que pase cerca del jugador. Si no hay a quién, descarga libre hacia el punto.
        var enemiesInAim = MagicFx.EnemiesInRadius(p, toPoint, 3f);
        // The primary target is the first entry the 3 m query returns around the aim point; no
        // distance sort is done here, unlike ThunderLance.
        var first = enemiesInAim.Count > 0 ? enemiesInAim[0] : null;
        var impactAt = first != null ? first.GetCenterPoint() : toPoint;
        MagicFx.Visual("sfx_weapons_lightning_impact", impactAt);
        MagicFx.StagShockwave(p.transform.position, impactAt, 1.0f);
        var dmg = MagicFx.Damage(ctx.Power, WindSpellRules.Electric);
        var any = false;
        if (first != null)
        {
            any |= MagicFx.Hit(p, first, dmg, WindSpellRules.Electric.Push, WindSpellRules.Electric.Stagger,
                s);

            // Paraliza al objetivo si el efecto secundario está listo.
            if (paralysis) WorldStatusEffects.Paralyze(first, 2f);

            var prev = first.GetCenterPoint();
            // Starts with the primary target so the chain never jumps back onto it or onto any
            // earlier hop.
            var visited = new HashSet<Character> { first };
            // Each hop jumps to the nearest unvisited enemy within 8 m of the last target. The
            // strict comparison keeps the first of two equally near enemies, and the chain ends
            // early when nobody is in range.
            for (var hop = 0; hop < WindSpellRules.ElectricChainHops; hop++)
            {
                Character next = null;
                var best = 8f;
                var around = MagicFx.EnemiesInRadius(p, prev, 8f);
                for (var i = 0; i < around.Count; i++)
                {
                    var c = around[i];
                    if (visited.Contains(c)) continue;
                    var dist = Vector3.Distance(prev, c.GetCenterPoint());
                    if (dist >= best) continue;
                    best = dist;
                    next = c;
                }
                if (next == null) break;
                visited.Add(next);
                var pos = next.GetCenterPoint();
                ThunderBeamVisual.Show(ZDOID.None, prev, pos);
                MagicFx.StagShockwave(p.transform.position, next.transform.position, 0.6f);
                var hopDamage = dmg;
                // Hop damage is scaled by ElectricChainScale, with hop 0 as the first jump; hop
                // push and stagger are fixed at 5 and 1.2.
                hopDamage.Modify(WindSpellRules.ElectricChainScale(hop));
                any |= MagicFx.Hit(p, next, hopDamage, 5f, 1.2f, s);
                prev = pos;
            }
        }
        else
        {
            // With no target near the aim, the damage spreads over 2.5 m at the aim point;
            // DamageArea's returned count above zero counts as useful.
            any |= MagicFx.DamageArea(p, ctx, toPoint, 2.5f, dmg,
                WindSpellRules.Electric.Push, 1.2f, s) > 0;
            if (paralysis)
            {
                // Paralysis without a target only reaches 1.5 m, which is tighter than the 2.5 m
                // damage radius.
                var polarized = MagicFx.EnemiesInRadius(p, toPoint, 1.5f);
                for (var i = 0; i < polarized.Count; i++)
                    WorldStatusEffects.Paralyze(polarized[i], 2f);
            }
        }
        return any ? SpellOutcome.Useful : SpellOutcome.Fired;
    }

    // ---------- Lanza del trueno: daño en área central + cadena fuerte y rápida ----------
    // Central: radio 2.5 en punto de mira. Cadena: 2 saltos a 8 m, sin paralizar.
    internal static SpellOutcome ThunderLance(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        var o = MagicFx.CastOrigin(p);
        // dir holds a point, not a direction: the aim point up to 60 m away. It is the arc's end,
        // the strike position and the center for damage and targeting.
        var dir = MagicFx.AimPoint(p, 60f);
        MagicFx.Visual("sfx_staff_lightning_fire", o);
        ElectricArcVisual.Spawn(o, dir, ThunderColor, 0.42f, 0.35f);
        // Pilar eléctrico: la descarga vertical en el punto de mira.
        MagicFx.EikthyrStrike(dir);

        // Stagger is allowed at most once per 1.5 s across all casts; for example, a cast at t=10
        // staggers and sets 11.5, a cast at 11 gives no stagger, and a cast at 11.5 staggers
        // again.
        var stagger = Time.time >= _lastRelampagoStagger;
        if (stagger) _lastRelampagoStagger = Time.time + 1.5f;
        var dmg = MagicFx.Damage(ctx.Power, WindSpellRules.Thunder);
        var any = MagicFx.DamageArea(p, ctx, dir, 2.5f, dmg, WindSpellRules.Thunder.Push,
            stagger ? WindSpellRules.Thunder.Stagger : 0f, s) > 0;

        // El primer objetivo de la cadena es el más cercano al punto de mira (mismo que el central),
        // no un filtro arbitrario dentro del área.
        Character first = null;
        // Starting best at 3 means only enemies strictly closer than 3 m to the aim point can
        // become the first target.
        var firstBest = 3f;
        var nearAim = MagicFx.EnemiesInRadius(p, dir, 3f);
        for (var i = 0; i < nearAim.Count; i++)
        {
            var c = nearAim[i];
            if (c == null || c.IsDead()) continue;
            var dist = Vector3.Distance(c.GetCenterPoint(), dir);
            if (dist >= firstBest) continue;
            firstBest = dist;
            first = c;
        }

        // Cadena: 2 saltos a 8 m desde el primer objetivo (o desde el jugador si no lo hay).
        var visited = new HashSet<Character>();
        if (first != null) visited.Add(first);
        // Without a first target, the chain starts at the caster's position with nothing marked
        // visited.
        var cur = first != null ? first.GetCenterPoint() : p.transform.position;
        // At most two hops, each to the nearest living, unvisited enemy within 8 m of the previous
        // point.
        for (var hop = 0; hop < 2; hop++)
        {
            Character next = null;
            var best = 8f;
            var around = MagicFx.EnemiesInRadius(p, cur, 8f);
            for (var i = 0; i < around.Count; i++)
            {
                var c = around[i];
                if (c == null || c.IsDead() || visited.Contains(c)) continue;
                var dist = Vector3.Distance(cur, c.GetCenterPoint());
                if (dist >= best) continue;
                best = dist;
                next = c;
            }
            if (next == null) break;
            visited.Add(next);
            var pos = next.GetCenterPoint();
            ElectricArcVisual.Spawn(cur, pos, ThunderColor, 0.42f * 0.5f, 0.4f);
            // Bolt de cielo en cada objetivo de la cadena: el daño se lee en el suelo del enemigo.
            MagicFx.EikthyrStrike(next.transform.position, 0.6f);
            var hopDamage = dmg;
            // Hop damage scaling comes from WorldParityRules, not from the electric chain rules.
            hopDamage.Modify(WorldParityRules.ThunderChainScale(hop));
            // Chain hits give no push and stagger only when the shared gate was open for this
            // cast.
            any |= MagicFx.Hit(p, next, hopDamage, 0f, stagger ? 1.5f : 0f,
                s);
            cur = pos;
        }
        return any ? SpellOutcome.Useful : SpellOutcome.Fired;
    }

    // ---------- Tormenta de la verdad: cambia el clima y castiga desde el cielo ----------
    private static SpellOutcome Thunderstorm(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // Scale on the strike window from the caster's school rank compared with the spell's
        // required rank.
        var grand = MagicGrandSpellRules.DurationScale(ctx.SchoolRank, s.RequiredRank);
        WeatherWorldSpells.ForcePowerWeather(p, s, ctx, "ThunderStorm", 30f);
        // Strikes every 0.5 s for 4 s times the rank scale; with a scale of 1.5 the window is 6 s.
        // Damage is recalculated from ctx.Power on each strike.
        MagicScheduler.Repeat(0.5f, 4f * grand, () =>
        {
            if (p == null || p.IsDead()) return;
            var enemies = MagicFx.EnemiesInRadius(p, p.transform.position, 20f);
            Vector3 center;
            if (enemies.Count > 0)
            {
                // Hits a random enemy within 20 m, or a random spot within a 15 m disc around the
                // caster when there is none.
                var target = enemies[Random.Range(0, enemies.Count)];
                center = target != null ? target.transform.position : p.transform.position;
            }
            else
            {
                var c = Random.insideUnitCircle * 15f;
                center = p.transform.position + new Vector3(c.x, 0, c.y);
            }
            // Drops the strike point to the ground so the visuals and the 4 m damage area sit at
            // ground level.
            center.y = MagicFx.GroundY(center);
            MagicFx.Visual("fx_Lightning", center);
            MagicFx.Visual("fx_chainlightning_hit", center);
            MagicFx.EikthyrStrike(center, 0.8f);
            MagicFx.DamageArea(p, ctx, center, 4f,
                MagicFx.Damage(ctx.Power, WindSpellRules.Storm), WindSpellRules.Storm.Push,
                WindSpellRules.Storm.Stagger, s);
        });
        return SpellOutcome.Useful;
    }

    // ---------- Paso del viento: estado de velocidad con duración según talentos ----------
    private static SpellOutcome WindSteps(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // The effect must be applied before the lookup below, which finds it by stable hash and
        // replaces its lifetime with the talent-adjusted duration (base 10 s); if the lookup finds
        // nothing, the default lifetime stays.
        WorldStatusEffects.Apply(p, "MT_Magic_WorldSteps");
        var se = p.GetSEMan().GetStatusEffect("MT_Magic_WorldSteps".GetStableHashCode());
        if (se != null) se.m_ttl = MagicTalentEffects.DurationSeconds(p, s, 10f);
        var c = p.transform.position;
        WindVfx.Wind(c, Vector3.up, range: 6f, spreadDeg: 50f, WindLineColor);
        WindVfx.LinesRing(c + Vector3.up * 0.3f, 3f, directions: 5);
        WindVfx.Leaves(c + Vector3.up * 0.3f, Vector3.up, range: 4f, count: 40);
        return SpellOutcome.Useful;
    }

    // ---------- Paso atrás: golpea al frente y salta hacia atrás ----------
    private static SpellOutcome StepBack(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // Despite its name, back is the flattened facing: hits are centered 1.5 m in front, and
        // the jump below uses the negated vector. The world forward is used when the flat facing
        // is nearly zero.
        var back = p.transform.forward;
        back.y = 0;
        if (back.sqrMagnitude < 0.01f) back = Vector3.forward;
        back.Normalize();
        var enemies = MagicFx.EnemiesInRadius(p,
            p.transform.position + back * 1.5f, 3f);
        var dmg = MagicFx.Damage(ctx.Power, WindSpellRules.StepBack);
        var any = false;
        for (var i = 0; i < enemies.Count; i++)
            any |= MagicFx.Hit(p, enemies[i], dmg, WindSpellRules.StepBack.Push,
                WindSpellRules.StepBack.Stagger, s);
        // Leaps 34 m/s horizontally away from the facing, with 8 m/s upward.
        p.ForceJump(new Vector3(-back.x * 34f, 8f, -back.z * 34f), false);
        WorldStatusEffects.Apply(p, "MT_Magic_WorldLanding");
        // Estela de viento en el paso atrás, hacia donde va el golpe.
        var o = p.transform.position + Vector3.up * 1.1f;
        WindVfx.Wind(o + back * 0.5f, back, range: 7f, spreadDeg: 22f, WindStepGreen);
        WindVfx.Lines(o, back, range: 5f, strokes: 5);
        WindVfx.Leaves(p.transform.position + Vector3.up * 0.8f, back, range: 4f, count: 40);
        return any ? SpellOutcome.Useful : SpellOutcome.Fired;
    }

    // ---------- Tornado: columna de viento que avanza y arrastra a los enemigos ----------
    private static SpellOutcome Tornado(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // The column starts at the aim point up to 25 m away and moves along the caster's
        // flattened facing.
        var startCenter = MagicFx.AimPoint(p, 25f);
        var forward = p.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        var t0 = Time.time;
        TornadoVisual.Create(startCenter, 8f, false, forward);
        // Every 0.5 s for 8 s the center moves 1.5 m per second of elapsed time from the start, 6
        // m ahead at 4 s and 12 m at 8 s. It sits 0.8 m above the ground.
        MagicScheduler.Repeat(0.5f, 8f, () =>
        {
            if (p == null || p.IsDead()) return;
            var elapsed = Time.time - t0;
            var center = startCenter + forward * (elapsed * 1.5f);
            center.y = MagicFx.GroundY(center) + 0.8f;
            WindVfx.LinesRing(center, 5f, 4);
            WindVfx.Leaves(center + Vector3.up * 0.5f, Vector3.up, 4f, 8);
            var enemies = MagicFx.EnemiesInRadius(p, center, 6f);
            var dmg = MagicFx.Damage(ctx.Power, WindSpellRules.Tornado);
            for (var i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                if (e == null || e.IsDead()) continue;
                // Points from the enemy toward the center, so the velocity set below pulls enemies
                // inward at 4 m/s while lifting them at 5 m/s.
                var dir = (center - e.transform.position).normalized;
                MagicFx.Hit(p, e, dmg, WindSpellRules.Tornado.Push, WindSpellRules.Tornado.Stagger, s);
                // Los jefes resisten el arrastre: reciben el golpe pero no se mueven.
                var rb = e.GetComponent<Rigidbody>();
                if (rb == null || e.IsBoss()) continue;
                rb.linearVelocity = dir * 4f + Vector3.up * 5f;
            }
        });
        return SpellOutcome.Useful;
    }

    // ---------- Cortina de viento: barrera viva que repele lo que entra ----------
    private static SpellOutcome WindCurtain(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        var center = p.transform.position;
        MagicFx.Visual("vfx_Demister", center, 1.5f);
        // Every 0.2 s for 10 s, scans every Projectile in the scene and deflects those within 4 m
        // (16 squared) of a point 1 m above the caster.
        MagicScheduler.Repeat(0.2f, 10f, () =>
        {
            if (p == null || p.IsDead()) return;
            var c = p.transform.position + Vector3.up;
            var projectiles = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None);
            if (projectiles == null) return;
            for (var i = 0; i < projectiles.Length; i++)
            {
                var pr = projectiles[i];
                if (pr == null) continue;
                if ((pr.transform.position - c).sqrMagnitude > 16f) continue;
                var owner = ProjectileOwner(pr);
                if (owner == p) continue;
                // Projectiles with no owner count as hostile and are deflected; owners that are
                // not enemies are skipped.
                if (owner != null && !BaseAI.IsEnemy(p, owner)) continue;
                WindVfx.Wind(pr.transform.position,
                    (pr.transform.position - c).normalized,
                    3f, 30f, WindLineColor);
                var nv = pr.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // Un proyectil ajeno solo lo puede destruir su dueño: se pide la
                    // propiedad y se destruye en un pulso siguiente, ya como dueño.
                    if (nv.IsOwner())
                    {
                        ZNetScene.instance.Destroy(pr.gameObject);
                    }
                    else
                    {
                        // Once ownership is claimed, a later 0.2 s pulse takes the owner branch
                        // and destroys the projectile if it is still within range.
                        nv.ClaimOwnership();
                    }
                }
                else UnityEngine.Object.Destroy(pr.gameObject);
            }
        });
        WindVfx.LeafWhirl(p, 2.4f, 30f);

        // Created per cast and kept across every launch pulse, so each curtain has its own record,
        // which is handed to WindCurtainLaunch.Pulse.
        var lastThrown = new Dictionary<int, float>();
        // Launch pulses run every 0.25 s for 30 s, well past the 10 s projectile window. The wind
        // visual appears only when Pulse reports at least one result.
        MagicScheduler.Repeat(0.25f, 30f, () =>
        {
            if (p == null || p.IsDead()) return;
            if (WindCurtainLaunch.Pulse(p, lastThrown) > 0)
                WindVfx.Wind(p.transform.position + Vector3.up, Vector3.up, 4f, 30f, WindLineColor);
        });
        return SpellOutcome.Useful;
    }

    // ---------- Despejar cielo: corta Rain / ThunderStorm: fuerza Clear ----------
    private static SpellOutcome ClearSky(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // Forces clear weather through the shared weather helper, passing 180 as its time value.
        WeatherWorldSpells.ForcePowerWeather(p, s, ctx, "Clear",
            180f);
        // Y al jugador se le quita el estado mojado.
        p.GetSEMan()?.RemoveStatusEffect("Wet".GetStableHashCode());

        WindVfx.Wind(p.transform.position, Vector3.up, 12f, 60f,
            new Color(0.95f, 0.95f, 1f, 0.8f));
        WindVfx.LinesRing(p.transform.position + Vector3.up * 1.0f, 9f, directions: 8, strokesPerDirection: 2);
        return SpellOutcome.Useful;
    }

    // ---------- Huracán: tormenta fuerte y tala árboles ----------
    private static SpellOutcome Hurricane(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed;
        // The hurricane stays where it was cast and does not follow the caster.
        var center = p.transform.position;
        // The duration returned by the weather helper sets how long both periodic loops run.
        var duration = WeatherWorldSpells.ForcePowerWeather(
            p, s, ctx, "ThunderStorm", 20f);
        // Each second, wind visuals and area damage within 18 m of the cast point.
        MagicScheduler.Repeat(1f, duration, () =>
        {
            if (p == null || p.IsDead()) return;
            // Viento y daño alrededor del punto de lanzamiento.
            WindVfx.Wind(center + Vector3.up * 0.5f, Vector3.up, range: 16f, spreadDeg: 75f,
                WindLineColor);
            WindVfx.Wind(center + UnityEngine.Random.insideUnitSphere * 8f + Vector3.up,
                UnityEngine.Random.onUnitSphere, range: 12f, spreadDeg: 25f, WindLineColor);
            WindVfx.LinesRing(center + Vector3.up * 1.2f, 14f, directions: 6, strokesPerDirection: 2);
            MagicFx.DamageArea(p, ctx, center, 18f,
                MagicFx.Damage(ctx.Power, WindSpellRules.Hurricane),
                WindSpellRules.Hurricane.Push, WindSpellRules.Hurricane.Stagger, s);
        });
        // Tala periódica de los árboles del área.
        MagicScheduler.Repeat(5f, duration, () =>
        {
            // Every 5 s, trees within 18 m take 400 damage; unlike the damage loop, this pulse
            // checks only that p is not null, not IsDead.
            if (p != null)
                WorldDestruction.DamageTrees(p, center, 18f,
                    400f);
        });
        return SpellOutcome.Useful;
    }
}
