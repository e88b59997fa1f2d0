/*
 * Holds the fixed numbers and pure checks for an area arrow-rain bow ability. They decide when it
 * may start, how its radius, arrow count and damage scaling follow from mastery rank, and whether
 * a target falls inside a pulse.
 */
using System;

namespace PRIRONOR.Weapons.Bow
{
    internal static class BowRainRules
    {
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 25f;
        internal const double CooldownSeconds = 16d;
        internal const float DamageMultiplier = 3.2f;
        internal const int PulseCount = 6;
        internal const double DurationSeconds = 4d;
        /// <summary>
        /// Six pulses over four seconds, about 0.667 s apart.
        /// </summary>
        internal const double PulseIntervalSeconds = DurationSeconds / PulseCount;
        internal const float BaseRadius = 4f;
        internal const float RadiusPerExtraRank = 0.4f;
        internal const int BaseArrowCount = 16;
        internal const int ArrowsPerExtraRank = 4;
        internal const int MaximumExtraRanks = 8;
        internal const float VerticalTolerance = 4f;
        internal const float PushForce = 8f;
        internal const float StaggerMultiplier = 1.6f;

        internal static double Cooldown(int rank) => BowMasteryRules.Cooldown(CooldownSeconds, rank, 0d);

        /// <summary>
        /// Checks run in order: invalid or non-finite input gives InvalidState, then an ability
        /// already prepared, then a rank below 2, then an active cooldown, and finally stamina
        /// below 25.
        /// </summary>
        internal static BowRainAvailability Evaluate(int rank, float stamina, double now, double availableAt, bool prepared)
        {
            if (rank < 0 || !IsFinite(stamina) || stamina < 0f || !IsFinite(now) || !IsFinite(availableAt) || now < 0d || availableAt < 0d) return BowRainAvailability.InvalidState;
            if (prepared) return BowRainAvailability.AlreadyPrepared;
            if (rank < RequiredRank) return BowRainAvailability.NotLearned;
            if (now < availableAt) return BowRainAvailability.Cooldown;
            if (!(stamina >= StaminaCost)) return BowRainAvailability.InsufficientStamina;
            return BowRainAvailability.Ready;
        }

        internal static int ExcessRank(int rank) => BowMasteryRules.ExtraRanks(rank, RequiredRank);
        /// <summary>
        /// If ExcessRank returns 3, the radius is 4 + 0.4 × 3 = 5.2 and ArrowCount gives 16 + 4 × 3
        /// = 28.
        /// </summary>
        internal static float Radius(int rank) => BaseRadius + RadiusPerExtraRank * ExcessRank(rank);
        internal static int ArrowCount(int rank) => BaseArrowCount + ArrowsPerExtraRank * ExcessRank(rank);
        internal static float RankMultiplier(int rank) => BowShotRules.RankScale(rank, RequiredRank, 0.08f);
        internal static float TensionMultiplier(float projectileSpeed, float maximumSpeed) => BowShotRules.Tension(projectileSpeed, maximumSpeed);

        /// <summary>
        /// Inside when the vertical offset is within 4 either way and the squared horizontal
        /// distance is at most (radius + targetRadius)²; radius 4 with target radius 0.5 allows up
        /// to 20.25. Any non-finite value, a negative squared distance or a negative radius counts
        /// as outside.
        /// </summary>
        internal static bool IsInsidePulse(float horizontalDistanceSquared, float verticalDistance, float radius, float targetRadius)
        {
            if (!IsFinite(horizontalDistanceSquared) || !IsFinite(verticalDistance) || !IsFinite(radius) || !IsFinite(targetRadius) || horizontalDistanceSquared < 0f || radius < 0f || targetRadius < 0f) return false;
            float envelope = radius + targetRadius;
            return Math.Abs(verticalDistance) <= VerticalTolerance && horizontalDistanceSquared <= envelope * envelope;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
