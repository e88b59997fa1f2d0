/*
 * Carries out the two coated atgeir thrusts for the owning player. Kind 1 starts a short dash
 * through the movement service, and on every movement step GaleDash strikes enemies close to the
 * player, hitting each character at most once. Kind 2 waits 0.2 s on the plugin's coroutine
 * runner, then hits enemies inside a six-unit cylinder ahead. Both build HitData from the current
 * weapon's damage, mark it as a derived attack, and report contacts and paths through
 * AtgeirContactRpc.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.Adapters;
using PRIRONOR.Weapons.Techniques.Rules;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirCoatingStrikes
    {
        internal static void Thrust(Player player, IMovementService movement, int kind, int rank)
        {
            // Only the owner acts. Kinds other than 1 and 2 do nothing, and so does kind 1 when no
            // movement service is given.
            if (player == null || !player.IsOwner()) return;
            Vector3 look = player.GetLookDir();
            if (kind == 1 && movement != null)
            {
                // Clamping the vertical component limits how steep the dash is. For example, a
                // look of (0.6, 0.8, 0) becomes (0.6, 0.6, 0), which is a 45° dash.
                Vector3 flat = new Vector3(look.x, Mathf.Clamp(look.y, -0.6f, 0.6f), look.z).normalized;
                // The dash distance comes from the rank. The out result is discarded, so a refused
                // start fails silently.
                movement.TryStart(new MovementRequest(new GaleDash(player, flat, TechniqueParityRules.ThrustDistance(rank)), 0), out _);
                return;
            }
            if (kind == 2 && MTSwordPlugin.Current != null)
                MTSwordPlugin.Current.StartCoroutine(CurrentLance(player, new Vector3(look.x, 0.0f, look.z).normalized));
        }

        private static System.Collections.IEnumerator CurrentLance(Player player, Vector3 direction)
        {
            // Everything is re-checked after the delay, because the player may have died or
            // switched away from a polearm while the coroutine waited.
            yield return new WaitForSeconds(0.2f);
            if (player == null || player.IsDead() || direction.sqrMagnitude < 0.01f) yield break;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared?.m_skillType != Skills.SkillType.Polearms) yield break;
            HitData.DamageTypes damage = weapon.GetDamage();
            // The lance deals half of the weapon's damage.
            damage.Modify(0.5f);
            Vector3 start = player.transform.position + Vector3.up;
            // The path effect is sent before any target is checked, so it appears even when
            // nothing is hit.
            AtgeirContactRpc.Path(player, start, start + direction * 6.0f, 0);
            List<Character> targets = SwordQuery.All;
            for (int t = 0; t < targets.Count; t++)
            {
                Character target = targets[t];
                if (target == null || target.IsDead() || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(player, target)) continue;
                Vector3 offset = target.GetCenterPoint() - start;
                float along = Vector3.Dot(offset, direction);
                // This is a cylinder test. The projection along the line must be in 0..6, and the
                // perpendicular distance must be within 1 plus the target radius. For example, a
                // target of radius 0.5 must sit within 1.5 units of the line.
                if (along < 0.0f || along > 6.0f ||
                    (offset - direction * along).sqrMagnitude > (1.0f + target.GetRadius()) * (1.0f + target.GetRadius())) continue;
                HitData hit = new HitData
                {
                    m_damage = damage,
                    m_point = target.GetCenterPoint(),
                    m_dir = -direction,
                    m_pushForce = 60.0f,
                    m_staggerMultiplier = 2.0f,
                    m_skill = Skills.SkillType.Polearms
                };
                hit.SetAttacker(player);
                // Both strike paths tag their hits as derived attacks with a zero argument before
                // applying them.
                BasicAttackClassification.MarkDerived(hit, 0L);
                target.Damage(hit);
                AtgeirContactRpc.Contact(player, hit.m_point, hit.m_dir, 0);
            }
        }

        private sealed class GaleDash : IMovementOperation
        {
            private readonly ValheimAssaultMotion _motion;
            private readonly Player _player;
            private readonly Vector3 _direction;
            private readonly Vector3 _start;
            private readonly HitData.DamageTypes _damage;
            /// <summary>
            /// Records the characters already struck during this dash, so that each enemy takes one
            /// hit even though Strike runs on every step.
            /// </summary>
            private readonly HashSet<Character> _struck = new HashSet<Character>();
            private float _elapsed;
            private bool _stopped;

            internal GaleDash(Player player, Vector3 direction, float distance)
            {
                _player = player;
                _direction = direction;
                _start = player.transform.position + Vector3.up;
                _motion = new ValheimAssaultMotion(player, direction, distance, null);
                _damage = player.GetCurrentWeapon().GetDamage();
                // Damage is read from the current weapon once, when the dash is built, and scaled
                // to 90%.
                _damage.Modify(0.9f);
            }

            public bool Step(float dt)
            {
                if (_stopped || _player == null || _player.IsDead() || _player.IsTeleporting()) return false;
                _elapsed += dt;
                // Progress is elapsed time over 0.22 s, clamped to 0..1. For example, after 0.11 s
                // the motion is asked for the halfway position.
                bool moved = _motion.TryMove(Mathf.Clamp01(_elapsed / 0.22f));
                Strike();
                // Strike runs even on the final step. The dash continues only while the motion
                // keeps succeeding and less than 0.22 s has passed.
                return moved && _elapsed < 0.22f;
            }

            private void Strike()
            {
                Vector3 center = _player.transform.position + Vector3.up;
                List<Character> targets = SwordQuery.All;
                for (int t = 0; t < targets.Count; t++)
                {
                    Character target = targets[t];
                    if (target == null || target.IsDead() || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(_player, target) || _struck.Contains(target)) continue;
                    Vector3 offset = target.GetCenterPoint() - center;
                    float range = 1.8f + target.GetRadius();
                    // The dot product uses the unnormalized offset, so only targets more than half
                    // a unit behind the player along the dash direction are excluded.
                    if (offset.sqrMagnitude > range * range || Vector3.Dot(offset, _direction) < -0.5f) continue;
                    _struck.Add(target);
                    HitData hit = new HitData
                    {
                        m_damage = _damage,
                        m_point = target.GetCenterPoint(),
                        m_dir = (_direction + Vector3.up * 0.35f).normalized,
                        m_pushForce = 160.0f,
                        m_staggerMultiplier = 2.0f,
                        m_skill = Skills.SkillType.Polearms
                    };
                    hit.SetAttacker(_player);
                    BasicAttackClassification.MarkDerived(hit, 0L);
                    target.Damage(hit);
                    AtgeirContactRpc.Contact(_player, hit.m_point, hit.m_dir, 1);
                }
            }

            public void Stop(MovementStopReason reason)
            {
                // A guard makes Stop idempotent. The path effect runs from the dash start to where
                // the player ended, and it is sent only once.
                if (_stopped) return;
                _stopped = true;
                _motion.Release();
                _struck.Clear();
                if (_player != null)
                    AtgeirContactRpc.Path(_player, _start, _player.transform.position + Vector3.up, 1);
            }
        }
    }
}
