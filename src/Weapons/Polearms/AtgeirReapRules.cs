/*
 * Holds the availability and scaling rules for the atgeir reap art; AtgeirReapRuntime feeds them
 * live player state. Evaluate ranks the reasons a reap cannot start. The three scaling helpers
 * pass RequiredRank to AtgeirArtRules, so each formula is measured from rank 4.
 */
namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirReapRules
    {
        internal const string ActionId = "atgeir_reap";
        internal const int RequiredRank = 4;
        internal const float StaminaCost = 32f;
        internal const double CooldownSeconds = 0d;
        internal const int PulseCount = 4;
        internal const float StepDistance = 1.75f;
        internal const float BaseRange = 3.2f;
        internal const float BaseDamageMultiplier = 0.6f;
        internal const float Knockback = 20f;
        internal const float Stagger = 1.5f;

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: wrong weapon, non-finite or
        /// negative input, rank below 4, cooldown, then stamina. For example, rank 3 with 0 stamina
        /// reports NotLearned. With now 10 and availableAt 12 it reports Cooldown even at full
        /// stamina. Stamina of exactly 32 counts as enough.
        /// </summary>
        internal static AtgeirReapAvailability Evaluate(
            bool polearmEquipped, int rank, float stamina, double now, double availableAt)
        {
            if (!polearmEquipped)
            {
                return AtgeirReapAvailability.WrongWeapon;
            }
            if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) ||
                now < 0d || availableAt < 0d || rank < 0)
            {
                return AtgeirReapAvailability.InvalidState;
            }
            if (rank < RequiredRank)
            {
                return AtgeirReapAvailability.NotLearned;
            }
            if (now < availableAt)
            {
                return AtgeirReapAvailability.Cooldown;
            }
            return stamina >= StaminaCost ? AtgeirReapAvailability.Ready : AtgeirReapAvailability.InsufficientStamina;
        }

        internal static int ExcessRank(int rank)
        {
            return AtgeirArtRules.ExcessRank(rank, RequiredRank);
        }

        internal static float Range(int rank)
        {
            return AtgeirArtRules.Reach(BaseRange, rank, RequiredRank);
        }

        internal static float DamageMultiplier(int rank, float skillFactor)
        {
            return AtgeirArtRules.Damage(BaseDamageMultiplier, rank, RequiredRank, skillFactor);
        }

        /// <summary>
        /// NaN and infinities fail this check, which Evaluate turns into InvalidState.
        /// </summary>
        private static bool Finite(float value)
        {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }

        private static bool Finite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }
    }
}
