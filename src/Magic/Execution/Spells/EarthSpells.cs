/*
 * Registers four Earth spell handlers by id, and each handler turns the caster, the spell
 * definition and the cast context into a SpellOutcome. The three attack spells get speed, damage,
 * push, stagger, count, spread and area from ProjectileSpellRules for the caster's school rank and
 * charge, then launch through MagicFx.Projectile. The stone skin spell either sends a shield to a
 * support target through SupportTargetAuthority or puts the StoneSkinStatusEffect on the caster,
 * scaled by Earth talents.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    internal static class EarthSpells
    {
        internal static void Register()
        {
            // Each id is bound to one handler; the registry calls the handler with the player,
            // spell and cast context when that spell is cast.
            SpellEffectRegistry.Register("bala_piedra", StoneBulletEffect);
            SpellEffectRegistry.Register("lanzas_tierra", RootSpears);
            SpellEffectRegistry.Register("piel_piedra", StoneSkinEffect);
            SpellEffectRegistry.Register("canon_piedra", StoneCannon);
        }

        private static SpellOutcome StoneBulletEffect(Player player, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            // Stats depend on both school rank and charge, so the same spell can hit harder or fly
            // differently as the caster ranks up or charges longer.
            ProjectileSpellStats stats = ProjectileSpellRules.Get(spell, context.SchoolRank, context.Charge);
            Vector3 origin = MagicFx.ChargeOrigin(player);
            // Aims from the charge origin toward a point up to 60 units ahead, so the shot leaves
            // from the charge position rather than the standard cast origin.
            Vector3 direction = (MagicFx.AimPoint(player, 60f) - origin).normalized;
            Projectile shot = MagicFx.Projectile(player, spell, context, "MT_BalaPiedra",
                direction, stats.Speed, MagicFx.Damage(context.Power, stats), stats.Push,
                origin, null,
                0.55f, 0f, stats.Stagger, ProjectileLook.Default);
            // A null projectile means the spawn did not happen, so the cast is reported as failed
            // and the flags below are never set.
            if (shot == null) return SpellOutcome.Failed;
            // When the presentation rule picks a straight bullet for this spell, charge and rank,
            // gravity is zeroed so the stone flies in a line instead of dropping.
            if (CastChargePresentationRules.StraightStoneBullet(
                spell, context.Charge, context.SchoolRank)) shot.m_gravity = 0f;
            shot.m_blockable = true;
            return SpellOutcome.Fired;
        }

        private static SpellOutcome StoneCannon(Player player, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            ProjectileSpellStats stats = ProjectileSpellRules.Get(spell, context.SchoolRank, context.Charge);
            Vector3 origin = MagicFx.CastOrigin(player);
            // Unlike the bullet, this aims from the cast origin toward a point up to 80 units
            // ahead.
            Vector3 direction = MagicFx.AimPoint(player, 80f) - origin;
            // If the aim point is almost on top of the origin (squared length 0.001 or less),
            // normalizing would give an unusable direction, so the player's facing is used
            // instead.
            direction = direction.sqrMagnitude > .001f ? direction.normalized : player.transform.forward;
            return MagicFx.Projectile(player, spell, context, "MT_CanonPiedra", direction,
                stats.Speed, MagicFx.Damage(context.Power, stats), stats.Push, origin,
                null, 1f, stats.Area,
                stats.Stagger, ProjectileLook.Default) == null ? SpellOutcome.Failed : SpellOutcome.Fired;
        }

        private static SpellOutcome RootSpears(Player player, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            ProjectileSpellStats stats = ProjectileSpellRules.Get(spell, context.SchoolRank, context.Charge);
            Vector3 direction = MagicFx.AimDir(player);
            var damage = MagicFx.Damage(context.Power, stats);
            bool fired = false;
            // Spears fan out evenly around the aim direction; with Count 3 and Spread 10, indexes
            // 0, 1 and 2 turn by -10, 0 and +10 degrees about the up axis.
            for (int index = 0; index < stats.Count; index++)
            {
                // The |= makes the cast count as fired if at least one spear spawned, even when
                // others fail.
                fired |= MagicFx.Projectile(player, spell, context, "gdking_root_projectile",
                    Quaternion.AngleAxis((index - (stats.Count - 1) / 2f) * stats.Spread, Vector3.up) * direction,
                    stats.Speed, damage, stats.Push, null, null, 1f, 0f, stats.Stagger,
                    ProjectileLook.Default) != null;
            }
            // The cast sound plays whether or not any spear spawned.
            MagicFx.Visual("sfx_staff_elder_cast", MagicFx.CastOrigin(player));
            return fired ? SpellOutcome.Fired : SpellOutcome.Failed;
        }

        private static SpellOutcome StoneSkinEffect(Player player, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            if (player == null) return SpellOutcome.Failed;
            float seconds = BarrierSpellRules.StoneSkinSeconds(context.SchoolRank);
            float defence = BarrierSpellRules.StoneSkinCapacity(context.SchoolRank, context.Power);
            // For a support target the rank-based values go out unscaled, because Send applies the
            // caster's Earth talent Power, Focus and Duration for player casters; scaling here too
            // would apply them twice.
            if (context.HasSupportTarget)
            {
                SupportParity.SupportTargetAuthority.Send(player, context.SupportTarget,
                    SupportParity.SupportOperation.StoneSkin,
                    SupportParity.SupportStatusKind.Shield, defence, seconds);
                MagicParticles.Earth(context.SupportTarget.GetCenterPoint(), 1.2f, 1f);
                MagicFx.Visual("vfx_RockHit", context.SupportTarget.GetCenterPoint(), 1.2f);
                return SpellOutcome.Fired;
            }
            var modifiers = MagicTalentProvider.Instance.For(player, MagicSchool.Earth);
            // Focus adds 0.10 to the Power multiplier; with Power 1.2 and Focus on, defence is
            // multiplied by 1.3.
            defence *= modifiers.Power + (modifiers.Focus ? .10f : 0f);
            seconds *= modifiers.Duration;
            SEMan manager = player.GetSEMan();
            if (manager != null)
            {
                // Any existing stone skin is removed first so the new effect starts with this
                // cast's level and duration instead of keeping the old ones.
                if (manager.GetStatusEffect(StoneSkinStatusEffect.Hash) != null)
                    manager.RemoveStatusEffect(StoneSkinStatusEffect.Hash, false);
                StatusEffect status = manager.AddStatusEffect(StoneSkinStatusEffect.Hash, true);
                if (status != null)
                {
                    // The duration is set both as the generic time to live and through
                    // ConfigureDuration when the effect is the stone skin type.
                    status.m_ttl = seconds;
                    status.SetLevel(0, defence);
                    if (status is StoneSkinStatusEffect stone)
                        stone.ConfigureDuration(seconds);
                }
            }
            MagicParticles.Earth(player.GetCenterPoint(), 1.2f, 1f);
            MagicFx.Visual("vfx_RockHit", player.GetCenterPoint(), 1.2f);
            // The self-cast path returns Useful, while the support-target path above returns
            // Fired.
            return SpellOutcome.Useful;
        }
    }
}
