using System;

namespace PRIRONOR.SevenPowers.Orsted
{
    // Mana that is measured rather than spent away. The pool is the LEVEL MEASURE of the
    // power, so a richer maximum answers a higher rank — which is the whole point of
    // climbing. Regeneration is bounded by the maximum, never by a cap of its own.
    public sealed class OrstedMana
    {
        public float Max { get; }
        public float Current { get; private set; }

        public OrstedMana(float max)
        {
            // A negative or zero maximum becomes 0, leaving a pool that can only pay zero-cost
            // casts.
            Max = max > 0f ? max : 0f;
            Current = Max;
        }

        public void Tick(float dt)
        {
            // A zero or negative dt is ignored so time never drains mana; the refill stops at Max.
            if (dt > 0f) Current = Math.Min(Max, Current + OrstedArsenalRules.ManaRegen(Max) * dt);
        }

        /// <summary>
        /// A zero or negative cost always succeeds and never changes Current.
        /// </summary>
        public bool CanSpend(float cost) { return cost <= 0f || Current >= cost; }

        public bool TrySpend(float cost)
        {
            if (!CanSpend(cost)) return false;
            if (cost > 0f) Current -= cost;
            return true;
        }
    }
}
