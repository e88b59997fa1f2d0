/*
 * Drives the charge of boars and lox on the authority client as a four-phase machine. Idle checks
 * every 0.25 s for a visible target 5 to 14 m away within 2 m of height, with the ZDO cooldown
 * passed. Warning then holds the body still for 0.8 s, facing a locked direction. Running pushes
 * the body along that direction under a speed status effect for 1.35 s, and a wall turns it into a
 * 2 s Recovering stun. While running, HitAlong sweeps the ground covered since the last sample and
 * hands each new enemy hit to BeastChargeImpact with the charge's generation. Tick returns true
 * while it drives the body. Cancel resets the phase, the speed effect and the ZDO start stamp.
 */
using System.Collections.Generic;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.Presentation;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    internal sealed class BeastChargeMotor
    {
        internal const string StartedKey = "MT.Monsters.BeastChargeStarted";
        internal const string OriginKey = "MT.Monsters.BeastChargeOrigin";
        internal const string ForwardKey = "MT.Monsters.BeastChargeForward";
        /// <summary>
        /// Stores the ZNet tick when the next charge may start, so the cooldown lives in the ZDO
        /// instead of this instance.
        /// </summary>
        private const string ReadyKey = "MT.Monsters.BeastChargeReady";
        private static readonly int Walls =
            LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        /// <summary>
        /// A single static list shared by all motors for neighbourhood scans, which avoids
        /// allocating on each sweep.
        /// </summary>
        private static readonly List<Character> ChargeScan = new List<Character>(32);
        private readonly MonsterTacticsBinding _binding;
        private readonly ZNetView _view;
        /// <summary>
        /// Instance ids of victims struck in the current charge; _hitCount is the number of used
        /// slots, and _hitCount = 0 at each start empties it.
        /// </summary>
        private readonly int[] _hit = new int[32];
        private readonly bool _eligible;
        private readonly SE_Stats _speed;
        private StatusEffect _activeSpeed;
        private enum Phase { Idle, Warning, Running, Recovering }
        private Phase _phase;
        private Vector3 _direction;
        private Vector3 _previous;
        private float _until;
        private float _nextCheck;
        private float _nextImpactCheck;
        /// <summary>
        /// The start tick of the current charge, sent with each impact as its generation so
        /// receivers can tell charges apart and time them.
        /// </summary>
        private long _generation;
        private int _hitCount;

        internal bool Busy => _phase != Phase.Idle;

        internal BeastChargeMotor(MonsterTacticsBinding binding, ZNetView view)
        {
            _binding = binding; _view = view;
            _eligible = BeastChargeRules.Supports(Utils.GetPrefabName(binding.gameObject));
            if (!_eligible) return;
            _speed = ScriptableObject.CreateInstance<SE_Stats>();
            _speed.name = "MT_Monsters_BeastChargeSpeed";
            _speed.m_speedModifier = BeastChargeRules.SpeedMultiplier - 1;
            // The effect's lifetime equals the run duration, and Cancel also removes it early.
            _speed.m_ttl = BeastChargeRules.Duration;
            if (binding.GetComponent<BeastChargeView>() == null) binding.gameObject.AddComponent<BeastChargeView>();
        }

        internal bool Tick(Character target, float dt)
        {
            if (!_eligible) return false;
            Character body = _binding.Character;
            // Losing authority, the setting, the target or a fit body cancels any phase and gives
            // movement back to the AI.
            if (!_binding.HasAuthority || !MonstersConfig.SpeciesAbilities || target == null
                || body.IsDead() || body.IsTamed()) { Cancel(); return false; }
            float now = Time.time;
            // Recovering is handled before the stagger and grounding tests, so the wall stun runs
            // its full 2 s even while the body staggers.
            if (_phase == Phase.Recovering)
            {
                _binding.Ai.StopMoving();
                if (now >= _until) _phase = Phase.Idle;
                return true;
            }
            if (body.IsStaggering() || body.InAttack() || body.InDodge()
                || body.IsSwimming() || body.IsOnGround() == false || body.CanMove() == false)
            { Cancel(); return false; }
            if (_phase == Phase.Warning)
            {
                _binding.Ai.StopMoving();
                // Looks 20 m ahead along the locked direction, so the beast faces its run line and
                // not the target's new position.
                MonsterFields.LookAt(_binding.Ai, body.transform.position + _direction * 20);
                if (now < _until) return true;
                // When the warning ends, the run starts in the same tick and falls through into
                // the Running block.
                _phase = Phase.Running;
                _until = now + BeastChargeRules.Duration;
                _previous = body.transform.position;
                _activeSpeed = body.GetSEMan().AddStatusEffect(_speed);
            }
            if (_phase == Phase.Running)
            {
                Vector3 point = body.transform.position;
                // Every 0.05 s the segment from the last sample to now is swept, so victims passed
                // between frames are still tested.
                if (now >= _nextImpactCheck)
                {
                    _nextImpactCheck = now + 0.05f;
                    HitAlong(_previous, point);
                    _previous = point;
                }
                // A timeout ends the run after that final sweep; returning true still claims this
                // tick.
                if (now >= _until) { Cancel(); return true; }
                // The probe covers 1.8 times one frame of running plus the radius, with a floor of
                // 0.8 m. Example: speed 7, dt 0.02 and radius 0.5 give 0.252 + 0.5 = 0.752, so 0.8
                // is used.
                float probe = Mathf.Max(0.8f, body.m_runSpeed * 1.8f * dt + body.GetRadius());
                // The ray starts 0.7 m above the feet, and colliders belonging to characters are
                // not counted as walls.
                if (Physics.Raycast(point + Vector3.up * 0.7f, _direction, out RaycastHit wall, probe, Walls,
                            QueryTriggerInteraction.Ignore) && wall.collider.GetComponentInParent<Character>() == null)
                {
                    // Cancel resets to Idle and removes the speed effect. The phase is then
                    // overwritten with Recovering, and the body staggers back against the charge.
                    Cancel(); _phase = Phase.Recovering; _until = now + BeastChargeRules.CollisionStun;
                    body.Stagger(-_direction); return true;
                }
                body.SetMoveDir(_direction);
                body.SetLookDir(_direction);
                body.SetRun(true);
                return true;
            }
            if (now < _nextCheck) return false;
            _nextCheck = now + 0.25f;
            long clock = Clock;
            ZDO zdo = _view.GetZDO();
            // While idle, a leftover start stamp is cleared, with a write only when it is not
            // already 0.
            if (zdo.GetLong(StartedKey) != 0) zdo.Set(StartedKey, 0L);
            Vector3 to = target.transform.position - body.transform.position;
            float height = to.y; to.y = 0;
            // clock > 0 requires ZNet. A missing ReadyKey reads as 0, so the first charge is ready
            // at once.
            if (BeastChargeRules.CanStart(to.magnitude, height, _binding.Ai.CanSeeTarget(target), clock > 0 && clock >= zdo.GetLong(ReadyKey)) == false)
                return false;
            _direction =to.normalized; _previous =body.transform.position; _generation =clock;
            _phase = Phase.Warning; _until = now + BeastChargeRules.Warning; _hitCount = 0;
            zdo.Set(OriginKey, _previous);
            zdo.Set(ForwardKey, _direction);
            // The cooldown counts from the start: 12 s is 120,000,000 ticks at 10^7 ticks per
            // second.
            zdo.Set(ReadyKey, clock + (long)(BeastChargeRules.Cooldown * System.TimeSpan.TicksPerSecond));
            zdo.Set(StartedKey, clock);
            _binding.Ai.StopMoving();
            MonsterFields.TriggerAttackAnimation(body, _binding.Humanoid);
            _binding.Ai.m_alertedEffects.Create(_previous, body.transform.rotation);
            return true;
        }

        private void HitAlong(Vector3 start, Vector3 end)
        {
            // The segment length is horizontal, and the scan is centred on its midpoint with half
            // its length plus an 8 m margin.
            Vector3 segment = end - start; segment.y = 0;
            float length = segment.magnitude;
            var scan = ChargeScan;
            PRIRONOR.Foundation.Public.Npc.NpcNeighborhood.Gather((start + end) * 0.5f,
                length * 0.5f + 8f, scan);
            for (int i = 0; i < scan.Count; i++)
            {
                Character victim = scan[i];
                if (victim == null || victim.IsDead() || !BaseAI.IsEnemy(_binding.Character, victim)
                    || AlreadyHit(victim.GetInstanceID())) continue;
                // Measured from the segment start. Example: a victim 3 m ahead and 1 m aside gives
                // along 3 and sideSquared 1. That is a hit when reach is at least 1 and 3 is no
                // more than length plus reach.
                Vector3 to = victim.transform.position - start;
                float height = to.y; to.y = 0;
                float along = Vector3.Dot(to, _direction);
                float sideSquared = Mathf.Max(0, to.sqrMagnitude - along * along);
                float reach = _binding.Character.GetRadius() + victim.GetRadius();
                if (BeastChargeRules.Intersects(along, sideSquared, height, length, reach) == false
                    || _binding.Ai.CanSeeTarget(victim) == false) continue;
                // Once all 32 slots are used, no further victims are struck in this charge.
                if (_hitCount >= _hit.Length) return;
                if (_hitCount == 0) MonsterFields.TriggerAttackAnimation(_binding.Character, _binding.Humanoid);
                _hit[_hitCount++] = victim.GetInstanceID();
                BeastChargeImpact.Send(_binding.Character, victim, _generation, _direction);
            }
        }

        private bool AlreadyHit(int id)
        {
            for (int i = 0; i < _hitCount; i++) if (_hit[i] == id) return true;
            return false;
        }
        /// <summary>
        /// ZNet time in ticks, or 0 without ZNet; CanStart then sees the charge as not ready.
        /// </summary>
        internal static long Clock => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
        internal void Cancel()
        {
            if (_phase != Phase.Idle && _binding.HasAuthority) _binding.Ai.StopMoving();
            _phase = Phase.Idle;
            if (_activeSpeed != null && _binding.Character != null)
                _binding.Character.GetSEMan().RemoveStatusEffect(_activeSpeed, true);
            _activeSpeed = null;
            // Only the owner writes the ZDO, and only when a start stamp is set.
            if (_view != null && _view.IsValid() && _view.IsOwner()
                && _view.GetZDO().GetLong(StartedKey) != 0) _view.GetZDO().Set(StartedKey, 0L);
        }
        /// <summary>
        /// Also destroys the SE_Stats instance that the constructor created.
        /// </summary>
        internal void Dispose() { Cancel(); if (_speed != null) Object.Destroy(_speed); }
    }
    internal static class BeastChargeRules
    {
        internal const float Warning = 0.80f, SpeedMultiplier = 1.80f, Duration = 1.35f, Cooldown = 12,
            CollisionStun = 2, Horizontal = 15, Vertical = 6.5f;
        internal static bool Supports(string prefab)
        {
            return string.Equals(prefab, "Boar", System.StringComparison.Ordinal)
                || string.Equals(prefab, "Lox", System.StringComparison.Ordinal);
        }
        internal static bool CanStart(float distance, float height, bool visible, bool ready)
        {
            // Example: distance 10, height 1, visible and ready starts a charge, while a distance
            // of 4 or 15 does not.
            return ready && visible && distance >= 5 && distance <= 14 && System.Math.Abs(height) <= 2;
        }
        internal static bool Intersects(float along, float sideSquared, float height,
            float length, float radius)
        {
            // The hit region is a flat band: along from -radius to length+radius, perpendicular
            // offset within radius, and height within 2.5 m.
            return along >= -radius && along <= length + radius
                && sideSquared <= radius * radius && System.Math.Abs(height) <= 2.5f;
        }
    }
}
