/*
 * Holds the patrol rules for four waypoints: choosing the start and the next unblocked waypoint,
 * arrival and leash tests on squared distances, whether to return or accept combat, and stall
 * detection. Inputs that are NaN or infinite make each test fail safe, returning false.
 */
namespace PRIRONOR.Guild.Guards {
    /// <summary>
    /// Reusable patrol invariants for guards.
    /// </summary>
    internal static class GuildGuardPatrolRules {
        internal const int WaypointCount = 4;
        internal const float WaypointRadius = 5f;
        internal const float ReturnLeashRadius = 35f;
        internal const float ArrivalDistance = 1.5f;
        internal const float MinimumProgress = .5f;
        internal const double StallCheckInterval = 3.0;
        internal const double WaypointPause = 2.5;
        /// <summary>
        /// Bits 0 to 3, one per waypoint.
        /// </summary>
        private const int AllWaypointsMask = 15;

        internal static bool CanYieldToIdle(double now, double readyAt) {
            // If either time is NaN or infinite, the guard never yields to idle.
            return !double.IsNaN(now) && !double.IsInfinity(now)
                && !double.IsNaN(readyAt) && !double.IsInfinity(readyAt) && now >= readyAt;
        }

        internal static int InitialWaypoint(int instanceId) {
            // The id is reduced as an unsigned value, so a negative id still gives 0 to 3; for
            // example, -1 gives 3.
            return unchecked((int)((uint)instanceId % WaypointCount));
        }

        /// <summary>Next non-blocked waypoint in current arrival order, or -1 if all are blocked.</summary>
        internal static int NextAvailableWaypoint(int currentIndex, int blockedMask) {
            // An out-of-range index becomes -1, so the search starts at waypoint 0. Offsets run 1
            // to 4, so the current waypoint is tried last. From 1 with mask 0b0100, waypoint 2 is
            // skipped and 3 is returned.
            int start = currentIndex >= 0 && currentIndex < WaypointCount ? currentIndex : -1;
            for (int offset = 1; offset <= WaypointCount; offset++) {
                int candidate = (start + offset) % WaypointCount;
                if ((blockedMask & (1 << candidate)) == 0) return candidate;
            }
            return -1;
        }

        internal static bool AreAllWaypointsBlocked(int blockedMask) {
            return (blockedMask & AllWaypointsMask) == AllWaypointsMask;
        }

        internal static bool IsArrived(float distanceSquared) {
            // Distances are compared squared, so arrival means at most 1.5 × 1.5 = 2.25.
            return IsFinite(distanceSquared) && distanceSquared >= 0f
                && distanceSquared <= ArrivalDistance * ArrivalDistance;
        }

        internal static bool IsOutsideReturnLeash(float distanceSquared) {
            return IsFinite(distanceSquared)
                && distanceSquared > ReturnLeashRadius * ReturnLeashRadius;
        }

        internal static bool ShouldReturn(float distanceSquared, bool returning) {
            // This gives hysteresis. Returning starts only beyond 35 units (1225 squared) and then
            // continues until arrival within 1.5, not merely until back inside 35.
            return returning
                ? IsFinite(distanceSquared) && distanceSquared >= 0f && !IsArrived(distanceSquared)
                : IsOutsideReturnLeash(distanceSquared);
        }

        /// <summary>
        /// A guard outside the return leash is unavailable for fights elsewhere until it
        /// re-enters the ordinary patrol leash.  Invalid distances deliberately fail this predicate.
        /// </summary>
        internal static bool CanReceiveCombatAssignment(float distanceSquared) {
            return IsFinite(distanceSquared) && distanceSquared >= 0f
                && !IsOutsideReturnLeash(distanceSquared);
        }

        internal static bool IsStalled(float previousDistance, float currentDistance) {
            // Bad or negative readings count as not stalled. Otherwise, moving less than 0.5
            // closer counts as stalled: 10 to 9.7 stalls, while 10 to 9.4 does not.
            if (!IsFinite(previousDistance) || !IsFinite(currentDistance)
                || previousDistance < 0f || currentDistance < 0f) return false;
            return previousDistance - currentDistance < MinimumProgress;
        }

        private static bool IsFinite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
