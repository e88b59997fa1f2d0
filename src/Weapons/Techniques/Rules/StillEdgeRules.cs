/*
 * Rule functions for the still-edge counter technique. They hold fixed costs and timings,
 * rank-scaled duration, radius and counter cap, and the tests for a static guard, a provoking
 * target, a target in range and a per-target cooldown. All rank scaling goes through Extra, and
 * counter damage is passed on to TechniqueParityRules.Damage.
 */
using System;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Techniques.Rules
{
    internal static class StillEdgeRules
    {
        internal const string Id = "still_edge";
        internal const int RequiredRank = 7;
        internal const float StaminaCost = 50f;
        internal const float CooldownSeconds = 150f;
        internal const float BaseDuration = 20f;
        internal const float BaseRadius = 8f;
        internal const float CounterMultiplier = .55f;
        internal const float CounterStagger = 3.5f;
        internal const float CounterPush = 8f;
        internal const float TargetCooldown = .8f;
        internal const float ScanSeconds = .04f;
        internal const float MoveThreshold = .35f;
        /// <summary>
        /// Squared MoveThreshold (.35 × .35 = .1225), so squared velocities can be compared without
        /// a square root.
        /// </summary>
        internal const float VelocitySqThreshold = MoveThreshold * MoveThreshold;
        internal const float CasterMoveTolerance = .45f;

        internal static float CounterDamageFactor(int rank, float skill)
        {
            return TechniqueParityRules.Damage(CounterMultiplier, rank, RequiredRank,
                                               skill);
        }
        internal static float Duration(int rank)
        {
            // Each extra rank adds half a second: if Extra gives 2, the duration is 20 + 1 = 21
            // seconds.
            return BaseDuration + .5f * Extra(rank);
        }
        internal static float Radius(int rank)
        {
            return BaseRadius + .25f * Extra(rank);
        }
        internal static int MaxCounters(int rank)
        {
            return 8 + Extra(rank);
        }
        internal static bool InStaticGuard(bool blocking, bool attacking,
                                           float casterSpeed)
        {
            // A NaN speed fails the guard, so an unknown caster speed never counts as standing
            // still.
            return blocking && !attacking && !float.IsNaN(casterSpeed) &&
                   casterSpeed <= CasterMoveTolerance;
        }
        internal static bool Triggers(bool attacking, float speed)
        {
            // An attack triggers a counter at any speed; otherwise the speed must be a real number
            // strictly above .35.
            return attacking || !float.IsNaN(speed) && speed > MoveThreshold;
        }
        internal static bool Inside(float dx, float dy, float dz, float radius,
                                    float targetRadius)
        {
            // A negative target radius is floored to zero so it cannot shrink the area.
            float max = radius + Math.Max(0f, targetRadius);
            // Only horizontal distance is tested against the circle, height must lie within 3
            // units either way, and a non-positive radius never matches.
            return radius > 0f && dx * dx + dz * dz <= max * max && Math.Abs(dy) <= 3f;
        }
        internal static bool Ready(double now, double lastCounter)
        {
            return now - lastCounter >= TargetCooldown;
        }
        private static int Extra(int rank)
        {
            // Rank steps past RequiredRank after LegacyRank maps the rank, never below zero.
            return Math.Max(0, MasteryLadderRules.LegacyRank(rank, RequiredRank) - RequiredRank);
        }
    }
}
