/*
 * Computes mana capacity and regeneration and tracks a mana pool. ManaRules holds the formulas:
 * max mana adds a base of 50, per-rank amounts, intelligence and a staff bonus, with a floor of
 * 10. Regeneration is a flat rate plus a share of max mana. ManaState keeps current and max mana,
 * recomputes regen whenever the maximum changes, and sends ticks and spending through ManaRules.
 */
using System;

namespace PRIRONOR.Magic.Resources
{
    public static class ManaRules
    {
        /// <summary>
        /// Mana granted by each rank, starting from the first. Ranks beyond the table add nothing
        /// more.
        /// </summary>
        private static readonly float[] ManaByRank = { 35f, 35f, 35f, 35f, 90f, 95f };
        public const float BaseMana = 50f;

        // Regeneration: 2.5 + 1.5% of max mana, per second.
        public const float BaseRegenPerSecond = 2.5f;
        public const float RegenPercentOfMax = 0.015f;

        public static float RankMana(int rank)
        {
            if (rank <= 0) return 0f;
            float total = 0f;
            // Sums the first rank entries: rank 3 gives 105, rank 5 gives 230, and rank 8 stops at
            // the six entries for 325.
            int limit = Math.Min(rank, ManaByRank.Length);
            for (int i = 0; i < limit; i++) total += ManaByRank[i];
            return total;
        }

        public static float CalculateMaxMana(int totalMagicRank, float intelligenceLevel = 0f, float staffBonus = 0f)
        {
            if (totalMagicRank < 0) totalMagicRank = 0;
            if (intelligenceLevel < 0f) intelligenceLevel = 0f;
            float rankMana = RankMana(totalMagicRank);

            // Intelligence contributes 1.5 mana per point.
            float intelligenceMana = intelligenceLevel * 1.5f;

            // The staff bonus is not clamped, so a negative bonus can drop the total to the 10
            // floor. For example, rank 2 with 20 intelligence gives 50 + 70 + 30 = 150.
            float maximum = BaseMana + rankMana + intelligenceMana + staffBonus;
            return maximum < 10f ? 10f : maximum;
        }

        public static float CalculateRegenRate(float maxMana, float staffRegenMultiplier = 1f)
        {
            if (maxMana < 10f) maxMana = 10f;
            if (staffRegenMultiplier < 0.1f) staffRegenMultiplier = 0.1f;
            // For example, a max of 150 gives 2.5 + 2.25 = 4.75 per second before the staff
            // multiplier, which has a floor of 0.1.
            return (BaseRegenPerSecond + (maxMana * RegenPercentOfMax)) * staffRegenMultiplier;
        }

        public static float EitrRegenMultiplier(float currentMultiplier, float vanillaRate, float maxMana)
        {
            if (vanillaRate <= 0.01f || float.IsNaN(vanillaRate) || float.IsInfinity(vanillaRate)) return currentMultiplier;
            // Scales the current multiplier so the effective regen matches this rate: multiplier
            // 1, vanilla rate 2 and max 150 give 4.75 / 2 = 2.375. Near-zero or non-finite vanilla
            // rates leave the multiplier unchanged rather than being divided by.
            return currentMultiplier * CalculateRegenRate(maxMana) / vanillaRate;
        }

        public static bool CanCast(float currentMana, float cost) => cost <= 0f || currentMana >= cost;

        public static bool TryConsume(ref float currentMana, float cost)
        {
            if (cost <= 0f) return true;
            if (currentMana < cost) return false;
            currentMana -= cost;
            return true;
        }

        public static void TickRegen(ref float currentMana, float maxMana, float regenRate, float deltaTime)
        {
            // Nothing changes when time has not advanced or the pool is already full. Otherwise
            // the result is capped at the maximum.
            if (deltaTime <= 0f || currentMana >= maxMana) return;
            currentMana += regenRate * deltaTime;
            if (currentMana > maxMana) currentMana = maxMana;
        }
    }

    public sealed class ManaState : IManaResource
    {
        public ManaState(float initialMaxMana = 100f)
        {
            SetMaxMana(initialMaxMana, fill: true);
        }

        public float CurrentMana { get; private set; }
        public float MaxMana { get; private set; }
        public float BaseMaximumMana => MaxMana;
        public float RegenRate { get; private set; }
        public bool IsTransactionalPayment => false;

        public void SetMaxMana(float newMax, bool fill = false)
        {
            // Enforce a minimum value of 10 to prevent errors and negative values.
            if (newMax < 10f)
            {
                newMax = 10f;
            }
            MaxMana = newMax;

            RegenRate = ManaRules.CalculateRegenRate(MaxMana);
            
            // Lowering the max clips current mana. Raising it leaves current mana as it is unless
            // fill is set.
            if (fill || CurrentMana > MaxMana)
            {
                CurrentMana = MaxMana;
            }
        }

        public void Tick(float deltaTime)
        {
            // A property cannot be passed by ref, so current mana goes through a local.
            float c = CurrentMana;
            ManaRules.TickRegen(ref c, MaxMana, RegenRate, deltaTime);
            CurrentMana = c;
        }

        public bool TryConsume(float cost)
        {
            float c = CurrentMana;
            bool ok = ManaRules.TryConsume(ref c, cost);
            // A failed payment leaves current mana unchanged.
            if (ok) CurrentMana = c;
            return ok;
        }

        public void Restore(float amount)
        {
            if (amount <= 0) return;
            CurrentMana += amount;
            if (CurrentMana > MaxMana) CurrentMana = MaxMana;
        }

        public void Reset(float maxMana)
        {
            SetMaxMana(maxMana, fill: true);
        }
    }
}
