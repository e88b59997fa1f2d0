/*
 * Sets the fixed limits for holding objects with magic and a rank-scaled cap on the mass that can
 * be lifted.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    internal static class ObjectHandlingRules
    {
        internal const float SelectionRange = 10f;
        internal const float HoldDistance = 4f;
        internal const float Duration = 20f;
        internal const float Upkeep = 4f;
        internal const float MaxSpeed = 2f;
        internal const float ReleaseSpeed = 1f;
        internal const float ContainerBaseMass = 40f;

        /// <summary>
        /// Ranks 2 and below give 200. Each rank above 2 adds 50, so rank 3 gives 250 and rank 6
        /// gives 400, which is the cap.
        /// </summary>
        internal static float MassBudget(int rank) { return Math.Min(400f, 200f + 50f * Math.Max(0, Math.Min(6, rank)-2)); }
        /// <summary>
        /// Mass must be finite and positive and must not exceed the budget.
        /// </summary>
        internal static bool EligibleMass(float mass, int rank) { return !float.IsNaN(mass) && !float.IsInfinity(mass) && mass > 0f && mass <= MassBudget(rank); }
    }
}
