/*
 * Two-phase guard for the assault technique. TryPrepare reserves an operation id while the
 * technique is available, and only that id can commit, which starts the 12-second cooldown, or
 * abort, which clears it. While an id is pending, evaluation reports InvalidState, so no second
 * assault can start. Times must be finite, non-negative and never earlier than the last prepare or
 * commit.
 */
using System;
using System.Runtime.CompilerServices;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    internal sealed class AssaultSessionState
    {
        private long _sequence;
        private long _pending;
        private double _lastTime;
        internal double AvailableAt { get; private set; }

        internal PRIRONOR.Weapons.Techniques.Rules.AssaultAvailability Evaluate(int rank, float stamina, double now)
        {
            if (_pending != 0 || !ValidTime(now))
                return PRIRONOR.Weapons.Techniques.Rules.AssaultAvailability.InvalidState;
            return PRIRONOR.Weapons.Techniques.Rules.AssaultRules.Evaluate(rank, stamina, now, AvailableAt);
        }
        internal bool TryPrepare(int rank, float stamina, double now, out long operationId)
        {
            operationId = 0;
            if (Evaluate(rank, stamina, now) !=
                PRIRONOR.Weapons.Techniques.Rules.AssaultAvailability.Ready) return false;
            // Ids count up from 1 and 0 means "none", so the counter must never wrap.
            if (_sequence == long.MaxValue)
                throw new InvalidOperationException("Operation identity exhausted.");
            _lastTime = now; _pending = ++_sequence;
            operationId = _pending;
            return true;
        }
        internal bool TryCommit(long operationId, double now)
        {
            if (operationId == 0 || operationId != _pending || !ValidTime(now))
                return false;
            // The cooldown is measured from the commit time, not from prepare.
            double availableAt = now + 12d;
            if (double.IsInfinity(availableAt)) return false;
            AvailableAt = availableAt; _lastTime = now; _pending = 0;
            return true;
        }
        internal bool Abort(long operationId)
        {
            // Abort leaves _lastTime at the prepare time, so later calls still cannot use an
            // earlier clock.
            if (operationId == 0 || operationId != _pending) return false;
            _pending = 0;
            return true;
        }
        private bool ValidTime(double now)
        {
            return !double.IsNaN(now) && !double.IsInfinity(now) &&
                now >= _lastTime && now >= 0;
        }
    }
}
