/*
 * Holds the constants and pure checks for a life-transfer spell: the link share, a four-pulse
 * drain, the range, link duration by rank, a lease read from a millisecond expiry, pulse ordering
 * by token, and healing. Any NaN, infinite or non-positive input yields zero or false instead of
 * an error.
 */
using System;

namespace PRIRONOR.Magic.Definitions;

internal static class LifeTransferRules
{
    internal const float LinkShare = 0.25f;
    internal const float DrainDamage = 24f;
    internal const int DrainPulses = 4;
    internal const float Range = 15f;
    internal const float AimThreshold = 2f;

    internal static float MaximumDrainPower => MagicPowerRules.SchoolPower(6) *
        1.6f * MagicSpellMasteryRules.PowerMultiplier(1f) *
        MagicAffinityRules.PowerMultiplier(5) * 1.25f;

    /// <summary>
    /// Rank is clamped to 0..6. Ranks 0 to 2 give 20 s, and each rank above 2 adds 2 s, so rank 4
    /// gives 24 s and rank 6 reaches the 28 s cap.
    /// </summary>
    internal static float LinkDuration(int rank) =>
        Math.Min(28f,
            20f + 2f * Math.Max(0, Math.Max(0, Math.Min(6, rank)) - 2));

    internal static float RemainingLease(long expiryMilliseconds, double now)
    {
        // The 28.1 s ceiling sits just above the 28 s longest link that LinkDuration can give.
        double remaining = expiryMilliseconds / 1000d - now;
        return !double.IsNaN(remaining) && !double.IsInfinity(remaining) &&
               remaining > 0d && remaining <= 28.1d ? (float)remaining : 0f;
    }

    internal static bool FinitePositive(float value) =>
        value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Accepts only an increasing pulse sequence within a drain generation.</summary>
    internal static bool AcceptPulse(long previousToken, int previousPulse,
        float nextAllowed, long token, int pulse, float now) =>
        token > 0L && pulse >= 1 && pulse <= DrainPulses && now >= nextAllowed &&
        token >= previousToken && (token != previousToken || pulse > previousPulse);

    internal static float Healing(float lostHealth, float power, float missingHealth)
    {
        if (!FinitePositive(lostHealth) || !FinitePositive(power) || !FinitePositive(missingHealth))
        {
            return 0f;
        }
        // Worked example: with lost 40, power 2 and missing 50, the result is min(50, min(14, 24))
        // = 14.
        return Math.Min(missingHealth, Math.Min(lostHealth * 0.35f, 12f * power));
    }
}
