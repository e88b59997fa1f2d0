/*
 * Runs one mini-boss's special area attack on the peer with authority as a small state machine.
 * Idle checks run every quarter second, then a windup stops the creature and turns it toward the
 * target, then an impact damages each visible enemy inside the profile's area, then a recovery
 * pause follows. Tick must be called every movement step and returns true while it owns that step.
 * The cooldown and a start marker are kept on the creature's ZDO in ZNet server ticks, so any
 * owner sees the same cooldown; origin and facing are written there when a cast begins.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.Tactics;
using UnityEngine;

namespace PRIRONOR.Monsters.MiniBosses
{
    /// <summary>Server-side specialty attacks for existing mini-bosses. No clone, model, spawner or extra mob is
    /// created: all effect is inside the target's own GameObject using Valheim's normal HitData path.</summary>
    internal sealed class MiniBossPowerMotor
    {
        internal const string StartedKey = "PRIRONOR.Monsters.PowerStarted"; // server ticks
        internal const string OriginKey = "PRIRONOR.Monsters.PowerOrigin";
        internal const string ForwardKey = "PRIRONOR.Monsters.PowerForward";
        /// <summary>
        /// Holds the server tick before which no new cast may start.
        /// </summary>
        private const string ReadyKey = "PRIRONOR.Monsters.PowerReady";

        private readonly MonsterTacticsBinding _body;
        private readonly ZNetView _view;
        private readonly MiniBossPowerProfile _profile;
        private Character _target;
        private Vector3 _origin;
        private Vector3 _forward;
        /// <summary>
        /// _impactAt, _recoverUntil and _nextCheck are local Time.time values, unlike the ZDO keys,
        /// which hold server ticks.
        /// </summary>
        private float _impactAt;
        private float _recoverUntil;
        private float _nextCheck;
        private bool _casting;
        private bool _animTriggered;
        /// <summary>
        /// Reused for every victim; each use resets the damage and sets every other field it relies
        /// on.
        /// </summary>
        private readonly HitData _hit = new HitData();

        /// <summary>
        /// True during the windup and during the recovery pause.
        /// </summary>
        internal bool Busy => _casting || Time.time < _recoverUntil;

        internal MiniBossPowerMotor(MonsterTacticsBinding body, ZNetView view, MiniBossPowerProfile profile)
        {
            _body = body;
            _view = view;
            _profile = profile;
        }

        /// <summary>Returns true while the scheduled windup owns this creature's movement step.</summary>
        internal bool Tick(Character target)
        {
            // Without authority Tick returns false and leaves movement to the normal AI.
            if (_profile == null || !_body.HasAuthority)
            {
                return false;
            }

            Character self = _body.Character;
            bool enabled = MonstersConfig.SpeciesAbilities && MonstersConfig.MiniBossPowers && CanUseWeapon();
            bool unavailable = self.IsDead() || self.IsTamed() || self.InDodge() || self.IsStaggering() ||
                self.IsSwimming() || !self.IsOnGround() || !self.CanMove();
            // A change of target mid-windup aborts the cast instead of retargeting it.
            if (!enabled || unavailable || target == null || (_casting && target != _target))
            {
                Cancel();
                return false;
            }

            float now = Time.time;
            if (_casting)
            {
                // After this moment the origin and facing are frozen and the attack animation is
                // triggered once.
                float moveUntil = _impactAt - 0.35f;
                if (now < moveUntil)
                {
                    Vector3 predicted = target.transform.position + target.GetVelocity() * 0.3f - self.transform.position;
                    // A target predicted 0.3 s ahead beyond 1.45 times the radius aborts the cast
                    // and sets a 2.5 s cooldown; Cleave's 4 radius allows up to 5.8.
                    if (predicted.magnitude > _profile.Radius * 1.45f)
                    {
                        Cancel();
                        ZDO zdoCancelledMotor = _view.GetZDO();
                        long tickCancelledMotor = Clock;
                        if (zdoCancelledMotor != null && tickCancelledMotor > 0L)
                        {
                            zdoCancelledMotor.Set(ReadyKey, tickCancelledMotor + (long)(2.5f * TimeSpan.TicksPerSecond));
                        }
                        return false;
                    }

                    predicted.y = 0f;
                    if (predicted.sqrMagnitude > 0.01f)
                    {
                        // Modest turn rate: the target can still flank the boss instead of owning the attack.
                        _forward = Vector3.RotateTowards(_forward, predicted.normalized, 4.2f * Time.deltaTime, 0f).normalized;
                    }

                    // The origin follows the creature while tracking, so the strike is centred
                    // where it stood when tracking ended.
                    _origin = self.transform.position;
                }
                else if (!_animTriggered)
                {
                    _animTriggered = true;
                    MonsterFields.TriggerAttackAnimation(self, _body.Humanoid);
                }

                _body.Ai.StopMoving();
                MonsterFields.LookAt(_body.Ai, _origin + _forward * 10f);
                // While the windup lasts, Tick keeps owning the movement step.
                if (now < _impactAt)
                {
                    return true;
                }

                // Casting state is cleared before Strike, so the recovery window starts at impact.
                _casting = false;
                _animTriggered = false;
                _recoverUntil = now + _profile.Recovery;
                Strike();
                return true;
            }

            // During recovery the creature stands still and Tick keeps the step.
            if (now < _recoverUntil)
            {
                _body.Ai.StopMoving();
                return true;
            }

            // Idle checks wait for any normal attack to finish and run at most every 0.25 s.
            if (self.InAttack() || now < _nextCheck)
            {
                return false;
            }

            _nextCheck = now + 0.25f;
            ZDO zdo = _view.GetZDO();
            if (zdo.GetLong(StartedKey, 0L) != 0L)
            {
                zdo.Set(StartedKey, 0L); // Missing events must never lock the shared motor forever.
            }

            long tick = Clock;
            // A zero clock means there is no ZNet instance, so no cast starts; otherwise the
            // stored ready tick enforces the cooldown.
            if (tick <= 0L || tick < zdo.GetLong(ReadyKey, 0L))
            {
                return false;
            }

            // This prediction looks 0.25 s ahead; a target closer than 1 or beyond the radius does
            // not start an attack.
            Vector3 predictedTarget = target.transform.position + target.GetVelocity() * 0.25f - self.transform.position;
            float distance = predictedTarget.magnitude;
            if (distance < 1f || distance > _profile.Radius || !_body.IsMiniBoss)
            {
                return false;
            }

            // Busy is passed as false because the windup and recovery cases have already returned
            // above.
            if (!MiniBossPowerRules.CanStart(enabled, _body.IsMiniBoss, false, _body.Ai.CanSeeTarget(target), distance, _profile.Radius))
            {
                return false;
            }

            _origin = self.transform.position;
            predictedTarget.y = 0f;
            // Facing is flattened to the horizontal; a target almost straight above or below falls
            // back to the creature's own forward.
            _forward = predictedTarget.sqrMagnitude > 0.01f ? predictedTarget.normalized : self.transform.forward;
            _target = target;
            _casting = true;
            _animTriggered = false;
            _impactAt = now + _profile.Windup;
            zdo.Set(OriginKey, _origin);
            zdo.Set(ForwardKey, _forward);
            // Example: Cleave's 15 s cooldown stores tick + 150,000,000, since TimeSpan has
            // 10,000,000 ticks per second.
            zdo.Set(ReadyKey, tick + (long)(_profile.Cooldown * TimeSpan.TicksPerSecond));
            zdo.Set(StartedKey, tick);
            _body.Ai.StopMoving();
            MonsterFields.TriggerAttackAnimation(self, _body.Humanoid); // enters normal attack animation without a second damage system.
            _body.Ai.m_alertedEffects.Create(_origin, self.transform.rotation, null);
            return true;
        }

        /// <summary>Server-authoritative time for cross-client cooldown (LocalTime/Time.time are per machine).</summary>
        internal static long Clock => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

        /// <summary>Cleave is a melee weapon-art. Apply it to Valheim's melee weapons and never to
        /// bows or magic; otherwise a distance archer would receive a visually unrelated slash.</summary>
        private bool CanUseWeapon()
        {
            if (_profile.Kind != MiniBossPower.Cleave)
            {
                return true;
            }

            ItemDrop.ItemData weapon = _body.Humanoid != null ? _body.Humanoid.GetCurrentWeapon() : null;
            if (weapon == null)
            {
                return false;
            }

            // Only these melee skill types qualify for Cleave; other power kinds need no weapon.
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Swords:
                    return true;
                default:
                    return false;
            }
        }

        internal void Cancel()
        {
            _casting = false;
            _animTriggered = false;
            _target = null;
            _recoverUntil = 0f;
            // Only the owner writes the ZDO, and only when a start marker is actually set.
            if (_view != null && _view.IsValid() && _view.IsOwner() && _view.GetZDO().GetLong(StartedKey, 0L) != 0L)
            {
                _view.GetZDO().Set(StartedKey, 0L);
            }
        }

        private void Strike()
        {
            ItemDrop.ItemData weapon = _body.Humanoid != null ? _body.Humanoid.GetCurrentWeapon() : null;
            // Effects are centred half the radius ahead, at most 2; for Cleave's radius of 4 that
            // is 2.
            Vector3 center = _origin + _forward * Mathf.Min(2f, _profile.Radius * 0.5f);
            if (weapon != null && weapon.m_shared != null)
            {
                weapon.m_shared.m_triggerEffect?.Create(center, _body.Character.transform.rotation);
                weapon.m_shared.m_hitTerrainEffect?.Create(center, _body.Character.transform.rotation);
            }

            MiniBoss boss = MiniBoss.Of(_body.Character);
            // Without a MiniBoss component the damage is scaled as rank 1.
            int rank = boss != null ? boss.Rank : 1;
            // Example: Cleave's 18 at rank 2 and level 4 with default multipliers gives 18 * 2 *
            // (1 + 0.12*3) = 48.96.
            float damage = MiniBossRules.PowerDamage(_profile.Damage, rank, _body.Character.GetLevel());
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character victim = all[i];
                // Skips the dead, the caster itself and anything BaseAI does not treat as its
                // enemy.
                if (victim == null || victim.IsDead() || victim == _body.Character || !BaseAI.IsEnemy(_body.Character, victim))
                {
                    continue;
                }

                // Distances are measured from the frozen origin, not the creature's current
                // position, with height split off for the vertical limit in InArea.
                Vector3 delta = victim.transform.position - _origin;
                float height = delta.y;
                delta.y = 0f;
                if (MiniBossPowerRules.InArea(_profile, delta.sqrMagnitude, height, Vector3.Dot(_forward, delta.normalized)) &&
                    _body.Ai.CanSeeTarget(victim))
                {
                    // The damage type follows the power: poison for Venom, slash for Cleave, blunt
                    // for Tremor and Roots.
                    _hit.m_damage = default(HitData.DamageTypes);
                    if (_profile.Kind == MiniBossPower.Venom)
                    {
                        _hit.m_damage.m_poison = damage;
                    }
                    else if (_profile.Kind == MiniBossPower.Cleave)
                    {
                        _hit.m_damage.m_slash = damage;
                    }
                    else
                    {
                        _hit.m_damage.m_blunt = damage;
                    }

                    _hit.m_point = victim.GetCenterPoint();
                    _hit.m_dir = delta.normalized;
                    _hit.m_pushForce = _profile.Push;
                    // The hit goes through the victim's own Damage path, so it can be dodged or
                    // blocked like a normal attack.
                    _hit.m_dodgeable = true;
                    _hit.m_blockable = true;
                    _hit.SetAttacker(_body.Character);
                    victim.Damage(_hit);
                }
            }
        }
    }
}
