/*
 * Binds spell identifiers to their effect handlers and implements the water and ice handlers; the
 * ice pillar, blizzard and deluge handlers pass straight through to the earth and weather
 * world-spell classes. Each handler takes the caster, the spell definition and the cast context.
 * It scales damage from ctx.Power through MagicFx.Damage and a rule set, applies hits with
 * MagicFx.Hit, and returns a SpellOutcome. Timed effects run as closures on MagicScheduler.Repeat
 * and capture cast-time state such as the center, a start time or a set of characters already hit.
 * The handlers are private, so Register must run before any of these spells can be reached.
 */
namespace PRIRONOR.Magic.Execution.Spells
{
    using HarmonyLib;
    using PRIRONOR.Foundation.Public.Npc;
    using PRIRONOR.Magic.Definitions;
    using PRIRONOR.Magic.Execution.Net;
    using PRIRONOR.Magic.Execution.Vfx;
    using PRIRONOR.Magic.Execution.WorldParity;
    using PRIRONOR.Magic.Runtime;
    using System.Collections.Generic;
    using UnityEngine;
    internal static class WaterSpells
    {
        /// <summary>
        /// Each identifier maps to exactly one handler here. The string keys are what the registry
        /// uses to look up the effect for a spell.
        /// </summary>
        internal static void Register()
        {
            SpellEffectRegistry.Register("bala_agua", WaterBullet);
            SpellEffectRegistry.Register("cascada", FrostBreath);
            SpellEffectRegistry.Register("lanza_hielo", IceLance);
            SpellEffectRegistry.Register("nova_hielo", IceNova);
            SpellEffectRegistry.Register("pilar_hielo", IcePillar);
            SpellEffectRegistry.Register("cortina_vapor", SteamCurtain);
            SpellEffectRegistry.Register("cumulonimbus", Cumulonimbus);
            SpellEffectRegistry.Register("ventisca", Blizzard);
            SpellEffectRegistry.Register("diluvio", Deluge);
            SpellEffectRegistry.Register("cero_absoluto", AbsoluteZero);
            SpellEffectRegistry.Register("lavar", WashTared);
        }
        /// <summary>
        /// Uses the caster's position at cast time and hits every enemy within 7 units once, with
        /// no push. The outcome is Useful if any Hit call returned true, and Fired otherwise,
        /// including when there are no targets.
        /// </summary>
        static SpellOutcome IceNova(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            Vector3 at = p.transform.position;
            MagicFx.Visual("fx_fenring_icenova", at, 1.5f);
            MagicFx.Visual("fx_DvergerMage_Nova_ring", at, 1f);
            var damage = MagicFx.Damage(ctx.Power, WaterSpellRules.Nova);
            List<Character> targets = MagicFx.EnemiesInRadius(p, at, 7f);
            bool useful = false;
            for (int i = 0; i < targets.Count;i++)
            {
                var enemy=targets[i]; useful|=MagicFx.Hit(p,enemy,damage,0f,1f,s); MagicFx.Visual("vfx_ColdBall_Hit",enemy.GetCenterPoint(),1f);
            }
            return useful?SpellOutcome.Useful:SpellOutcome.Fired;
        }
        static SpellOutcome IcePillar(Player p, MagicSpellDefinition s, MagicCastContext ctx) => EarthWorldSpells.IcePillar(p, s, ctx);
        static SpellOutcome AbsoluteZero(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // A null caster fails before any visuals, freezing or scheduling happen.
            if (p == null) return SpellOutcome.Failed;
            Vector3 center = p.transform.position;
            float radius = 15f;
            // Visual señal del cast
            MagicFx.Visual("fx_DvergerMage_Nova_start", center, 1f);
            MagicFx.Visual("fx_DvergerMage_Nova_ring", center, 2.5f);
            MagicFx.Visual("sfx_dragon_coldball_explode", center, 1f);
            // Visual del campo persistente
            AbsoluteZeroFieldVisual.Create(center, radius, 30f);
            // Indicadores de efecto activo
            WorldStatusEffects.ShowPowerTimer(p, s, 30f);
            // The freeze, the field visual and the power timer all share the same 30-second span
            // and the 15-unit radius.
            WorldWaterIce.Freeze(center, radius, 30f);
            // ctx.Power reaches this damage only through IceImpactRules.Damage; the leading
            // argument is fixed at 1.
            var damage = MagicFx.Damage(1f, 0, 0, 0, 0, IceImpactRules.Damage(ctx.Power));
            var practice = new SpellEffectRegistry.PracticeOnce(p, s);
            // The growing ring includes the same enemies again on every tick, so this set limits
            // each character to one hit and one deep-freeze message for the whole cast.
            HashSet<Character> touched = new HashSet<Character>();
            float start = Time.time;
            // Ticks every 0.1 s for 2.7 s. Because the ring finishes growing at 2.5 s, the final
            // ticks sweep the full radius.
            MagicScheduler.Repeat(0.1f, 2.7f, () =>
            {
                // If the caster dies or is destroyed, the remaining ticks do nothing, but the
                // repeat itself keeps running until its time ends.
                if (p == null || p.IsDead()) return;
                // The radius grows linearly with time. For example, 1.25 s after the cast it is 15
                // * 0.5 = 7.5 units, and from 2.5 s on it clamps to 15.
                float current = radius * Mathf.Clamp01((Time.time - start) / 2.5f);
                foreach (var enemy in MagicFx.EnemiesInRadius(p, center, current))
                {
                    if (enemy == null || enemy.IsDead() || !touched.Add(enemy)) continue;
                    // Every hit result in this cast goes to the single PracticeOnce created above.
                    practice.Hit(MagicFx.Hit(p, enemy, damage, 0f, 0f, s));
                    MagicFx.Visual("fx_iceshard_hit", enemy.GetCenterPoint(), 0.5f);
                    MagicFx.Visual("vfx_dragon_ice_hit", enemy.GetCenterPoint(), 0.4f);
                    FrozenImpactAuthority.SendDeep(p, enemy);
                }
            });
            // Returns Fired without waiting for the ticks, because all damage lands after this
            // method returns.
            return SpellOutcome.Fired;
        }
        static SpellOutcome WaterBullet(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            ProjectileSpellStats stats = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge); int count = stats.Count;
            Vector3 dir = MagicFx.AimDir(p); bool useful = false;
            for (int i = 0; i < count; i++)
            {
                // Spreads the projectiles symmetrically around the aim direction, turning about
                // the vertical axis. With count 3 and spread 10, the offsets are -10, 0 and +10
                // degrees; with count 1, the offset is 0.
                Vector3 d = Quaternion.AngleAxis((i - (count - 1) / 2f) * stats.Spread, Vector3.up) * dir;
                useful |= MagicFx.Projectile(p, s, ctx, "staff_iceshard_projectile", d, stats.Speed, MagicFx.Damage(ctx.Power, stats), stats.Push, null, "Wet", 1f, aoe: stats.Area, look: ProjectileLook.WaterBall) != null;
            }
            // Fired if at least one projectile was created. A count of 0, or every creation
            // returning null, gives Failed.
            return useful ? SpellOutcome.Fired : SpellOutcome.Failed;
        }
        static SpellOutcome FrostBreath(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            Vector3 dir = MagicFx.AimDir(p), origin = MagicFx.CastOrigin(p);
            ElementalVfxRpc.Copy("vfx_dragon_coldbreath", origin, Quaternion.LookRotation(dir), 2, 0.45f); MagicFx.Visual("sfx_dragon_coldbreath_start", origin, 1);
            WindVfx.Wind(origin, dir, 9f, 25f, new Color(.85f, .95f, 1, .7f)); ElementalVfxRpc.FrostMist(origin + dir * .5f, dir);
            var damage = MagicFx.Damage(ctx.Power, WaterSpellRules.Breath); bool useful = false;
            // Each enemy in the 9-unit cone is hit once with Breath damage and Breath push.
            var inCone = MagicFx.EnemiesInCone(p, 9f, .45f);
            for (int i = 0; i < inCone.Count; i++)
            {
                var enemy = inCone[i];
                useful |= MagicFx.Hit(p, enemy, damage, WaterSpellRules.Breath.Push, 1, s);
            }
            return useful ? SpellOutcome.Useful : SpellOutcome.Fired;
        }
        /// <summary>
        /// Launches a single projectile along the aim direction with no push. The spell fails only
        /// when MagicFx.Projectile returns null.
        /// </summary>
        static SpellOutcome IceLance(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        { var st = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge); return MagicFx.Projectile(p, s, ctx, "dragon_ice_projectile", MagicFx.AimDir(p), st.Speed, MagicFx.Damage(ctx.Power, st), 0, aoe: st.Area, look: ProjectileLook.IceLance) != null ? SpellOutcome.Fired : SpellOutcome.Failed; }
        static SpellOutcome SteamCurtain(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed; Vector3 pos=p.transform.position; FireVfx.Smoke(pos+Vector3.up*1.2f,12f,144,20f,168f);
            // FirstExisting picks the first usable name from the candidate list. When none is
            // found, that visual is skipped.
            string fx = MagicFx.FirstExisting(SteamMist); if (fx != null) MagicFx.Visual(fx, pos, 1.5f);
            fx = MagicFx.FirstExisting(SteamHiss); if (fx != null) MagicFx.Visual(fx, pos + Vector3.up * 1.2f, 1f);
            // The zone uses the same 12-unit radius and 20-second span as the smoke above.
            SteamCloudZones.Add(pos, 12f, 20f);
            // The visible cloud deliberately fogs nearby enemies. Like real darkness, feeling
            // the enemy does not require seeing through it; counter short-range perception too.
            MagicScheduler.Repeat(.5f, 20f, () =>
            {
                // The check looks at whether the caster is inside any zone SteamCloudZones tracks,
                // not only the one this cast added.
                if (p == null || !SteamCloudZones.Inside(p.transform.position)) return;
                // Calming reaches up to 37 units from the cast point, far beyond the 12-unit cloud
                // itself.
                foreach (Character enemy in MagicFx.EnemiesInRadius(p, pos, 37f))
                    if (enemy.GetComponent<MonsterAI>() is MonsterAI monsterAI)
                        NpcTargetRequests.ClearIf(monsterAI, p, NpcAlertChange.Calm);
            });
            return SpellOutcome.Useful;
        }
        static SpellOutcome Cumulonimbus(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (p == null) return SpellOutcome.Failed;
            // The scale factor stretches both the storm length and the bolt count.
            float duration = MagicGrandSpellRules.DurationScale(ctx.SchoolRank, s.RequiredRank);
            // Sustained thunderstorm weather: stays active for 60 seconds
            WeatherWorldSpells.ForcePowerWeather(p, s, ctx, "ThunderStorm", 60f);
            float total = 45f * duration;
            int bolts = WaterSpellRules.CloudBolts(ctx.SchoolRank, duration);
            // The interval spreads the bolts evenly over the storm. For example, a total of 45 s
            // with 15 bolts fires every 3 s. Mathf.Max keeps a bolt count of 0 from dividing by
            // zero.
            MagicScheduler.Repeat(total / Mathf.Max(1, bolts), total, () =>
            {
                if (p == null || p.IsDead()) return;
                // Targets are searched around the caster's current position, so the storm follows
                // the caster rather than the cast point.
                var targets = MagicFx.EnemiesInRadius(p, p.transform.position, 22f);
                if (targets.Count == 0) return;
                Character target = targets[Random.Range(0, targets.Count)];
                if (target == null || target.IsDead()) return;
                Vector3 point = target.transform.position;
                MagicFx.Visual("vfx_eikthyr_lightning", point, 1f);
                // About 35% of strikes are heavy. The rest are light strikes that can also
                // paralyze.
                if (Random.value < .35f)
                {
                    MagicFx.EikthyrStrike(point, .9f);
                    MagicFx.Hit(p, target, MagicFx.Damage(ctx.Power, WaterSpellRules.CloudHeavy), WaterSpellRules.CloudHeavy.Push,
                        WaterSpellRules.CloudHeavy.Stagger, s);
                }
                else
                {
                    MagicFx.Visual("fx_Lightning", point, 1f); MagicFx.Visual("fx_chainlightning_hit", point, 1f);
                    MagicFx.Hit(p, target, MagicFx.Damage(ctx.Power, WaterSpellRules.CloudLight), WaterSpellRules.CloudLight.Push,
                        target.IsBoss() ? 2f : WaterSpellRules.CloudLight.Stagger, s);
                    if (!target.IsBoss()) WorldStatusEffects.Paralyze(target, 2f);
                }
                // Every struck target is left with the Wet status, whichever branch ran.
                target.GetSEMan()?.AddStatusEffect("Wet".GetStableHashCode(), true, 0, 0f, -1);
            });
            return SpellOutcome.Useful;
        }
        static SpellOutcome Blizzard(Player p, MagicSpellDefinition s, MagicCastContext ctx) => WeatherWorldSpells.Blizzard(p, s, ctx);
        static SpellOutcome Deluge(Player p, MagicSpellDefinition s, MagicCastContext ctx) => WeatherWorldSpells.Deluge(p, s, ctx);
        static SpellOutcome WashTared(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Removes the "Tared" status, then applies Wet. The order means the caster always ends
            // the spell wet.
            if (p == null) return SpellOutcome.Failed; p.GetSEMan()?.RemoveStatusEffect("Tared".GetStableHashCode(), false);
            p.GetSEMan()?.AddStatusEffect("Wet".GetStableHashCode(), true, 0, 0f, -1);
            WaterVisuals.Wash(p.transform.position); MagicFx.Visual("sfx_water_splash", p.transform.position, 1f); return SpellOutcome.Useful;
        }
        static readonly AccessTools.FieldRef<Projectile, int> StatusHash = AccessTools.FieldRefAccess<Projectile, int>("m_statusEffectHash");
        /// <summary>
        /// Candidate effect names, tried in order by FirstExisting.
        /// </summary>
        static readonly string[] SteamMist = {"vfx_bath_mist","vfx_swamp_mist","fx_FoodSteam"};
        static readonly string[] SteamHiss = {"sfx_dragon_coldbreath_start","sfx_demister_start","sfx_water_splash"};
    }
}
