/*
 * Movement operation that drives an assault lunge through an IAssaultMotion for a fixed 0.25
 * seconds. Progress comes from AssaultRules.Progress, and Stop releases the motion once,
 * completing it only after the full time ran and the stop reason is Completed.
 */
using System;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Techniques.Ports;
using PRIRONOR.Weapons.Techniques.Rules;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    internal sealed class AssaultMovementOperation : IMovementOperation
    {
        private readonly IAssaultMotion _motion;
        private float _elapsed;
        private bool _reachedDestination;
        private bool _stopped;
        internal AssaultMovementOperation(IAssaultMotion motion)
        {
            _motion = motion ?? throw new ArgumentNullException("motion");
        }
        public bool Step(float deltaTime)
        {
            // Once stopped or arrived, further steps do nothing and report no more work.
            if (_stopped || _reachedDestination) return false;
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f)
                throw new ArgumentOutOfRangeException("deltaTime");
            // Elapsed time is capped at 0.25 s, so a long frame finishes the lunge instead of
            // overshooting.
            _elapsed = Math.Min(0.25f, _elapsed + deltaTime);
            // A failed move ends stepping without marking arrival, so a later Stop will not call
            // Complete.
            if (!_motion.TryMove(AssaultRules.Progress(_elapsed))) return false;
            _reachedDestination = _elapsed >= 0.25f;
            return !_reachedDestination;
        }
        public void Stop(MovementStopReason reason)
        {
            if (_stopped) return;
            // Stop runs only once; Release happens for every stop reason, before any Complete.
            _stopped = true;
            _motion.Release();
            if (_reachedDestination && reason == MovementStopReason.Completed) _motion.Complete();
        }
    }
}
