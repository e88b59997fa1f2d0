/*
 * Turns a sword rank into damage multipliers and situational bonuses. Each is interpolated
 * linearly from a beginner value at rank 0 to a saint value at rank 3 and a god value at rank 6.
 * Ranks are clamped to 0..6, so rank 7 scores as 6.
 */
using System;

namespace PRIRONOR.Weapons.Progression
{
    internal static class SwordCombatRules
    {
        internal static float EmpoweredMultiplier(float bonus, bool active)
        {
            if (float.IsNaN(bonus) || float.IsInfinity(bonus) || bonus < 0)
            {
                bonus = 0;
            }
            // An invalid or negative bonus counts as 0, and active adds 25%: bonus 0.2 while
            // active gives 1.2 * 1.25 = 1.5.
            return (1f + bonus) * (active ? 1.25f : 1f);
        }

        internal static float DamageMultiplier(int rank, bool firstHit, bool running)
        {
            int clamped = Math.Max(0, Math.Min(6, rank));
            float bonus = 0.025f * clamped;
            if (firstHit)
            {
                bonus += Scale(clamped, 0.05f, 0.12f, 0.20f);
            }
            if (running)
            {
                bonus += Scale(clamped, 0f, 0.05f, 0.10f);
            }
            // For example, rank 6 on a running first hit gives 0.15 + 0.20 + 0.10, a multiplier of
            // 1.45.
            return 1f + bonus;
        }

        internal static float WaterCounterBonus(int rank)
        {
            return Scale(Math.Max(0, Math.Min(6, rank)), 0.10f, 0.40f, 0.70f);
        }

        internal static float NorthBackstabBonus(int rank)
        {
            return Scale(Math.Max(0, Math.Min(6, rank)), 0.05f, 0.20f, 0.35f);
        }

        internal static float StaggeredBonus(int rank)
        {
            int clamped = Math.Max(0, Math.Min(6, rank));
            return Scale(clamped, 0.05f, 0.12f, 0.20f) + (clamped >= 6 ? 0.15f : 0f);
        }

        private static float Scale(int rank, float beginner, float saint, float god)
        {
            // For example, rank 2 between 0.05 and 0.12 gives 0.05 + 0.07 * 2 / 3 ≈ 0.097.
            return rank <= 3 ? beginner + (saint - beginner) * rank / 3f :
                saint + (god - saint) * (rank - 3) / (float)(6 - 3);
        }
    }
}
