/*
 * Holds fixed tuning values and pure checks for the rank-4 bow ability, and keeps no state of its
 * own.
 */
using System;
namespace PRIRONOR.Weapons.Bow
{
  internal enum BowGodAvailability
  {
    Ready, NotLearned, Cooldown, InsufficientStamina, InvalidState, AlreadyPrepared
  }

  internal static class BowGodRules
  {
    internal const int RequiredRank = 4;
    internal const float StaminaCost = 40f;
    internal const float NpcChargeSeconds = 2f;
    internal const double CooldownSeconds = 16;
    internal const float DamageMultiplier = 3f;
    internal const float Range = 120f;
    internal const float LineWidth = 1.6f;
    internal const float PushForce = 40f;
    internal const float StaggerMultiplier = 4f;
    internal const int MaximumExtraRanks = 6;
    internal const float DamageRetentionPerTarget = .82f;
    internal const float MinimumDamageFraction = .10f;
    internal const float ForestChopDamage = 1000f;
    internal const int ForestToolTier = 10;

    /// <summary>
    /// Cooldown scaling by rank is delegated, using a 16 s base.
    /// </summary>
    internal static double Cooldown(int rank) { return BowMasteryRules.Cooldown(CooldownSeconds, rank, 0d); }
    /// <summary>
    /// Returns the damage kept after piercing targets: .82 to the power of the count, floored at
    /// .10. One target leaves .82 and two leave .6724; from the twelfth target (.82^12 ≈ .092) the
    /// floor applies. A count of zero or less keeps full damage.
    /// </summary>
    internal static float AttenuationFor(int pierced)
    {
      if (pierced <= 0) return 1f;
      return Math.Max(MinimumDamageFraction, (float)Math.Pow(DamageRetentionPerTarget, pierced));
    }

    /// <summary>
    /// The checks run in a fixed order. Any negative rank, stamina or time, or any NaN or infinite
    /// value, returns InvalidState first. After that come already prepared, then rank, then
    /// cooldown, and stamina last, so a player who is low on stamina still sees Cooldown.
    /// </summary>
    internal static BowGodAvailability Evaluate(int rank, float stamina, double now, double availableAt, bool prepared)
    {
      if (rank < 0 || !isFinite(stamina) || stamina < 0f || !isFinite(now)
        || !isFinite(availableAt) || now < 0 || availableAt < 0) return BowGodAvailability.InvalidState;
      if (prepared) return BowGodAvailability.AlreadyPrepared;
      if (rank < RequiredRank) return BowGodAvailability.NotLearned;
      if (now < availableAt) return BowGodAvailability.Cooldown;
      return stamina >= StaminaCost
        ? BowGodAvailability.Ready : BowGodAvailability.InsufficientStamina;
    }

    internal static float RankMultiplier(int rank) { return BowShotRules.RankScale(rank, RequiredRank, .08f); }
    internal static float TensionMultiplier(float projectileSpeed, float maximumSpeed)
    { return BowShotRules.Tension(projectileSpeed, maximumSpeed); }

    private static bool isFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    private static bool isFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
  }
}
