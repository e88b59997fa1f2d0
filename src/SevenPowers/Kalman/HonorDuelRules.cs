/*
 * Pure rules for the honor duel. Result maps health fractions, time left and distance to -1
 * (challenger loses), 1 (challenger wins) or 0 (keep going). SafeDamageScale picks a damage
 * multiplier that keeps a protected duelist above 2 health.
 */
using System;

namespace PRIRONOR.SevenPowers.Kalman
{
    internal static class HonorDuelRules
    {
        internal const float KnockoutFraction = 0.08f;
        internal const float Timeout = 180f;
        internal const float Radius = 25f;
        internal const float WarningDistance = 28f;
        internal const float ForfeitDistance = 33f;

        internal static int Result(float playerFraction, float masterFraction, float secondsLeft, float playerDistance)
        {
            if (secondsLeft <= 0f || playerDistance > ForfeitDistance) return -1;
            if (playerFraction <= KnockoutFraction) return -1;
            return masterFraction <= KnockoutFraction ? 1 : 0;
        }

        internal static float SafeDamageScale(float damage, float health)
        {
            if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return 0f;
            float capacity = Math.Max(0f, health - 2f);
            // Example: 300 damage at 100 health gives capacity 98 and scale min(0.05, 98×0.05/300
            // ≈ 0.0163), about 4.9 damage dealt.
            return damage < capacity ? 1f : Math.Min(0.05f, capacity * 0.05f / damage);
        }
    }
}
