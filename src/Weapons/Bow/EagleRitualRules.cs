/*
 * Holds the eagle's pose curves and cast rules. The curves clamp progress to 0..1, treating NaN as
 * 0, and ease with smoothstep. Fold rises over the first 28% and falls over the last 28%. Strike
 * rises over the last 28%, and RecoveryStrike falls over the first 45%. BowEagleRules.Evaluate
 * refuses with InvalidState for bad inputs or an eagle already running. It then checks rank 4, the
 * cooldown and 40 stamina, in that order.
 */
using System;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;

internal static class BowEaglePoseRules
{
    /// <summary>
    /// Progress 0.14 gives Smooth(0.5) = 0.5, and 0.5 gives 1 − Smooth(negative → 0) = 1, so the
    /// wings stay folded through the middle.
    /// </summary>
    internal static float Fold(float progress) { float value = Unit(progress); return value < 0.28f ? Smooth(value / 0.28f) : 1f - Smooth((value - 0.72f) / 0.28f); }
    internal static float Strike(float progress) => Smooth((Unit(progress) - 0.72f) / 0.28f);
    internal static float RecoveryStrike(float progress) => 1f - Smooth(Unit(progress) / 0.45f);
    /// <summary>
    /// Smoothstep 3x² − 2x³ on the clamped value; for example, 0.5 gives 0.25 × 2 = 0.5, and both
    /// ends have zero slope.
    /// </summary>
    private static float Smooth(float value) { float clamped = Unit(value); return clamped * clamped * (3f - 2f * clamped); }
    private static float Unit(float value) => float.IsNaN(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
}

internal static class BowEagleRules
{
    internal const int RequiredRank = 4;
    internal const float StaminaCost = 40f;
    internal const double CooldownSeconds = 120.0;
    internal const float DurationSeconds = 60f;
    internal const float DiveIntervalSeconds = 5f;
    internal const float DiveSeconds = 0.55f;
    internal const float Range = 22f;
    internal const float HitTolerance = 3.5f;
    internal const float DamageMultiplier = 1.20f;
    internal const float PushForce = 12f;
    internal const float StaggerMultiplier = 1.40f;
    internal const float RankStep = 0.06f;

    internal static BowRetreatAvailability Evaluate(int rank, float stamina, double now, double availableAt, bool active)
    {
        // An active eagle counts as InvalidState, which is checked before rank, cooldown or
        // stamina.
        if (rank < 0 || !BowRetreatRules.IsFinite(stamina) || stamina < 0f || !BowRetreatRules.IsFinite(now) || !BowRetreatRules.IsFinite(availableAt) || now < 0.0 || availableAt < 0.0 || active) return BowRetreatAvailability.InvalidState;
        if (rank < RequiredRank) return BowRetreatAvailability.NotLearned;
        if (now < availableAt) return BowRetreatAvailability.Cooldown;
        return stamina < StaminaCost ? BowRetreatAvailability.InsufficientStamina : BowRetreatAvailability.Ready;
    }
    /// <summary>
    /// Rank scaling reuses the shared bow-shot rule with rank 4 as the base and a step of 0.06.
    /// </summary>
    internal static float RankMultiplier(int rank) => BowShotRules.RankScale(rank, RequiredRank, RankStep);
    internal static float SkillMultiplier(float skillFactor) => BowShotRules.SkillScale(skillFactor);
    internal static double Cooldown(int rank) => BowMasteryRules.Cooldown(CooldownSeconds, rank);
}
