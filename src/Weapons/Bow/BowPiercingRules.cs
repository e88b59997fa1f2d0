/*
 * Fixed tuning values and pure checks for the rank-1 bow fan ability. Evaluate uses the same check
 * order as BowGodRules: invalid input, then already prepared, then rank, then cooldown, then
 * stamina.
 */
using System;
using HitData = global::HitData;

namespace PRIRONOR.Weapons.Bow
{
  internal enum BowPiercingAvailability
  {
    Ready, NotLearned, Cooldown, InsufficientStamina, InvalidState, AlreadyPrepared
  }

  internal static class BowPiercingRules
  {
    internal const int RequiredRank = 1;
    internal const float StaminaCost = 15f;
    internal const double CooldownSeconds = 6;
    internal const float DamageMultiplier = .4f;
    internal const float Range = 12f;
    internal const float LineWidth = 1f;
    internal const float PushForce = 70f;
    internal const float StaggerMultiplier = 1.5f;
    internal const int MaximumExtraRanks = 9;

    internal static double Cooldown(int rank) { return BowMasteryRules.Cooldown(CooldownSeconds, rank, 0d); }

    internal static BowPiercingAvailability Evaluate(int rank, float stamina, double now, double availableAt, bool prepared)
    {
      if (rank < 0 || !isFinite(stamina) || stamina < 0f || !isFinite(now)
        || !isFinite(availableAt) || now < 0 || availableAt < 0) return BowPiercingAvailability.InvalidState;
      if (prepared) return BowPiercingAvailability.AlreadyPrepared;
      if (rank < RequiredRank) return BowPiercingAvailability.NotLearned;
      if (now < availableAt) return BowPiercingAvailability.Cooldown;
      return stamina >= StaminaCost ? BowPiercingAvailability.Ready : BowPiercingAvailability.InsufficientStamina;
    }

    internal static float RankMultiplier(int rank) { return BowShotRules.RankScale(rank, RequiredRank, .08f); }
    internal static float TensionMultiplier(float projectileSpeed, float maximumSpeed)
    { return BowShotRules.Tension(projectileSpeed, maximumSpeed); }

    /// <summary>
    /// Cone test in the shot's frame: along is the distance ahead of the origin, and perpendicular
    /// is the distance off the line. A target passes if it is ahead, no farther than 12 plus its
    /// radius, and its offset fits within .7 × along plus its radius. A target 10 ahead with radius
    /// .5 passes up to 7.5 off the line; one at 1 ahead passes only up to 1.2. Any non-finite
    /// value, a negative offset or radius, or an along of zero or less fails.
    /// </summary>
    internal static bool InFan(float along, float perpendicular, float targetRadius)
    {
      return isFinite(along) && isFinite(perpendicular) && isFinite(targetRadius) && perpendicular >= 0
        && targetRadius >= 0 && along > 0 && along <= Range + targetRadius && perpendicular <= along * .7f + targetRadius;
    }

    private static bool isFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    private static bool isFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
  }
}
