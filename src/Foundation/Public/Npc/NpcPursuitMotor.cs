using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Pursuit for an NPC that cannot reach the target ahead of it. This motor reads whether any real
    /// ground has been gained, steers straight at the target once progress stalls, leaps where that is
    /// allowed, and gives the pursuit up rather than continuing forever.
    /// </summary>
    public sealed class NpcPursuitMotor
    {
        public bool GaveUp { get; private set; }

        private Character _target;
        /// <summary>
        /// -1 marks that no distance has been sampled yet, which NextStuck and NextBest treat as
        /// fresh progress.
        /// </summary>
        private float _best = -1f;
        private float _nextSample;
        private float _steerUntil;
        private float _nextJump;
        private int _stuck;

        public void Reset()
        {
            _target = null;
            _best = -1f;
            _stuck = 0;
            _steerUntil = 0f;
            GaveUp = false;
        }

        /// <summary>
        /// Drives one tick of pursuit. Returns whether this motor initiated a movement manoeuvre,
        /// so the caller can skip its own competing movement calls for the same tick.
        /// </summary>
        public bool Tick(Character body, Character target, float reach, bool canJump)
        {
            if (body == null || target == null || target.IsDead() || body.IsDead())
            {
                Reset();
                return false;
            }

            // A new target starts from a clean slate, so stuck counts never carry over between
            // targets.
            if (_target != target)
            {
                Reset();
                _target = target;
            }

            // Once it has given up, the motor stays idle until Reset or a target change.
            if (GaveUp || body.InAttack() || body.IsStaggering() || !body.CanMove() || body.IsSwimming())
                return false;

            float now = Time.time;
            Vector3 to = target.transform.position - body.transform.position;
            float heightDifference = to.y;
            to.y = 0f;
            float distance = to.magnitude;

            if (NpcPursuitRules.InReach(distance, heightDifference, reach))
            {
                // Being within reach counts as progress, so a target that steps back out starts
                // the stuck count from zero.
                _stuck = 0;
                _best = distance;
                _steerUntil = 0f;
                return false;
            }

            // Progress is sampled once a second, so counts are in seconds. For example, the steer
            // starts at 2 and the give-up comes at 9.
            if (now >= _nextSample)
            {
                _nextSample = now + 1f;
                _stuck = NpcPursuitRules.NextStuck(_stuck, _best, distance);
                _best = NpcPursuitRules.NextBest(_best, distance);
                if (_stuck >= NpcPursuitRules.GiveUpAfter)
                {
                    GaveUp = true;
                    _steerUntil = 0f;
                    return false;
                }

                if (_stuck >= NpcPursuitRules.SteerAfter)
                    _steerUntil = now + NpcPursuitRules.SteerSeconds;
            }

            // The small-distance check keeps the divide below from producing an unusable
            // direction.
            if (now >= _steerUntil || distance < 0.01f) return false;

            Vector3 direction = to / distance;
            body.SetMoveDir(direction);
            body.SetLookDir(direction);
            body.SetRun(distance > 4f);

            // Jumping needs three stalled samples and comes no more often than the cooldown
            // allows.
            if (canJump && _stuck >= NpcPursuitRules.JumpAfter && now >= _nextJump && body.IsOnGround())
            {
                body.Jump(false);
                _nextJump = now + NpcPursuitRules.JumpCooldown;
            }

            return true;
        }
    }
}
