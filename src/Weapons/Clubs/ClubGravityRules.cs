/*
 * Holds the shared timing and radius constants and stateless formulas for the club gravity
 * abilities. Out-of-range inputs are clamped or return zero.
 */
using System;

namespace PRIRONOR.Weapons.Clubs;

internal static class ClubGravityRules
{
    internal const float RockLiftSeconds = 0.25f;
    internal const float PulseDuration = 1.05f;
    internal const float PullInterval = 1f;
    internal const float ExpandSeconds = 0.7f, ContractSeconds = 0.7f;
    internal const float LiftSeconds = 1.6f, ReleaseAt = 3f;
    internal const int PostureCharges = 1, ZonePulses = 4;
    internal const float ZoneRadius = 25f, BellRadius = 10f;

    internal static float PulseRadius(float elapsed, float maximum, bool inward)
    {
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || float.IsNaN(maximum) || float.IsInfinity(maximum) || maximum <= 0f) return 0f;
        // The ring holds still during the rock lift, then moves linearly until PulseDuration. With
        // maximum 10, an outward ring is 0 up to 0.25 s, 5 at 0.65 s and 10 from 1.05 s on, and an
        // inward ring mirrors this.
        var progress = Math.Max(0f, Math.Min(1f, (elapsed - RockLiftSeconds) / (PulseDuration - RockLiftSeconds)));
        return maximum * (inward ? 1f - progress : progress);
    }

    internal static int PullPulses(int rank) => 1;
    /// <summary>
    /// Power 1 gives 10 and power 10 gives 20, with power clamped to 1–10.
    /// </summary>
    internal static float ImpactRadius(int powerLevel) => BellRadius + BellRadius * (Math.Max(1, Math.Min(10, powerLevel)) - 1) / 9f;
    /// <summary>
    /// Rank 3 or below gives 5, rank 5 gives 12.5 and rank 7 gives 20.
    /// </summary>
    internal static float PostureRadius(int rank) => 5f + 15f * Math.Max(0, Math.Min(4, Math.Max(0, Math.Min(7, rank)) - 3)) / 4f;
    /// <summary>
    /// Rank 6 gives 6, rank 7 gives 8, rank 5 gives 4, and rank 3 or below gives 1.
    /// </summary>
    internal static int BellCharges(int rank) => Math.Max(1, Math.Min(8, 6 + 2 * (Math.Max(0, Math.Min(7, rank)) - 6)));
    /// <summary>
    /// Each enemy beyond the first adds 15%, so 3 enemies give 1.3.
    /// </summary>
    internal static float CrowdMultiplier(int enemies) => 1f + 0.15f * Math.Max(0, enemies - 1);

    internal static float BubbleRadius(float elapsed, float maximum)
    {
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || float.IsNaN(maximum) || float.IsInfinity(maximum) || maximum <= 0f || elapsed < 0f || elapsed >= ExpandSeconds + ContractSeconds) return 0f;
        // The bubble grows linearly over 0.7 s and shrinks over the next 0.7 s. Outside 0–1.4 s it
        // is 0.
        return maximum * (elapsed < ExpandSeconds ? elapsed / ExpandSeconds : 1f - (elapsed - ExpandSeconds) / ContractSeconds);
    }
}
