using System;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>Bounded reusable stamina reserve for an NPC acting as its own technique user.</summary>
    public sealed class NpcStaminaReserve
    {
        private int _rank = int.MinValue;     // sentinel so the FIRST SetRank always seeds (full reserve)
        private float _lastAdvance = -1f;

        public float Max { get; private set; }
        public float Current { get; private set; }

        /// <summary>
        /// Rank is clamped to 0..7: Max ranges from 100 to 275; e.g. rank 4 gives 200.
        /// </summary>
        public static float MaxFor(int rank) => 100f + 25f * Math.Max(0, Math.Min(7, rank));
        /// <summary>
        /// E.g. a 200 max regenerates 14 per second.
        /// </summary>
        public static float RegenFor(float max) => 6f + 0.04f * max;

        /// <summary>Refill by time elapsed since the last advance (capped at Max), then apply the rank.
        /// The first call only records the time.</summary>
        public void AdvanceTo(int rank, float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f) return;
            // Regen runs at the old rank before SetRank, matching the mana pool.
            if (_lastAdvance >= 0f && now > _lastAdvance) Tick(now - _lastAdvance);
            SetRank(rank);
            _lastAdvance = now;
        }

        public void SetRank(int rank)
        {
            if (rank == _rank) return;
            bool first = _rank == int.MinValue;
            _rank = rank;
            Max = MaxFor(rank);
            // A promotion leaves Current as is; only a lower Max clamps it.
            if (first || Current > Max) Current = Max;   // initial learner is full; a real de-rank clamps
        }

        public void Tick(float dt)
        {
            if (dt <= 0f) return;
            Current = Math.Min(Max, Current + RegenFor(Max) * dt);
        }

        /// <summary>
        /// A free or negative cost is always affordable, even on an empty reserve.
        /// </summary>
        public bool CanSpend(float cost) => cost <= 0f || Current >= cost;

        public bool TrySpend(float cost)
        {
            if (!CanSpend(cost)) return false;
            // A zero or negative cost never adds stamina back.
            if (cost > 0f) Current -= cost;
            return true;
        }
    }
}
