/*
 * Pure decision and sharing math for fire that spreads from a source into extra children. CanEmit
 * gates a single emission, Budget sets the total from the source's target count, Share splits that
 * total between the source region and each child, and PerTarget divides a region's share across
 * its targets under a cap.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    // Pure contract used inside the native propagation callback.
    internal static class DirectedFireInteractionRules
    {
        internal const int MaximumChildren = 2;
        internal const float Spacing = 2f;
        internal const float Lifetime = 3f;

        /// <summary>
        /// True only when nothing was emitted yet, the incoming id is positive and differs from the
        /// previous one, and the depth is 0, so children never spawn further children.
        /// </summary>
        internal static bool CanEmit(bool emitted, long previous, long incoming, int depth)
        {
            return !emitted && incoming > 0 && previous != incoming && depth == 0;
        }

        internal static float Budget(int sourceTargets)
        {
            // Zero or negative target counts still give a budget of 1.
            return Math.Max(1, sourceTargets);
        }

        internal static float Share(int region, int children)
        {
            // With no children, region 0 keeps everything and any other region gets 0. With
            // children, region 0 keeps half and each child gets 0.5 / children, so with 2 children
            // each gets 0.25.
            if (children <= 0) return region == 0 ? 1 : 0;
            return region == 0 ? 0.5f : 0.5f / children;
        }

        internal static float PerTarget(float budget, float share, int targets)
        {
            if (targets <= 0) return 0;
            // Negative inputs count as 0 and the result never exceeds the share itself. For
            // example, budget 3, share 0.25 and 2 targets give min(0.25, 0.375) = 0.25.
            return Math.Min(Math.Max(0, share), Math.Max(0, budget) * Math.Max(0, share) / targets);
        }
    }
}
