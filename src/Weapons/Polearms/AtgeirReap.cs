/*
 * Adjusts displayed action usage for the atgeir coatings, mill and reap, and drives the reap
 * movement. AtgeirPowerUsage copies an ActionUsage with a talent-adjusted stamina cost and
 * cooldown. AtgeirReapOperation is a movement operation that, every 0.3 s, moves the player up to
 * 1.75 units along the horizontal facing, stops short of obstacles, and asks its AtgeirReapRuntime
 * owner to pulse, ending after four pulses.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirPowerUsage
    {
        internal static bool Supports(string id)
        {
            return AtgeirCoatingRules.Kind(id) != 0 || id == AtgeirMillRules.ActionId ||
                   id == "atgeir_reap";
        }

        internal static bool TryProject(
            string id,
            ActionUsage usage,
            SwordPlayerSession session,
            out ActionUsage projected)
        {
            projected = null;
            // Returns false with a null result for a missing usage or session, or for an
            // unsupported id.
            if (usage == null || session?.Player == null || !Supports(id)) return false;
            WeaponTalentModifiers talents = WeaponTalentProvider.Instance.For(
                session.Player,
                WeaponTalents.Index(Skills.SkillType.Polearms));
            int kind = AtgeirCoatingRules.Kind(id);
            float cost;
            double cooldown;
            if (kind != 0)
            {
                cost = AtgeirCoatingRules.Cost(kind);
                // Coatings use their own cost. Only kinds with an element definition (3 and 4) get
                // the 18 s cooldown scaled by the talent multiplier; for example, 0.8 gives 14.4
                // s.
                cooldown = AtgeirElementRules.ForKind(kind) != null ? AtgeirElementRules.Cooldown * talents.Cooldown : 0.0d;
            }
            else
            {
                // Mill and reap scale the given cost by talents. With the shown constants, both
                // cooldowns come out as zero.
                cost = usage.ResourceCost * talents.Cost;
                cooldown = id == AtgeirMillRules.ActionId ? AtgeirMillRules.CooldownSeconds : 0.0d;
                cooldown *= talents.Cooldown;
            }
            // The resource is always reported as stamina; the timing, attack and block fields are
            // copied unchanged.
            projected = new ActionUsage(
                usage.CastKind,
                "stamina",
                cost,
                (float)cooldown,
                usage.CastSeconds,
                usage.DurationSeconds,
                usage.PreparationSeconds,
                usage.Attacks,
                usage.Blocks,
                usage.TickIntervalSeconds);
            return true;
        }
    }

    internal sealed class AtgeirReapOperation : IMovementOperation
    {
        private const float StepDistance = 1.75f;
        private const float PulseInterval = 0.3f;
        private const float Skin = 0.05f;
        private static readonly int Obstacles = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "terrain",
            "vehicle");

        private readonly AtgeirReapRuntime _owner;
        private readonly Player _player;
        private readonly ItemDrop.ItemData _weapon;
        private readonly Rigidbody _body;
        private readonly CapsuleCollider _collider;
        private int _pulses;
        private float _untilPulse;
        private bool _stopped;

        /// <summary>
        /// Movement requires a non-kinematic body and a capsule whose axis is Y (direction 1).
        /// </summary>
        internal bool IsValid =>
            _body != null && !_body.isKinematic && _collider != null && _collider.direction == 1;

        internal AtgeirReapOperation(AtgeirReapRuntime owner, Player player, ItemDrop.ItemData weapon)
        {
            _owner = owner;
            _player = player;
            _weapon = weapon;
            _body = SwordFields.Body.Invoke(player);
            _collider = SwordFields.Collider.Invoke(player);
        }

        public bool Step(float deltaTime)
        {
            // A stopped or invalid operation, a failed owner check, or a non-finite or
            // non-positive delta ends the movement.
            if (_stopped || !IsValid || !_owner.CanContinue(_player, _weapon) ||
                float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0.0f) return false;
            _untilPulse -= deltaTime;
            // _untilPulse starts at zero, so the first valid Step pulses at once; later ones wait
            // 0.3 s.
            if (_untilPulse > 0.0f) return true;
            if (_pulses >= 4) return false;
            _untilPulse = PulseInterval;

            Vector3 forward = _player.transform.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            else forward.Normalize();

            Vector3 lossy = _collider.transform.lossyScale;
            // The capsule radius uses the larger horizontal scale. The half-height uses the Y
            // scale and is never less than the radius.
            float capsuleRadius = _collider.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z));
            float segmentHalf = Mathf.Max(
                capsuleRadius,
                _collider.height * Mathf.Abs(lossy.y) * 0.5f);
            Vector3 segmentCenter = _collider.transform.TransformPoint(_collider.center);
            // This offset runs from the capsule center to each end-sphere center, giving the
            // cast's two points.
            Vector3 up = _collider.transform.up * (segmentHalf - capsuleRadius);
            float distance = StepDistance;
            if (Physics.CapsuleCast(
                segmentCenter + up,
                segmentCenter - up,
                radius: capsuleRadius * 0.9f,
                direction: forward,
                hitInfo: out RaycastHit hit,
                maxDistance: StepDistance + Skin,
                Obstacles,
                QueryTriggerInteraction.Ignore))
                distance = Mathf.Clamp(hit.distance - Skin, 0.0f, StepDistance);

            // Negligible moves are skipped, but the pulse below still counts and fires.
            if (distance > 0.001f)
            {
                Vector3 point = _body.position + forward * distance;
                _body.position = point;
                // The body and the transform are set together so the physics and visual positions
                // agree for this step.
                _player.transform.position = point;
            }
            _pulses++;
            // The owner pulses after the move, so hits are computed from the new position.
            _owner.Pulse(_player, _weapon);
            // Each Step call yields at most one step; the operation ends after the fourth pulse.
            return _pulses < 4;
        }

        public void Stop(MovementStopReason reason)
        {
            if (_stopped) return;
            _stopped = true;
            // Stop is idempotent; the owner is told exactly once that the movement ended.
            _owner.MovementStopped(this);
        }
    }
}
