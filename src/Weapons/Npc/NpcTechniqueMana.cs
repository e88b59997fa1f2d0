using System;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>NPC-owned battle mana: a pure bounded resource that regenerates over time and is sized by rank.</summary>
    public sealed class NpcTechniqueMana
    {
        /// <summary>
        /// Share of the stamina spent on a technique that is also charged as mana, e.g. 30 stamina
        /// costs 6 mana.
        /// </summary>
        public const float CostShare = 0.2f;
        public const float MinimumCost = 2f;
        public const float MinimumToAct = 8f;

        public float Max { get; private set; }
        public float Current { get; private set; }

        private int _rank = int.MinValue;
        private float _lastAdvance = -1f;

        /// <summary>
        /// Rank is clamped to 0..7, so Max ranges from 50 (rank 0) to 295 (rank 7); e.g. rank 3
        /// gives 155.
        /// </summary>
        public static float MaxFor(int rank) => 50f + 35f * Math.Max(0, Math.Min(7, rank));
        /// <summary>
        /// Regen per second grows with the pool: a 155 max refills 6.65 per second.
        /// </summary>
        public static float RegenFor(float max) => 2f + 0.03f * max;
        /// <summary>20% of stamina spent, at least `MinimumCost`; free techniques cost no mana.</summary>
        public static float CostFor(float staminaSpent) => staminaSpent <= 0f ? 0f : Math.Max(MinimumCost, staminaSpent * CostShare);

        public void AdvanceTo(int rank, float now)
        {
            // A bad or negative clock is ignored outright, so neither the regen baseline nor the
            // rank changes.
            if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f) return;
            // Regen is applied at the old Max before any rank change, so a promotion doesn't
            // refill retroactively at the larger rate.
            if (_lastAdvance >= 0f && now > _lastAdvance) Current = Math.Min(Max, Current + RegenFor(Max) * (now - _lastAdvance));
            if (rank != _rank)
            {
                bool first = _rank == int.MinValue;
                _rank = rank;
                Max = MaxFor(rank);
                // A promotion keeps Current as is, so the extra capacity fills through regen.
                if (first || Current > Max) Current = Max;   // initial learner is full; de-rank clamps
            }
            _lastAdvance = now;
        }

        /// <summary>
        /// Starting a technique needs a floor above the minimum cost, so a nearly empty pool cannot
        /// open a new one.
        /// </summary>
        public bool CanAct => Current >= MinimumToAct;

        public void Spend(float cost) { if (cost > 0f) Current = Math.Max(0f, Current - cost); }
    }
}
