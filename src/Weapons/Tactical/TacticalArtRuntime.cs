/*
 * Runs the tactical arts for one player session. It checks whether an art may start, charges
 * stamina, starts the cooldown and adds the art's self status effect. That effect then changes the
 * player's next qualifying basic hit, block, dodge, speed or stamina regeneration.
 * TacticalArtRules holds the plain numeric checks, which the catalog also uses. Execute removes
 * the other arts' self-effects after adding its own, and calling it again while that art is active
 * cancels them all. Most preparations act once: they mark themselves used and expire on their
 * first accepted hit, stamping debuff names that match the target effects the catalog registers.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel; using PRIRONOR.Weapons.Progression; using PRIRONOR.Weapons.Talents; using PRIRONOR.Weapons.MasteryArts; using PRIRONOR.Weapons.Presentation;

namespace PRIRONOR.Weapons.Tactical
{
    internal static class TacticalArtRules
    {
        internal static bool Stationary(double speedSquared)
        {
            // A squared speed of at most 0.25 means a speed of at most 0.5. NaN, infinity and
            // negative input all count as moving.
            return Finite(speedSquared) && speedSquared >= 0d && speedSquared <= 0.25d;
        }

        /// <summary>
        /// Clamps the stored value to 0–30, with a non-finite value becoming 0. It then adds a
        /// fifth of any positive finite incoming damage, capped at 30. For example, stored 25 with
        /// 40 incoming gives min(30, 25 + 8) = 30.
        /// </summary>
        internal static float StoreDebt(float stored, float incomingPhysical)
        {
            float start = Finite(stored) ? Math.Max(0f, Math.Min(30f, stored)) : 0f;
            if (!Finite(incomingPhysical) || incomingPhysical <= 0f) return start;
            return Math.Min(30f, start + incomingPhysical * 0.2f);
        }

        /// <summary>
        /// Needs finite, positive duration and cost and a cooldown longer than the duration.
        /// Duration 6, cooldown 22 and cost 18 pass.
        /// </summary>
        internal static bool ValidWindow(float duration, float cooldown, float cost)
        {
            return Finite(duration) && Finite(cooldown) && Finite(cost) &&
                duration > 0f && cooldown > duration && cost > 0f;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    internal sealed class TacticalArtRuntime : IDisposable
    {
        private readonly SwordPlayerSession _session;
        /// <summary>
        /// Maps each art id to the Time.timeAsDouble at which it is usable again. An id with no
        /// entry counts as ready.
        /// </summary>
        private readonly Dictionary<string, double> _available = new Dictionary<string, double>();

        internal TacticalArtRuntime(SwordPlayerSession session) { _session = session; }

        /// <summary>
        /// Swords use the session's progress rank. Crossbows floor the skill factor times 100, so
        /// 0.205 gives 20. Other skills use the mastery rank of the mapped kind. An unmapped skill
        /// ranks 0, which locks every art because ranks are at least 1.
        /// </summary>
        internal int Rank(TacticalArt art)
        {
            if (art.Skill == Skills.SkillType.Swords) return _session.Progress.Rank;
            if (art.Skill == Skills.SkillType.Crossbows)
                return Mathf.FloorToInt(_session.Player.GetSkillFactor(art.Skill) * 100f);
            WeaponMasteryKind kind;
            return WeaponMasterySkillMap.TryGetKind(art.Skill, out kind) ?
                _session.WeaponMastery.Rank(kind) : 0;
        }

        internal float Remaining(TacticalArt art)
        {
            double ready;
            // Seconds left, clamped at 0. Ready at 105.0 with the time at 100.5 gives 4.5.
            return _available.TryGetValue(art.Id, out ready) ?
                Mathf.Max(0f, (float)(ready - Time.timeAsDouble)) : 0f;
        }
        internal bool Active(TacticalArt art)
        {
            return _session.Player?.GetSEMan()?.HaveStatusEffect(art.Hash) == true;
        }

        /// <summary>
        /// Returns null when the art may start, otherwise a reason key. The first failing check
        /// wins, in this order: general availability with the matching weapon skill, fist equipment
        /// for unarmed, rank, cooldown, then stamina at the cost WeaponTalents adjusts.
        /// </summary>
        internal string Reason(TacticalArt art)
        {
            Player player = _session.Player;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() ||
                player.IsDead() || player.IsTeleporting() || player.IsStaggering() ||
                player.IsSwimming() || player.InAttack() || player.GetCurrentWeapon()?.m_shared?.m_skillType != art.Skill)
                return "tactical_unavailable";
            if (art.Skill == Skills.SkillType.Unarmed && !Fists.FistRuntime.Equipped(player))
                return "tactical_unavailable";
            if (Rank(art) < art.Rank) return "tactical_locked";
            if (Remaining(art) > 0f) return "tech_cooldown";
            if (!player.HaveStamina(WeaponTalents.Cost(player, art.Cost))) return "tactical_stamina";
            return null;
        }

        internal bool Execute(TacticalArt art, out string reason)
        {
            // Works as a toggle. If this art is already on, every catalog self-effect is removed
            // and success is reported without charging stamina or touching the cooldown.
            if (Active(art)) { Cancel(); reason = null; return true; }
            reason = Reason(art);
            if (reason != null) return false;
            Player player = _session.Player;
            // The effect is added before anything is charged, so a failed add costs neither
            // stamina nor cooldown.
            if (player.GetSEMan()?.AddStatusEffect(art.Hash, true) == null)
            { reason = "tactical_unavailable"; return false; }
            // Removing the other arts afterwards keeps at most one catalog preparation on the
            // player.
            for (int i = 0; i < TacticalArtCatalog.All.Length; i++)
                if (TacticalArtCatalog.All[i] != art) player.GetSEMan().RemoveStatusEffect(TacticalArtCatalog.All[i].Hash, false);

            player.UseStamina(WeaponTalents.Cost(player, art.Cost));
            // The cooldown starts at activation, not when the effect ends, and uses the catalog
            // value as WeaponTalents adjusts it for this skill.
            _available[art.Id] = Time.timeAsDouble + WeaponTalents.Cooldown(player, art.Skill, art.Cooldown);
            if (art.Effect != typeof(FeatherFeintEffect))
                WeaponTalents.StatusDuration(player, art.Hash, art.Duration);
            TacticalArtFeedback.Broadcast(player);
            return true;
        }

        internal void Cancel()
        {
            Player player = _session.Player;
            // Only the owning client removes the effects.
            if (player == null || !player.IsOwner()) return;
            for (int i = 0; i < TacticalArtCatalog.All.Length; i++)
                player.GetSEMan()?.RemoveStatusEffect(TacticalArtCatalog.All[i].Hash, false);
        }

        /// <summary>
        /// Forwards a block to each catalog self-effect the player currently has. Among the catalog
        /// effect types, only TripPreparation overrides OnBlock.
        /// </summary>
        internal void OnBlock(Character attacker)
        {
            Player player = _session.Player;
            if (player == null || attacker == null) return;
            for (int i = 0; i < TacticalArtCatalog.All.Length; i++)
            {
                TacticalSelfEffect effect = player.GetSEMan()?.GetStatusEffect(TacticalArtCatalog.All[i].Hash) as TacticalSelfEffect;
                if (effect != null) effect.OnBlock(attacker);
            }
        }

        public void Dispose()
        {
            // Disposing the runtime strips any tactical self-effect the owning player still has.
            Cancel();
        }
    }

    /// <summary>
    /// Base for the player-side art effects. Compatible needs the owning, living, non-teleporting
    /// player to wield a weapon of the effect's Skill. Accept also needs an unused effect, the same
    /// skill, and a hit classified as basic and not derived.
    /// </summary>
    internal abstract class TacticalSelfEffect : StatusEffect
    {
        [SerializeField] internal Skills.SkillType Skill;
        /// <summary>
        /// Set by Consume, so a preparation shapes only one hit even before the status effect is
        /// removed.
        /// </summary>
        protected bool Used;

        protected Player Actor { get { return m_character as Player; } }
        protected bool Compatible
        {
            get
            {
                return Actor != null && Actor.IsOwner() && !Actor.IsDead() && !Actor.IsTeleporting() &&
                    Actor.GetCurrentWeapon()?.m_shared?.m_skillType == Skill;
            }
        }

        protected bool Accept(Skills.SkillType skill, HitData hit)
        {
            return !Used && Compatible && skill == Skill && hit != null &&
                !Foundation.Public.Combat.BasicAttackClassification.IsDerived(hit) &&
                Foundation.Public.Combat.BasicAttackClassification.IsBasic(Actor);
        }

        /// <summary>
        /// Pushes elapsed time up to the lifetime so the effect runs out as well as refusing
        /// further hits.
        /// </summary>
        protected void Consume() { Used = true; m_time = m_ttl; }
        internal virtual void OnBlock(Character attacker) { }

        protected bool Debuff(Skills.SkillType skill, HitData hit, string id)
        {
            // Refuses to overwrite a status effect already on the hit. The preparation then stays
            // unused and can try the next hit.
            if (!Accept(skill, hit) || hit.m_statusEffectHash != 0) return false;
            hit.m_statusEffectHash = id.GetStableHashCode(); Consume(); return true;
        }
    }

    internal sealed class InterdictPreparation : TacticalSelfEffect
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { Debuff(skill, hitData, "PRIRONOR.Weapons.Interdicted"); }
    }

    internal sealed class BreachPreparation : TacticalSelfEffect
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // On an accepted hit the code overwrites the status hash with Breached and scales
            // damage by 1.35. It also raises stagger to at least 2.5 and adds 18 push force.
            if (!Accept(skill, hitData)) return;
            hitData.m_statusEffectHash = "PRIRONOR.Weapons.Breached".GetStableHashCode();
            hitData.m_damage.Modify(1.35f);
            hitData.m_staggerMultiplier = Mathf.Max(hitData.m_staggerMultiplier, 2.5f);
            hitData.m_pushForce += 18f;
            Consume();
            Vector3 direction = Actor.GetLookDir(); direction.y = 0f;
            // Flattened look direction, falling back to the body's forward when the look is nearly
            // vertical.
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Actor.transform.forward;
            // Uses the hit point unless it sits within 0.1 of the world origin; otherwise it uses
            // a point 1.6 units ahead of the actor's center.
            AxeBreachVfxRpc.Send(
                hitData.m_point.sqrMagnitude > 0.01f ? hitData.m_point : Actor.GetCenterPoint() + direction * 1.6f,
                direction);
        }
        public override void Setup(Character character)
        {
            // Uses 6 seconds of blood visual when the lifetime is not positive.
            base.Setup(character); WeaponBloodVisual.Play(character as Humanoid, m_ttl > 0f ? m_ttl : 6f);
            if (character != null)
                AxeArtAudio.PlayBreach(character.GetCenterPoint(), true);
        }
    }

    internal sealed class HuntingPinPreparation : TacticalSelfEffect
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { Debuff(skill, hitData, "PRIRONOR.Weapons.HuntingPin"); }
    }

    internal sealed class TripPreparation : TacticalSelfEffect
    {
        internal override void OnBlock(Character attacker)
        {
            // Triggers once per preparation, only against a living enemy within 4 units (16
            // squared) while the polearm is still compatible.
            if (Used || !Compatible || attacker == null || attacker.IsDead() || !BaseAI.IsEnemy(Actor, attacker) ||
                (attacker.transform.position - Actor.transform.position).sqrMagnitude > 16f) return;
            // The counter deals a quarter of the current weapon's damage, so 80 slash becomes 20.
            HitData.DamageTypes damage = Actor.GetCurrentWeapon().GetDamage(); damage.Modify(.25f);
            Vector3 from = attacker.transform.position - Actor.transform.position;
            HitData hit = new HitData {
                m_damage = damage, m_dir = from.sqrMagnitude > .001f ? from.normalized : Actor.transform.forward,
                m_point = attacker.GetCenterPoint(), m_skill = Skills.SkillType.Polearms,
                m_pushForce = 20f, m_staggerMultiplier = 2f,
                m_statusEffectHash = "PRIRONOR.Weapons.Tripped".GetStableHashCode()
            };
            hit.SetAttacker(Actor); Consume(); attacker.Damage(hit);
        }
    }

    internal sealed class FeatherFeintEffect : TacticalSelfEffect
    {
        private bool _dodging;
        /// <summary>
        /// Cuts dodge stamina to a quarter while compatible, so 20 becomes 5. The effect is never
        /// consumed, so it lasts its whole duration.
        /// </summary>
        public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { if (Compatible) staminaUse *= .25f; }
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Comparing with the previous frame's state plays the smoke once at the start of each
            // dodge rather than on every frame of it.
            bool dodging = Compatible && Actor.InDodge();
            if (dodging && !_dodging)
                MasteryArtVfxRpc.Send("knife_shadowstep", MasteryLook.Smoke, Actor.transform.position,
                    Actor.transform.position + Actor.transform.forward, .8f);
            _dodging = dodging;
        }
    }

    /// <summary>The next basic hit knocks the target back and staggers harder.</summary>
    internal sealed class CoverShotPreparation : TacticalSelfEffect
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (!Accept(skill, hitData)) return;
            // Raises push and stagger to floors of 35 and 2.5 instead of adding to them, so
            // stronger hits keep their own values.
            hitData.m_pushForce = Mathf.Max(hitData.m_pushForce, 35f);
            hitData.m_staggerMultiplier = Mathf.Max(hitData.m_staggerMultiplier, 2.5f);
            Consume();
        }
    }

    internal sealed class AnchoredShotPreparation : TacticalSelfEffect
    {
        internal const float MoveSpeed = .65f; internal const float Damage = 1.3f;
        internal const float MinimumStagger = 3f;
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        { if (Compatible && !Used) speed *= MoveSpeed; }
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // A shot counts only when the player moves at 0.5 or slower. A moving shot leaves the
            // preparation unused for a later one.
            if (!Accept(skill, hitData) || !TacticalArtRules.Stationary(Actor.GetVelocity().sqrMagnitude)) return;
            hitData.m_damage.Modify(Damage);
            hitData.m_staggerMultiplier = Mathf.Max(hitData.m_staggerMultiplier, MinimumStagger);
            Consume();
        }
    }

    internal sealed class FistRhythmEffect : TacticalSelfEffect
    {
        internal const float RegenMultiplier = 1.5f;
        /// <summary>
        /// Multiplies stamina regeneration by 1.5 while compatible, so 10 becomes 15.
        /// </summary>
        public override void ModifyStaminaRegen(ref float staminaRegen) { if (Compatible) staminaRegen *= RegenMultiplier; }
    }

    internal sealed class InterdictedEffect : StatusEffect
    {
        internal const string Name = "PRIRONOR.Weapons.Interdicted";
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // Runs on the debuffed target, whose own attacks drop to 80% damage on the client
            // owning that character.
            if (m_character != null && m_character.IsOwner() && hitData != null) hitData.m_damage.Modify(.8f);
        }
    }

    internal sealed class BreachedEffect : StatusEffect
    {
        internal const string Name = "PRIRONOR.Weapons.Breached";
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (m_character == null || !m_character.IsOwner() || hit == null) return;
            // Hits taken gain 15% in blunt, slash and pierce only; other damage types are left as
            // they are.
            hit.m_damage.m_blunt *= 1.15f; hit.m_damage.m_slash *= 1.15f; hit.m_damage.m_pierce *= 1.15f;
        }
    }
}
