namespace PRIRONOR.Teleport.Rules
{
    /// <summary>Server checks of a circle request that do not need the world.</summary>
    internal static class TeleportTravelRules
    {
        /// <summary>Interaction range around a circle, squared (6 m).</summary>
        internal const float RangeSquared = 36f;

        /// <summary>
        /// Activation (1) and sale (3) are done standing at the circle itself: the source must be
        /// that circle and within range.
        /// </summary>
        internal static bool CanInteract(int action, bool sourceIsTarget, bool targetIsCircle, bool sourceIsCircle,
            float sourceDistanceSquared) =>
            (action == 1 || action == 3) && sourceIsTarget && targetIsCircle && sourceIsCircle &&
            sourceDistanceSquared <= RangeSquared;

        /// <summary>The first recorded discoverer is kept; a circle without one takes the player.</summary>
        internal static long FirstDiscoverer(long discoverer, long player) => discoverer != 0L ? discoverer : player;

        /// <summary>A destination within range of the player is the circle the player stands at.</summary>
        internal static bool IsCurrentDestination(float dx, float dz) => dx * dx + dz * dz <= RangeSquared;
    }
}
