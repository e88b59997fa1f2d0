/*
 * Pure numeric rules for the assault: when it is available, how far it can target and travel, and
 * how far along the dash is after a given time.
 */
using System;

namespace PRIRONOR.Weapons.Techniques.Rules
{
    internal static class AssaultRules
    {
        internal static AssaultAvailability Evaluate(int rank, float stamina,
            double now, double availableAt)
        {
            // Invalid input wins over everything else. After that the checks run in order: rank
            // below 2, cooldown, then stamina below 20.
            if (rank < 0 || !Finite(stamina) || stamina < 0f || !Finite(now) ||
                !Finite(availableAt) || now < 0d || availableAt < 0d)
                return AssaultAvailability.InvalidState;
            if (rank < 2) return AssaultAvailability.NotLearned;
            if (now < availableAt) return AssaultAvailability.Cooldown;
            if (stamina < 20f) return AssaultAvailability.InsufficientStamina;
            return AssaultAvailability.Ready;
        }

        internal static float TargetingRange(int rank)
        {
            if (rank < 0) throw new ArgumentOutOfRangeException("rank");
            // Rank 2 gives 8 m, rank 4 gives 14 m, and rank 6 or higher gives the 20 m cap.
            int extra = Math.Min(4, Math.Max(0, rank - 2));
            return Math.Min(20f, 8f + 3f * extra);
        }
        internal static float TravelDistance(float targetDistance, float targetRadius)
        {
            if (!Finite(targetDistance) || !Finite(targetRadius) ||
                targetDistance < 0f || targetRadius < 0f)
                throw new ArgumentOutOfRangeException("targetDistance");
            // A target 3 m away with radius 1 gives 0.5 m. Anything closer than radius + 1.5 gives
            // 0.
            return Math.Max(0f, targetDistance - targetRadius - 1.5f);
        }

        internal static float Progress(float elapsed)
        {
            if (!Finite(elapsed) || elapsed < 0f)
                throw new ArgumentOutOfRangeException("elapsed");
            // The dash lasts 0.25 s: 0.1 s gives 0.4, and anything from 0.25 s on gives 1.
            return Math.Min(1f, elapsed / 0.25f);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
