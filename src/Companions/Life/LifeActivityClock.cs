/*
 * Times one activity: Plan sets a duration, TryStart fixes the end time once, and HasExpired
 * compares the current time with that end.
 */
using System;

namespace PRIRONOR.Companions.Life
{
    // Máquina pura de la duración de una actividad.
    internal struct LifeActivityClock
    {
        private float _duration;
        private double _endsAt;

        internal bool HasStarted { get; private set; }

        internal void Plan(float duration)
        {
            Reset();
            // NaN, infinite and negative durations become 0, so such an activity expires as soon
            // as it starts.
            _duration = float.IsNaN(duration) || float.IsInfinity(duration)
                ? 0f
                : Math.Max(0f, duration);
        }

        internal bool TryStart(float now)
        {
            if (HasStarted || float.IsNaN(now) || float.IsInfinity(now)) return false;
            // The end time is kept as a double; a second start is refused until Plan or Reset.
            _endsAt = (double)now + _duration;
            HasStarted = true;
            return true;
        }

        internal bool HasExpired(float now)
        {
            return HasStarted &&
                   !float.IsNaN(now) &&
                   !float.IsInfinity(now) &&
                   now >= _endsAt;
        }

        internal void Reset()
        {
            HasStarted = false;
            _duration = 0f;
            _endsAt = 0d;
        }
    }
}
