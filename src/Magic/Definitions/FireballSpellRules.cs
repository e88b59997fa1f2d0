/*
 * Fireball numbers and color stages. FireballSpellRules forwards payload power and charge costs to
 * MagicChargeRules, so target choice and the projectile use the same formulas. FireballStageRules
 * keeps a profile table in which each stage needs a minimum rank and paid charge; Resolve, Maximum
 * and NextUnlock walk it from index 1 and stop at the first unmet requirement. Color then indexes
 * the table by the resolved stage, so the row order must match the FireballStage values.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    // One shared formula for target choice and for spell_proj_fire.
    public static class FireballSpellRules
    {
        public const string Id = "bola_fuego";
        public const float ManaCost = 9;
        public const float Cooldown = 2;
        public const float Blunt = 3;
        public const float Speed = 30;

        /// <summary>
        /// Recomputed on every read from the tier-0 base power.
        /// </summary>
        public static float Fire { get { return MagicPowerRules.Base(0) * 0.7f; } }

        public static float PayloadPower(float contextPower, float charge)
        {
            // Scales the context power by MagicChargeRules' fireball charge bonus.
            return contextPower * MagicChargeRules.FireballChargeBonus(charge);
        }
        public static float ChargeSeconds(float charge) { return MagicChargeRules.ChargeSeconds(charge); }
        public static float Investment(float charge, float cost) { return MagicChargeRules.Investment(charge, cost); }
        public static float MinimumTotalCost(float charge, float cost) { return MagicChargeRules.MinimumTotalCost(charge, cost); }
        public static float HoldManaPerSecond(float cost) { return MagicChargeRules.HoldManaPerSecond(cost); }
    }

    public static class FireballStageRules
    {
        private struct StageProfile
        {
            internal FireballStage Stage;
            internal int RequiredRank;
            internal float RequiredCharge;
            internal float Red, Green, Blue;

            internal StageProfile(FireballStage stage, int requiredRank, float requiredCharge,
                float red, float green, float blue)
            {
                Stage = stage;
                RequiredRank = requiredRank;
                RequiredCharge = requiredCharge;
                Red = red;
                Green = green;
                Blue = blue;
            }
        }

        /// <summary>
        /// Rows must stay ordered by stage value, with non-decreasing requirements. The walks stop
        /// at the first unmet row, and Color and MinimumCharge index this array by the cast stage.
        /// </summary>
        private static readonly StageProfile[] Profiles = new StageProfile[]
        {
            new StageProfile(FireballStage.Orange, 0, 1, 1, 0.45f, 0.1f),
            new StageProfile(FireballStage.Blue, 2, 2.5f, 0.25f, 0.45f, 1),
            new StageProfile(FireballStage.Purple, 4, 4, 0.62f, 0.25f, 1)
        };

        public static FireballStage Resolve(int rank, float paidCharge)
        {
            int clampedRank = ClampRank(rank);
            float charge = NormalizeCharge(paidCharge, clampedRank);
            FireballStage result = FireballStage.Orange;
            // Starts at 1 because Orange in row 0 is the fallback. Rank 1 stays Orange whatever
            // the charge, since Blue needs rank 2; rank 5 with a normalized charge of 3 resolves
            // to Blue, since Purple needs a charge of 4.
            for (int index = 1; index < Profiles.Length; index++)
            {
                StageProfile profile = Profiles[index];
                if (clampedRank < profile.RequiredRank || charge < profile.RequiredCharge) break;
                result = profile.Stage;
            }
            return result;
        }

        public static float MinimumCharge(FireballStage stage)
        {
            // Out-of-range stage values clamp to the first or last row.
            int index = Math.Max(0, Math.Min(Profiles.Length - 1, (int)stage));
            return Profiles[index].RequiredCharge;
        }

        public static FireballStage Maximum(int rank)
        {
            // Rank alone decides: ranks 2 and 3 reach Blue, and rank 4 or higher reaches Purple.
            int clampedRank = ClampRank(rank);
            FireballStage result = FireballStage.Orange;
            for (int index = 1; index < Profiles.Length; index++)
            {
                StageProfile profile = Profiles[index];
                if (clampedRank < profile.RequiredRank) break;
                result = profile.Stage;
            }
            return result;
        }

        public static bool NextUnlock(int rank, out FireballStage stage,
            out int requiredRank, out float requiredCharge)
        {
            int clampedRank = ClampRank(rank);
            for (int index = 1; index < Profiles.Length; index++)
            {
                StageProfile profile = Profiles[index];
                // Returns the first stage whose rank is not reached yet, with its requirements;
                // rank 3 reports Purple at rank 4 and charge 4. Once everything is unlocked, it
                // returns false with the top stage and zeros.
                if (clampedRank >= profile.RequiredRank) continue;
                stage = profile.Stage;
                requiredRank = profile.RequiredRank;
                requiredCharge = profile.RequiredCharge;
                return true;
            }
            stage = Maximum(clampedRank);
            requiredRank = 0;
            requiredCharge = 0;
            return false;
        }

        public static void Color(int rank, float paidCharge,
            out float red, out float green, out float blue)
        {
            // The resolved stage, cast to int, is used directly as the row index.
            StageProfile profile = Profiles[(int)Resolve(rank, paidCharge)];
            red = profile.Red;
            green = profile.Green;
            blue = profile.Blue;
        }

        private static float NormalizeCharge(float charge, int rank)
        {
            // A NaN or infinite charge counts as 1 and is then clamped to [1, MaxCharge(rank)].
            if (float.IsNaN(charge) || float.IsInfinity(charge)) charge = 1;
            return Math.Max(1, Math.Min(MagicChargeRules.MaxCharge(rank), charge));
        }
        /// <summary>
        /// Keeps ranks within 0..6.
        /// </summary>
        private static int ClampRank(int rank) { return rank < 0 ? 0 : rank > 6 ? 6 : rank; }
    }
}
