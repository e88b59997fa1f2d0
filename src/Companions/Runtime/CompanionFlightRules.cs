/*
 * Hysteresis test for whether to keep moving: an already-moving companion continues while the
 * distance exceeds 0.5, a stopped one restarts only past 1.5, and a NaN or infinite distance never
 * counts.
 */
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Runtime {
    public static class CompanionFlightRules {
        public static bool Moving(bool moving, float distance) {
            return !float.IsNaN(distance)
                && !float.IsInfinity(distance)
                && distance > (moving ? 0.5f : 1.5f);
        }
    }
}
