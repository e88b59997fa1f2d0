/*
 * Tracks blood charges built from confirmed physical hits. Each valid hit adds a charge and banks
 * its damage in a reserve. The tenth hit returns the whole reserve and resets both, and Pay draws
 * from the reserve in between.
 */
using System;

namespace PRIRONOR.Weapons.Bleeding
{
    internal sealed class BloodChargeRules
    {
        internal const int Maximum = 10;
        internal const float LifetimeSeconds = 7f;
        internal const float RelentlessCriticalMultiplier = 2.5f;

        /// <summary>
        /// Charges == 9 means the coming contact is the tenth, the one that releases the reserve.
        /// </summary>
        internal float NextMultiplier(bool relentlessActive)
            => relentlessActive && Charges == 9 ? RelentlessCriticalMultiplier : 1f;

        internal int Charges { get; private set; }
        internal float Reserve { get; private set; }
        internal float LastDamage { get; private set; }

        internal float Contact(float confirmedPhysicalDamage)
        {
            // Rejected input adds no charge, and the sum check keeps the reserve finite.
            if (!Finite(confirmedPhysicalDamage) || confirmedPhysicalDamage <= 0f || !Finite(Reserve + confirmedPhysicalDamage)) return 0f;
            Charges++;
            LastDamage = confirmedPhysicalDamage;
            Reserve += confirmedPhysicalDamage;
            if (Charges < Maximum) return 0f;

            float sum = Reserve;
            Charges = 0;
            Reserve = 0f;
            return sum;
        }

        internal float Pay(float requested)
        {
            if (!Finite(requested) || requested <= 0f) return 0f;
            // Paying lowers what the tenth hit later releases.
            float paid = Math.Min(Reserve, requested);
            Reserve -= paid;
            return paid;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
