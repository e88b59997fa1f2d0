/*
 * Small formulas for effect interactions: extra blunt damage against frozen targets, whether a
 * fire source may ignite a target, and how opaque mud smoke appears near its edge and as it
 * expires.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Small pure formulas shared by runtime charge/status effects.</summary>
    internal static class MagicInteractionRules
    {
        internal const float FrozenBluntShare = .25f;
        internal const float MudSmokeRadius = 3f;
        internal const float MudSmokeSeconds = 4f;
        internal const float MudSmokeCooldown = 6f;
        internal static float ShatteredBlunt(float blunt, bool frozen, bool derived, bool immune)
        {
            // Frozen targets take 25% more blunt damage, so 40 becomes 50; derived or immune hits
            // and zero, negative or infinite amounts pass through unchanged.
            return frozen && !derived && !immune && blunt > 0f && !float.IsInfinity(blunt) ? blunt * (1f + FrozenBluntShare) : blunt;
        }
        internal static bool CanIgnite(float now, float expires, float next, float distanceSquared, float radius)
        {
            // The source must still be active, its next allowed time must be reached, and the
            // target must be in range, with squared values compared so no square root is needed.
            return now < expires && now >= next && distanceSquared <= radius * radius;
        }
        internal static float SmokeOpacity(float distance, float radius, float remaining)
        {
            // Opacity fades over the last .75 units before the edge and the last .5 seconds of
            // life; e.g. .375 from the edge with 2 s left gives .5 × 1 = .5.
            return Math.Max(0f, Math.Min(1f, (radius - distance) / .75f)) * Math.Max(0f, Math.Min(1f, remaining / .5f));
        }
    }
}
