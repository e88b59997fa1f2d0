/*
 * Measures how long a follower has stayed in place without a task; Sample is fed each tick and
 * Ready reports when the wait has passed.
 */
using System;

namespace PRIRONOR.Companions.Life
{
    // Cuánto lleva un seguidor quieto y sin tarea antes de poder dedicarse al ocio.
    internal sealed class FollowerLeisureClock
    {
        internal const float WaitSeconds = 30f;
        private float _x;
        private float _y;
        private float _z;
        private float _since = -1f;

        internal void Reset()
        {
            _since = -1f;
        }

        internal void Sample(float now, float x, float y, float z, bool busy)
        {
            float dx = x - _x;
            float dy = y - _y;
            float dz = z - _z;
            // The clock restarts when the follower moves more than 0.25 m (0.0625 is its square);
            // being busy stops it until the next idle sample.
            if (busy || _since < 0f || dx * dx + dy * dy + dz * dz > 0.0625f)
            {
                _since = busy ? -1f : now;
                _x = x;
                _y = y;
                _z = z;
            }
        }

        internal bool Ready(float now, float jitter)
        {
            // Negative jitter is ignored, so the wait is never below 30 s.
            return _since >= 0f && now - _since >= WaitSeconds + Math.Max(0f, jitter);
        }
    }
}
