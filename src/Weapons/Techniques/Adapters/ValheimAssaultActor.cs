/*
 * Game-side adapter for the assault dash. ValheimAssaultActor reports whether the local player may
 * act and gives their rank and stamina. It also picks a target and builds the movement operation.
 * ValheimAssaultMotion then moves the player's rigidbody along a horizontal line from its starting
 * point. PrepareMovement aims along the flattened look direction, or at the most centred visible
 * enemy within the rank's range and a 30° cone, and it stops the player short of that enemy.
 * Without a target the dash goes 6 m. The motion is driven by progress values passed to TryMove,
 * followed by Release and Complete. Each step capsule-casts and ends the dash in front of a wall.
 */
using System;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Ports;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Adapters
{
    internal sealed class ValheimAssaultActor : IAssaultActor
    {
        /// <summary>
        /// Layers that block the line of sight to a candidate target.
        /// </summary>
        private static readonly int ObstacleMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Hashes of the two status effects that prevent an assault while present.
        /// </summary>
        private static readonly int ParalysisHash = "MT_Magic_WorldParalysis".GetStableHashCode();
        private static readonly int FearHash = "PRIRONOR.Status.Fear".GetStableHashCode();
        private readonly Player _player;
        private readonly int _rank;
        /// <summary>
        /// Passed on to the motion, which calls it from Complete.
        /// </summary>
        private readonly Action _completed;

        internal ValheimAssaultActor(Player player, int rank, Action completed)
        { _player = player; _rank = rank; _completed = completed; }

        public bool CanExecute
        {
            get
            {
                // Re-evaluated on every read, so a check just before spending stamina sees the
                // current state.
                return _player != null && _player == Player.m_localPlayer && _player.IsOwner() &&
                    !_player.IsDead() && !_player.IsTeleporting() && !_player.IsStaggering() &&
                    !_player.GetSEMan().HaveStatusEffect(ParalysisHash) &&
                    !_player.GetSEMan().HaveStatusEffect(FearHash) &&
                    SwordActionProvider.IsMeleeWeapon(_player.GetCurrentWeapon());
            }
        }
        public int Rank => _rank;
        public float Stamina => _player == null ? 0f : _player.GetStamina();

        public PRIRONOR.Foundation.Public.Movement.IMovementOperation PrepareMovement()
        {
            if (!CanExecute) return null;
            Vector3 direction = _player.GetLookDir();
            direction.y = 0f;
            // Looking nearly straight up or down leaves almost no horizontal component, so the
            // body's facing is used. The facing is flattened as well on the next line.
            if (direction.sqrMagnitude < 0.001f) direction = _player.transform.forward;
            direction.y = 0f;
            direction.Normalize();

            float range = AssaultRules.TargetingRange(_rank);
            Character target = SelectTarget(direction, range);
            float distance = 6f;
            if (target != null)
            {
                Vector3 toTarget = target.transform.position - _player.transform.position;
                direction = toTarget; direction.y = 0f; direction.Normalize();
                // An enemy 10 m away with radius 1 gives 10 − 1 − 1.5 = 7.5 m of travel. The
                // distance used includes the vertical offset.
                distance = AssaultRules.TravelDistance(toTarget.magnitude, target.GetRadius());
            }
            return new PRIRONOR.Weapons.Techniques.Runtime.AssaultMovementOperation(
                new ValheimAssaultMotion(_player, direction, distance, _completed));
        }

        private Character SelectTarget(Vector3 direction, float range)
        {
            Character best = null;
            // Starts at cos 30° ≈ 0.866, so only enemies within 30° of the aim qualify. Each
            // accepted candidate raises the bar, so the most centred visible enemy wins, not the
            // nearest.
            float bestScore = Mathf.Cos(Mathf.Deg2Rad * 30f);
            Vector3 origin = _player.transform.position;
            System.Collections.Generic.List<Character> candidates = SwordQuery.All;
            for (int i = 0; i < candidates.Count; i++)
            {
                Character candidate = candidates[i];
                if (candidate == null || candidate == _player || candidate.IsDead() ||
                    candidate.IsPlayer() || candidate.IsTamed() || !BaseAI.IsEnemy(_player, candidate))
                    continue;
                Vector3 toCandidate = candidate.transform.position - origin;
                // The range test uses the full 3D distance. Anything more than 4 m above or below
                // is excluded.
                if (toCandidate.sqrMagnitude > range * range || Mathf.Abs(toCandidate.y) > 4f)
                    continue;
                toCandidate.y = 0f;
                // Candidates within 0.5 m horizontally are skipped; a direction to them would be
                // nearly undefined.
                if (toCandidate.sqrMagnitude < 0.25f) continue;
                float score = Vector3.Dot(direction, toCandidate.normalized);
                if (score <= bestScore) continue;
                int mask = ObstacleMask;
                // The ray runs from 1.5 m above the player's feet to the candidate's centre, and
                // any obstacle hit rejects the candidate.
                if (Physics.Linecast(origin + Vector3.up * 1.5f, candidate.GetCenterPoint(),
                    mask, QueryTriggerInteraction.Ignore))
                    continue;
                best = candidate; bestScore = score;
            }
            return best;
        }

        public bool TrySpendStamina(float amount)
        {
            // Re-checks CanExecute so stamina is never spent for a player that can no longer act.
            if (!CanExecute || !_player.HaveStamina(amount)) return false;
            _player.UseStamina(amount);
            return true;
        }
    }

    internal sealed class ValheimAssaultMotion : IAssaultMotion
    {
        private static readonly int Walls = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private readonly Player _player;
        private readonly Rigidbody _body;
        private readonly CapsuleCollider _collider;
        private readonly Vector3 _origin;
        private readonly Vector3 _direction;
        private readonly float _distance;
        private readonly Action _completed;
        /// <summary>
        /// _released makes TryMove fail and Release do nothing after the first release. _didMove
        /// records whether Apply ever ran.
        /// </summary>
        private bool _released;
        private bool _didMove;

        internal ValheimAssaultMotion(Player player, Vector3 direction, float distance, Action completed = null)
        {
            if (player == null) throw new ArgumentNullException("player");
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
                throw new ArgumentOutOfRangeException("distance");
            if (!Finite(direction) || direction.sqrMagnitude < 0.001f)
                throw new ArgumentException("A finite direction is required.", "direction");
            _player = player;
            _body = SwordFields.Body(player);
            _collider = SwordFields.Collider(player);
            // collider.direction 1 is the Y axis, so only an upright capsule is accepted.
            if (_body == null || _collider == null || _collider.direction != 1)
                throw new InvalidOperationException("Assault requires a vertical player capsule and rigidbody.");
            // Progress is measured from this start point, so each TryMove sets an absolute
            // position instead of adding to the last one.
            _origin = _body.position;
            _direction = direction.normalized;
            _distance = distance;
            _completed = completed;
        }

        public bool TryMove(float progress)
        {
            if (_released || !OwnsPlayer()) return false;
            Vector3 start = _body.position;
            // With distance 7.5 and progress 0.4 the target point is 3 m from the origin. Progress
            // is clamped to 0..1.
            Vector3 requested = _origin + _direction * (_distance * Mathf.Clamp01(progress));
            Vector3 segment = requested - start;
            float total = segment.magnitude;
            // A step with nothing left to cover still counts as success.
            if (total < 0.0001f) return true;
            Vector3 scale = _collider.transform.lossyScale;
            // Radius and half-height in world units. The widest horizontal scale is used, and half
            // is never smaller than the radius.
            float radius = _collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float half = Mathf.Max(radius, _collider.height * Mathf.Abs(scale.y) * 0.5f);
            Vector3 center = _collider.transform.TransformPoint(_collider.center);
            // Offsets from the centre to the centres of the capsule's end spheres.
            Vector3 along = _collider.transform.up * (half - radius);
            Vector3 movement = segment / total;
            RaycastHit hit;
            // A slightly thinner capsule is cast 0.3 m past the requested point, so a wall just
            // beyond it also stops the dash.
            if (Physics.CapsuleCast(center + along, center - along, radius * 0.9f, movement,
                out hit, total + 0.3f, Walls, QueryTriggerInteraction.Ignore))
            {
                // Stop in front of the surface. No slide: the action ends on the wall.
                float safe = Mathf.Max(0f, hit.distance - 0.3f);
                // A hit at 2 m on a 3 m step moves the player 1.7 m and ends the dash. A hit at
                // 0.3 m or nearer does not move the player but still ends it.
                if (safe > 0f) Apply(start + movement * Mathf.Min(total, safe));
                return false;
            }
            Apply(requested);
            return true;
        }

        private void Apply(Vector3 position)
        {
            // Rigidbody and transform are both written and the velocity is cleared, so no momentum
            // carries into the next step.
            _body.position = position;
            _body.linearVelocity = Vector3.zero;
            _player.transform.position = position;
            SwordFields.MaximumAirAltitude(_player) = position.y;
            _didMove = true;
        }

        public void Release()
        {
            if (_released) return;
            _released = true;
            // The landing point remains, without acquired speed.
            if (_didMove && OwnsPlayer())
            {
                _body.linearVelocity = Vector3.zero;
                SwordFields.MaximumAirAltitude(_player) = _body.position.y;
            }
        }

        public void Complete()
        {
            // The callback fires only while the player is still the live local owner.
            if (OwnsPlayer()) _completed?.Invoke();
        }
        private bool OwnsPlayer()
            => _player != null && _body != null && _collider != null &&
            _player == Player.m_localPlayer && _player.IsOwner() && !_player.IsDead() && !_player.IsTeleporting();
        private static bool Finite(Vector3 value)
            => Finite(value.x) && Finite(value.y) && Finite(value.z);
        private static bool Finite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }

}
