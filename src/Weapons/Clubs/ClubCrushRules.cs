/*
 * Holds the constants and pure checks for the crush art: whether a cast is allowed, how many waves
 * fire at a rank, how far each wave reaches and whether a target stands inside a wave's band.
 * ClubCrushRuntime calls Evaluate before casting. For each pulse it then uses WaveDistance and
 * InWave, and DamageMultiplier sets the hit strength.
 */
namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>Mastery rank 4. Club availability gates the action.</summary>
    internal static class ClubCrushRules
    {
        internal const string ActionId = "club_crush";
        internal const int RequiredRank = 4;
        internal const int PulseCount = 3;
        internal const float StaminaCost = 32f;
        internal const double CooldownSeconds = 0d;
        internal const double PulseIntervalSeconds = 0.18;
        internal const float BaseRadius = 2.4f;
        internal const float BaseWaveSpacing = 2.5f;
        internal const float BaseDamageMultiplier = 1.35f;
        internal const float Knockback = 25f;
        internal const float Stagger = 3f;

        /// <summary>
        /// Three waves at rank 4 or below, plus one for each rank above 4, capped at five. Rank is
        /// clamped to 7 first. Example: rank 5 gives 4 waves, and rank 6 gives 3 + 2 = 5.
        /// </summary>
        internal static int Waves(int rank)
        {
            return System.Math.Max(
                3,
                System.Math.Min(
                    5,
                    3 + System.Math.Max(0, System.Math.Min(7, rank) - 4)));
        }

        /// <summary>
        /// Requires every input to be finite. The forward component must be at least half the flat
        /// distance, which is a cone of about 60 degrees either side. The distance must fall
        /// between the previous radius and this radius, and both edges are widened by 1.5 plus the
        /// target's radius. A target near a boundary can therefore fall in two consecutive bands.
        /// At distance 0 the cone test passes, since 0 &gt;= 0.
        /// </summary>
        internal static bool InWave(float distance, float forward, float radius,
            float targetRadius, float previousRadius)
        {
            return IsFinite(distance) && IsFinite(forward) && IsFinite(radius)
                && IsFinite(previousRadius) && IsFinite(targetRadius)
                && distance >= 0f
                && radius >= previousRadius && previousRadius >= 0f
                && forward >= distance * 0.5f
                && distance <= radius + 1.5f + System.Math.Max(0f, targetRadius)
                && distance >= System.Math.Max(0f, previousRadius - 1.5f - System.Math.Max(0f, targetRadius));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: weapon, rank, clock sanity,
        /// cooldown, then stamina. For example, a player without a club gets WrongWeapon even when
        /// stamina is also short.
        /// </summary>
        internal static ClubCrushAvailability Evaluate(
            bool clubEquipped, int masteryRank, float stamina, double now, double availableAt)
        {
            if (!clubEquipped)
            {
                return ClubCrushAvailability.WrongWeapon;
            }
            if (masteryRank < RequiredRank)
            {
                return ClubCrushAvailability.NotLearned;
            }
            if (!IsFinite(now) || !IsFinite(availableAt))
            {
                return ClubCrushAvailability.InvalidState;
            }
            if (now < availableAt)
            {
                return ClubCrushAvailability.Cooldown;
            }
            // NaN stamina would fail the `<` comparison and slip through, so non-finite stamina is
            // rejected explicitly.
            if (!IsFinite(stamina) || stamina < StaminaCost)
            {
                return ClubCrushAvailability.InsufficientStamina;
            }
            return ClubCrushAvailability.Ready;
        }

        /// <summary>
        /// Pulse p starts from a distance of 2.5 × (p + 1) before reach scaling. With no excess
        /// rank, pulse 2 gives 7.5. A pulse outside 0..Waves(rank)-1 throws.
        /// </summary>
        internal static float WaveDistance(int pulse, int masteryRank)
        {
            if (pulse < 0 || pulse >= Waves(masteryRank))
            {
                throw new System.ArgumentOutOfRangeException(nameof(pulse));
            }
            return ClubArtScaleRules.Reach(BaseWaveSpacing * (pulse + 1), masteryRank, RequiredRank);
        }

        internal static float DamageMultiplier(int masteryRank, float skillFactor)
        {
            return ClubArtScaleRules.Damage(BaseDamageMultiplier, masteryRank, RequiredRank, skillFactor);
        }

        private static bool IsFinite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        private static bool IsFinite(float value)
        {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }
    }
}
