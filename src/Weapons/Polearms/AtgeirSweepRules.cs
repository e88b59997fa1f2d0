/*
 * Holds the availability and scaling rules for the atgeir sweep art; AtgeirSweepRuntime feeds them
 * live player state. Like the reap rules, Evaluate ranks the failure reasons, and each scaling
 * formula is measured from RequiredRank, here rank 1.
 */
namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirSweepRules
    {
        internal const string ActionId = "atgeir_sweep";
        internal const int RequiredRank = 1;
        internal const float StaminaCost = 22f;
        internal const double CooldownSeconds = 0d;
        internal const float BaseRange = 4.5f;
        /// <summary>
        /// Mathf.Cos of 120 degrees is -0.5, so targets up to 120 degrees either side of facing
        /// pass the angle test, a 240 degree arc in total.
        /// </summary>
        internal const float HalfAngleDegrees = 120f;
        internal const float BaseDamageMultiplier = 0.55f;
        internal const int PassCount = 2;
        internal const float ReturnDelaySeconds = 0.28f;
        internal const float Knockback = 30f;
        internal const float Stagger = 2f;

        /// <summary>
        /// The first failure wins, in this order: weapon, invalid numbers, rank, cooldown, stamina.
        /// Rank 0 with a polearm reports NotLearned. Rank 1 with 21 stamina after the cooldown
        /// reports InsufficientStamina, while 22 is enough.
        /// </summary>
        internal static AtgeirSweepAvailability Evaluate(
            bool polearmEquipped, int rank, float stamina, double now, double availableAt)
        {
            if (!polearmEquipped)
            {
                return AtgeirSweepAvailability.WrongWeapon;
            }
            if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) ||
                now < 0d || availableAt < 0d || rank < 0)
            {
                return AtgeirSweepAvailability.InvalidState;
            }
            if (rank < RequiredRank)
            {
                return AtgeirSweepAvailability.NotLearned;
            }
            if (now < availableAt)
            {
                return AtgeirSweepAvailability.Cooldown;
            }
            return stamina >= StaminaCost ? AtgeirSweepAvailability.Ready : AtgeirSweepAvailability.InsufficientStamina;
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
