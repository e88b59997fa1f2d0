/*
 * Does the capacity arithmetic for a minor shield. The capacity is 100 times a positive power
 * multiplier, and each hit absorbs up to what remains. Capacity never drops below zero, and
 * non-finite inputs count as zero.
 */
using System;

namespace PRIRONOR.Magic.Definitions;

public static class MagicBarrierRules
{
    public const float MinorShieldBaseCapacity = 100f;

    public static float CalculateMinorShieldCapacity(float powerMultiplier)
    {
        if (!IsPositiveFinite(powerMultiplier)) return 0f;
        // Example: a multiplier of 1.5 gives 150. A product that overflows to infinity gives 0.
        float capacity = MinorShieldBaseCapacity * powerMultiplier;
        return IsPositiveFinite(capacity) ? capacity : 0f;
    }

    public static float CalculateAbsorbedDamage(float remainingCapacity, float incomingDamage)
    {
        return IsPositiveFinite(remainingCapacity) && IsPositiveFinite(incomingDamage)
            ? Math.Min(remainingCapacity, incomingDamage) : 0f;
    }

    public static float CalculateRemainingCapacity(float remainingCapacity, float absorbedDamage)
    {
        if (!IsPositiveFinite(remainingCapacity)) return 0f;
        // A zero, negative or NaN absorbed amount leaves the capacity unchanged instead of
        // clearing it.
        if (!IsPositiveFinite(absorbedDamage)) return remainingCapacity;
        float remaining = remainingCapacity - absorbedDamage;
        return remaining > 0f ? remaining : 0f;
    }

    /// <summary>
    /// Only a strictly negative facingDot blocks. A dot of exactly zero lets the ranged hit
    /// through.
    /// </summary>
    public static bool ShouldBlockRangedHit(bool isRanged, float facingDot, float incomingDamage) =>
        isRanged && facingDot < 0f && IsPositiveFinite(incomingDamage);

    private static bool IsPositiveFinite(float value) =>
        value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
}
