/*
 * Shared scaling formulas that keep techniques consistent: charge counts, damage, flight and ring
 * reach, thrust distance, lightning strike count, charge cost sharing, and hit-volume tests. Every
 * rank-based formula clamps rank to 0..6 first, so higher ranks add nothing here.
 */
using System;

namespace PRIRONOR.Weapons.Techniques.Rules
{
    internal static class TechniqueParityRules
    {
        internal static int AttackCharges(string id, int rank)
        {
            rank = Math.Max(0, Math.Min(6, rank));
            // north_wrath gets 3 + rank/3 charges (3 to 5). Other techniques get 3 + rank up to 8
            // at rank 5, then jump to 10 at rank 6.
            return id == "north_wrath" ? 3 + rank / 3 : rank < 6 ? 3 + rank : 10;
        }
        internal static float Damage(float multiplier, int rank, int requiredRank, float skill)
        {
            // Three factors multiply together: rank past the requirement, general mastery and
            // skill. Multiplier 1, rank 4, required 2, skill .5 gives 1 × 1.2 × 1.32 × .8 =
            // 1.2672.
            return multiplier * (1f + .1f * Extra(rank, requiredRank)) *
                   MasteryPower(rank) * (.6f + .4f * Skill(skill));
        }
        internal static float MasteryPower(int rank)
        {
            return 1f + .08f * Math.Max(0, Math.Min(6, rank));
        }
        internal static float FlightRange(float range, int rank, int requiredRank)
        {
            return range + .5f * Extra(rank, requiredRank);
        }
        internal static float RingRadius(float range, int rank, int requiredRank,
                                         float skill)
        {
            return range * (1f + .1f * Extra(rank, requiredRank) + .3f * Skill(skill));
        }
        internal static float ThrustDistance(int rank)
        {
            // Thrust distance scales from rank 2: rank 6 gives 6 + 1.5 × 4 = 12.
            return 6f + 1.5f * Extra(rank, 2);
        }
        internal static int LightningCount(float range)
        {
            // About one strike per 3 units of range, held to 3..7; range 12 gives 4.
            return Math.Max(3, Math.Min(7, (int)Math.Round(range / 3f)));
        }
        internal static bool Intact(float health, float maximum)
        {
            // Health within 0.1% of the maximum counts as full; a zero or negative maximum is
            // never intact.
            return maximum > 0f && health >= maximum * .999f;
        }
        internal static bool InSphere(float x, float y, float z, float radius,
                                      float targetRadius)
        {
            float max = radius + targetRadius;
            return radius > 0f && targetRadius >= 0f &&
                   x * x + y * y + z * z <= max * max;
        }
        internal static bool InRing(float x, float y, float z, float radius,
                                    float targetRadius, bool dome)
        {
            float max = radius + targetRadius;
            // Horizontal reach is tested first. A dome then allows height from max + 4 below to
            // max above, while a flat ring allows only ±2.5.
            if (x * x + z * z > max * max) return false;
            return dome ? y <= max && y >= -(max + 4f) : Math.Abs(y) <= 2.5f;
        }
        internal static float ChargeCostFactor(int maxCharges)
        {
            // With more than 3 charges each charge costs 3/max, so all charges together cost what
            // 3 would. For example, 10 charges cost .3 each.
            return maxCharges > 3 ? 3f / maxCharges : 1f;
        }
        internal static float HitCostFactor(bool perHit, int maxCharges)
        {
            return perHit ? ChargeCostFactor(maxCharges) : 1f;
        }
        private static int Extra(int rank, int required)
        {
            return Math.Max(0, Math.Min(6, rank) - required);
        }
        private static float Skill(float value)
        {
            return float.IsNaN(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        }
    }
}
