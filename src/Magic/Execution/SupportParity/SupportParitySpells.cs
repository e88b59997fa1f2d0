/*
 * Binds each support spell key to a handler in SpellEffectRegistry. Each handler takes the caster,
 * the spell definition and the cast context, and returns a SpellOutcome. Most handlers act on the
 * context's support target when one is set and on the caster otherwise. Area handlers gather
 * allies around Center with SupportSpellTargets.Allies, and every heal, status or cleanse goes
 * through SupportTargetAuthority.Send. The bool results are folded into Useful when any send
 * succeeded and Fired otherwise. Failed is reserved for casts that produced nothing, such as a
 * missing projectile, no seal target or a refused sleep.
 */
using System;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    // Rama de Soporte. Una llave aqui = un efecto (status/heal/purge/summon/area) via SpellEffectRegistry.
    internal static class SupportParitySpells
    {
        internal static Func<Player, float> PlayerControlResistance { get; set; }

        /// <summary>
        /// Status effects are registered through SupportStatusEffects, separately from the spell
        /// key bindings in Register.
        /// </summary>
        internal static void RegisterStatusEffects() => SupportStatusEffects.Register();

        /// <summary>
        /// Each key maps to exactly one handler. The disruption key points at
        /// SupportDisruption.Cast, and the summon keys are added by SupportSummons.Register at the
        /// end.
        /// </summary>
        internal static void Register()
        {
            SpellEffectRegistry.Register("curar", MinorHeal);
            SpellEffectRegistry.Register("curacion_mayor", MajorHeal);
            SpellEffectRegistry.Register("curacion_area", AreaHeal);
            SpellEffectRegistry.Register("sueno_reparador", RestorativeSleep);
            SpellEffectRegistry.Register("regeneracion", Regeneration);
            SpellEffectRegistry.Register("curacion_total", FullHeal);
            SpellEffectRegistry.Register("santuario", Sanctuary);
            SpellEffectRegistry.Register("renacer", Rebirth);
            SpellEffectRegistry.Register("antidoto", Antidote);
            SpellEffectRegistry.Register("purificar", Purify);
            SpellEffectRegistry.Register("resistencia", Resistance);
            SpellEffectRegistry.Register("purificacion_area", AreaPurify);
            SpellEffectRegistry.Register("siembra_putrida", RottenSeed);
            SpellEffectRegistry.Register("bilis_corrosiva", CorrosiveBile);
            SpellEffectRegistry.Register("sangre_templada", WarmBlood);
            SpellEffectRegistry.Register("purga_absoluta", AbsolutePurge);
            SpellEffectRegistry.Register("escudo_menor", MinorShield);
            SpellEffectRegistry.Register("barrera_flechas", ArrowBarrier);
            SpellEffectRegistry.Register("perturbar_magia", SupportDisruption.Cast);
            SpellEffectRegistry.Register("destello", Flash);
            SpellEffectRegistry.Register("escudo_grupo", GroupShield);
            SpellEffectRegistry.Register("barrera_sagrada", SacredBarrier);
            SpellEffectRegistry.Register("barrera_reflectante", ReflectiveBarrier);
            SpellEffectRegistry.Register("sello", Seal);
            SpellEffectRegistry.Register("fortaleza_divina", DivineFortress);
            SpellEffectRegistry.Register("cupula_inviolable", InviolableDome);

            SupportSummons.Register();
        }

        /// <summary>
        /// A cast that went off but changed nothing counts as Fired, not Failed.
        /// </summary>
        private static SpellOutcome Outcome(bool useful) => useful ? SpellOutcome.Useful : SpellOutcome.Fired;
        /// <summary>
        /// Plays the healing-hand visual at the cast origin, then sends a Heal operation carrying
        /// the amount, with Shield as the status kind and zero duration.
        /// </summary>
        private static bool Heal(Player p, Character target, float amount)
        {
            CharacterMagicVisuals.HealHand(MagicFx.CastOrigin(p));
            return SupportTargetAuthority.Send(p, target, SupportOperation.Heal, SupportStatusKind.Shield, amount, 0f);
        }
        private static bool Status(Player p, Character target, SupportStatusKind kind, float value = 0f, float duration = 0f) =>
            SupportTargetAuthority.Send(p, target, SupportOperation.Status, kind, value, duration);

        /// <summary>
        /// Applies one status kind with zero duration to every ally around Center. An empty ally
        /// list gives Fired.
        /// </summary>
        private static SpellOutcome Group(Player p, MagicCastContext ctx, float radius, SupportStatusKind kind, float value = 0f)
        {
            var allies = SupportSpellTargets.Allies(p, Center(p, ctx), radius);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
                ok |= Status(p, allies[i], kind, value);
            return Outcome(ok);
        }

        /// <summary>
        /// Area spells are centred on the chosen support target when there is one, otherwise on the
        /// caster.
        /// </summary>
        private static Vector3 Center(Player p, MagicCastContext ctx) =>
            (ctx.HasSupportTarget ? ctx.SupportTarget : p).transform.position;
        /// <summary>
        /// Heals the target by an amount scaled to that target's max health. A self-cast may also
        /// heal a companion, the nearest ally within the profile's CompanionRadius, if the profile
        /// allows one at this rank.
        /// </summary>
        private static SpellOutcome MinorHeal(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var target = ctx.HasSupportTarget ? ctx.SupportTarget : p;
            var profile = SupportSpellRules.Heal(s.Id);
            bool useful = Heal(p, target, Scaled(s.Id, ctx, target));
            var companion = !ctx.HasSupportTarget && profile.HasCompanion(ctx.SchoolRank)
                ? SupportSpellTargets.Nearest(p, profile.CompanionRadius) : null;
            if (companion != null)
                useful |= Heal(p, companion, Scaled(s.Id, ctx, companion));
            return Outcome(useful);
        }
        /// <summary>
        /// Same as the first step of MinorHeal, with no companion.
        /// </summary>
        private static SpellOutcome MajorHeal(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
            Outcome(Heal(p, ctx.HasSupportTarget ? ctx.SupportTarget : p, Scaled(s.Id, ctx, ctx.HasSupportTarget ? ctx.SupportTarget : p)));
        /// <summary>
        /// A null target passes a max health of 0 to HealAmount.
        /// </summary>
        private static float Scaled(string id, MagicCastContext ctx, Character target) =>
            SupportSpellRules.HealAmount(id, ctx.Power, ctx.SchoolRank, target != null ? target.GetMaxHealth() : 0f);
        private static float Regen(MagicCastContext ctx) => SupportSpellRules.RegenerationPerTick(ctx.Power, ctx.SchoolRank);
        /// <summary>
        /// The radius comes from the heal profile, and each ally's amount is scaled to that ally's
        /// own max health.
        /// </summary>
        private static SpellOutcome AreaHeal(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var allies = SupportSpellTargets.Allies(p, Center(p, ctx), SupportSpellRules.Heal(s.Id).Radius);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
                ok |= Heal(p, allies[i], Scaled(s.Id, ctx, allies[i]));
            return Outcome(ok);
        }

        private static SpellOutcome RestorativeSleep(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // A refusal from TryApply is reported as Failed.
            return MagicRestorativeSleep.TryApply(p, SupportParityRules.RestFactor(ctx.SchoolRank)) ? SpellOutcome.Useful : SpellOutcome.Failed;
        }

        private static SpellOutcome Regeneration(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            bool ok = Status(p, ctx.HasSupportTarget ? ctx.SupportTarget : p, SupportStatusKind.Regeneration, Regen(ctx));
            // A self-cast also gives regeneration to the nearest ally within 10 units.
            var extra = !ctx.HasSupportTarget ? SupportSpellTargets.Nearest(p, 10f) : null;
            if (extra != null) ok |= Status(p, extra, SupportStatusKind.Regeneration, Regen(ctx));
            return SpellOutcome.Fired;
        }

        /// <summary>
        /// For every ally within 10 units, applies vigor, heals by the ally's full max health, then
        /// applies regeneration. Only the heal results decide the outcome.
        /// </summary>
        private static SpellOutcome FullHeal(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var allies = SupportSpellTargets.Allies(p, Center(p, ctx), 10f);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
            {
                var t = allies[i];
                Status(p, t, SupportStatusKind.Vigor, SupportParityRules.VigorPercent(ctx.SchoolRank));
                ok |= Heal(p, t, t.GetMaxHealth());
                Status(p, t, SupportStatusKind.Regeneration, Regen(ctx));
            }
            return Outcome(ok);
        }

        private static SpellOutcome Sanctuary(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // SupportSanctuary.Create does all the work here, so the cast reports Fired whatever
            // it does.
            SupportSanctuary.Create(p, s, ctx.Power, ctx.SchoolRank, Center(p, ctx));
            return SpellOutcome.Fired;
        }

        private static SpellOutcome Rebirth(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
            Group(p, ctx, 10f, SupportStatusKind.Rebirth);

        // Antídoto vs Purificar: Antídoto usa CleansePoison (veneno/corrosión); Purificar usa Cleanse.
        // Antídoto avanzado (≥Saint) también se aplica a uno extra cercano.
        private static SpellOutcome Antidote(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Antidote sends CleansePoison, with Shield and zeros passed as unused status
            // parameters.
            bool ok = SupportTargetAuthority.Send(p, ctx.HasSupportTarget ? ctx.SupportTarget : p, SupportOperation.CleansePoison, SupportStatusKind.Shield, 0f, 0f);
            // The extra target is taken only on a self-cast at Saint rank or above, and it is the
            // nearest ally within 10 units.
            if (!ctx.HasSupportTarget && ctx.AtLeast(MagicRank.Saint))
            {
                var extra = SupportSpellTargets.Nearest(p, 10f);
                if (extra != null)
                    ok |= SupportTargetAuthority.Send(p, extra, SupportOperation.CleansePoison, SupportStatusKind.Shield, 0f, 0f);
            }
            return Outcome(ok);
        }
        private static SpellOutcome Purify(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
            Outcome(SupportTargetAuthority.Send(p, ctx.HasSupportTarget ? ctx.SupportTarget : p, SupportOperation.Cleanse, SupportStatusKind.Shield, 0f, 0f));
        private static SpellOutcome Resistance(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
            Outcome(Status(p, ctx.HasSupportTarget ? ctx.SupportTarget : p, SupportStatusKind.Resistance));

        // Limpia CADA aliado del área — para Purificación de Área y Purga Absoluta.
        private static SpellOutcome CleanseArea(Player p, Vector3 center, float radius)
        {
            var allies = SupportSpellTargets.Allies(p, center, radius);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
                ok |= SupportTargetAuthority.Send(p, allies[i], SupportOperation.Cleanse, SupportStatusKind.Shield, 0f, 0f);
            return Outcome(ok);
        }

        /// <summary>
        /// Cleanses around Center with a fixed 8-unit radius.
        /// </summary>
        private static SpellOutcome AreaPurify(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
            CleanseArea(p, Center(p, ctx), 8f);

        /// <summary>
        /// Gives WarmBlood to every ally within 10 units through Group.
        /// </summary>
        private static SpellOutcome WarmBlood(Player p, MagicSpellDefinition s, MagicCastContext ctx) =>
            Group(p, ctx, 10f, SupportStatusKind.WarmBlood);

        // SIEMBRA/BILIS disparan un proyectil que envenena/corroe al impactar.
        private static SpellOutcome RottenSeed(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Speed, push, area and damage come from the projectile rules for this spell, rank and
            // charge. The projectile applies the Poison status on hit.
            var stats = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);
            Projectile projectile = MagicFx.Projectile(
                p,
                s,
                ctx,
                "bonemass_throw_projectile",
                MagicFx.AimDir(p),
                stats.Speed,
                MagicFx.Damage(ctx.Power, stats),
                stats.Push,
                null,
                "Poison",
                1f,
                stats.Area);
            // The Unity bool check skips a null or destroyed projectile. m_aoe is then set to the
            // rule's area on the spawned projectile.
            if (projectile) projectile.m_aoe = stats.Area;
            return projectile == null ? SpellOutcome.Failed : SpellOutcome.Fired;
        }

        private static SpellOutcome CorrosiveBile(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var stats = ProjectileSpellRules.Get(s, ctx.SchoolRank, ctx.Charge);
            // Same flow as RottenSeed, with a different prefab and the Corrosion status name.
            Projectile projectile = MagicFx.Projectile(
                p,
                s,
                ctx,
                "SeekerQueen_projectile_spit",
                MagicFx.AimDir(p),
                stats.Speed,
                MagicFx.Damage(ctx.Power, stats),
                stats.Push,
                null,
                SupportStatusEffects.Name(SupportStatusKind.Corrosion),
                1f,
                stats.Area);
            if (projectile) projectile.m_aoe = stats.Area;
            return projectile == null ? SpellOutcome.Failed : SpellOutcome.Fired;
        }

        private static SpellOutcome AbsolutePurge(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // The radius grows with the context's area multiplier, and allies and enemies share
            // that one radius.
            float radius = SupportSpellRules.PurgeArea(ctx.AreaMult);
            // CleanseArea's outcome is turned back into a bool, so ok is true only if some ally
            // was cleansed.
            bool ok = CleanseArea(p, p.transform.position, radius) == SpellOutcome.Useful;
            var enemies = MagicFx.EnemiesInRadius(p, p.transform.position, radius);
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                // Each hit is checked again with IsEnemy, and anything that fails the check is
                // skipped.
                if (!SupportSpellTargets.IsEnemy(p, e))
                    continue;
                SEMan se = e.GetSEMan();
                // The effects are looked up by the stable hash of their names. Whether a target is
                // poisoned or burning decides the spirit damage from PurgeSpirit.
                bool poison = se.HaveStatusEffect("Poison".GetStableHashCode());
                bool burning = se.HaveStatusEffect("Burning".GetStableHashCode());
                // Only the last damage component is set, and it comes from PurgeSpirit, with every
                // other part zero. A hit that lands also counts toward a Useful result.
                ok |= MagicFx.Hit(p, e, MagicFx.Damage(ctx.Power, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                    SupportSpellRules.PurgeSpirit(poison, burning)), 0f, 1f, s);
                MagicFx.Visual("fx_DvergerMage_Support_start", e.GetCenterPoint(), 1f);
            }
            return Outcome(ok);
        }

        private static SpellOutcome MinorShield(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var target = ctx.HasSupportTarget ? ctx.SupportTarget : p;
            // Shield strength uses base 100 and weight 0.8 for each target, and the duration comes
            // from the spell definition.
            float dur = SupportStatusEffects.SpellDuration(s, SupportStatusKind.Shield);
            bool ok = Status(p, target, SupportStatusKind.Shield, Barrier(100f, .8f, ctx, target), dur);
            // Like Antidote, the extra shield is given only on a self-cast at Saint rank or above,
            // to the nearest ally within 10 units.
            var extra = !ctx.HasSupportTarget && ctx.AtLeast(MagicRank.Saint) ? SupportSpellTargets.Nearest(p, 10f) : null;
            if (extra != null)
                ok |= Status(p, extra, SupportStatusKind.Shield, Barrier(100f, .8f, ctx, extra), dur);
            return Outcome(ok);
        }
        private static SpellOutcome ArrowBarrier(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            var target = ctx.HasSupportTarget ? ctx.SupportTarget : p;
            // Single-target barrier with base 200 and weight 0.8.
            float dur = SupportStatusEffects.SpellDuration(s, SupportStatusKind.ArrowBarrier);
            return Outcome(Status(p, target, SupportStatusKind.ArrowBarrier, Barrier(200f, .8f, ctx, target), dur));
        }

        private static SpellOutcome GroupShield(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Allies within 8 units each get a shield with base 150 and weight 0.6, scaled to
            // their own max health.
            var allies = SupportSpellTargets.Allies(p, Center(p, ctx), 8f);
            float dur = SupportStatusEffects.SpellDuration(s, SupportStatusKind.Shield);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
                ok |= Status(p, allies[i], SupportStatusKind.Shield, Barrier(150f, .6f, ctx, allies[i]), dur);
            return Outcome(ok);
        }

        /// <summary>
        /// The base, the caster's power, the weight and the rank go to ScaledBarrier along with the
        /// target's max health. A null target passes 0 for that health.
        /// </summary>
        private static float Barrier(float baseLife, float weight, MagicCastContext ctx, Character target) =>
            SupportParityRules.ScaledBarrier(baseLife, ctx.Power, weight, ctx.SchoolRank, target != null ? target.GetMaxHealth() : 0f);

        private static SpellOutcome SacredBarrier(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Allies within 6 units each get the sacred barrier with base 400 and weight 1.
            var allies = SupportSpellTargets.Allies(p, Center(p, ctx), 6f);
            float dur = SupportStatusEffects.SpellDuration(s, SupportStatusKind.SacredBarrier);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
                ok |= Status(p, allies[i], SupportStatusKind.SacredBarrier, Barrier(400f, 1f, ctx, allies[i]), dur);
            return Outcome(ok);
        }
        private static SpellOutcome ReflectiveBarrier(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Single-target barrier with base 600 and weight 1.2.
            var target = ctx.HasSupportTarget ? ctx.SupportTarget : p;
            float dur = SupportStatusEffects.SpellDuration(s, SupportStatusKind.ReflectiveBarrier);
            return Outcome(Status(p, target, SupportStatusKind.ReflectiveBarrier, Barrier(600f, 1.2f, ctx, target), dur));
        }

        private static SpellOutcome DivineFortress(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Fortaleza Divina: todo aliado del área alrededor del conjuro toma la fortaleza.
            Vector3 c = Center(p, ctx);
            float dur = SupportStatusEffects.SpellDuration(s, SupportStatusKind.Fortress);
            // Fortress uses base 1500 and weight 2 on every ally within 10 units of Center.
            var allies = SupportSpellTargets.Allies(p, c, 10f);
            bool ok = false;
            for (int i = 0; i < allies.Count; i++)
                ok |= Status(p, allies[i], SupportStatusKind.Fortress, Barrier(1500f, 2f, ctx, allies[i]), dur);
            return Outcome(ok);
        }

        private static SpellOutcome InviolableDome(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Cúpula Inviolable en la posición del lanzador; la gestiona BarrierDome.
            float radius = s != null && s.Radius > 0f ? s.Radius : 10f;
            // If the definition is missing or gives a value of zero or less, the dome defaults to
            // a 10-unit radius and 120 seconds. BarrierDome handles everything after the cast, so
            // the result is Useful.
            float dur = s != null && s.Duration > 0f ? s.Duration : 120f;
            BarrierDome.Cast(p.transform.position, radius, dur);
            return SpellOutcome.Useful;
        }

        private static SpellOutcome Flash(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // The radius and slow duration both scale with rank. The visuals and FlashWave start
            // at the staff tip, not at the caster's centre.
            float radius = SupportParityRules.FlashRadius(ctx.SchoolRank);
            Vector3 origin = SupportParityVisuals.StaffTip(p);
            float seconds = SupportParityRules.FlashSlowSeconds(ctx.SchoolRank);
            MagicFx.Visual("sfx_staff_lightning_fire", origin, 1f);
            SupportParityVisuals.Flash(origin, radius);
            FlashWave.Start(p, origin, radius, seconds);
            return SpellOutcome.Fired;
        }

        private static SpellOutcome Seal(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            // Sella al primer enemigo en línea; sin blanco, el sello falla.
            var inLine = MagicFx.EnemiesInLine(p, 25f, 2f);
            Character t = null;
            for (int i = 0; i < inLine.Count; i++)
                if (SupportSpellTargets.IsEnemy(p, inLine[i]))
                {
                    t = inLine[i];
                    break;
                }
            if (t == null)
                return SpellOutcome.Failed;
            // The seal's duration and its second parameter come from charge and rank. A false
            // result from SupportSealChains is reported as Failed.
            return SupportSealChains.Cast(p, t,
                SupportParityRules.SealSeconds(ctx.Charge, ctx.SchoolRank),
                SupportParityRules.SealTrust(ctx.Charge, ctx.SchoolRank)) ? SpellOutcome.Fired : SpellOutcome.Failed;
        }
    }
}
