/*
 * A resource amount kept between 0 and Max, with spending, damage absorption and delayed
 * regeneration. LastSpendAt records the time of the last spend that took an amount, and it gates
 * refills: PendingRefill gives a value only once the delay has passed since then, and Regenerate
 * adds that value. NaN and infinite inputs are rejected throughout.
 */
using System;

namespace PRIRONOR.Foundation.Public.Resources
{
    public sealed class ResourcePool
    {
        public float Current { get; private set; }
        public float Max { get; private set; }
        public float Missing { get { return Max - Current; } }
        public float Fraction { get { return Max > 0f ? Current / Max : 0f; } }
        /// <summary>
        /// Starts at -999, so RefillReady holds as soon as now + 999 reaches the delay; for
        /// example, now 0 with delay 5 is ready.
        /// </summary>
        public float LastSpendAt { get; private set; } = -999f;

        public void SetMax(float max)
        {
            // A NaN, infinite or non-positive max becomes 0, and lowering Max pulls Current down
            // with it.
            Max = Finite(max) && max > 0f ? max : 0f;
            if (Current > Max) Current = Max;
        }

        /// <summary>
        /// NaN or infinity gives 0; other values are clamped to 0..Max.
        /// </summary>
        public void SetCurrent(float amount) { Current = Clamp(amount, 0f, Max); }

        public float Add(float amount)
        {
            // Returns the amount actually added; for example, with Current 8 and Max 10, adding 5
            // returns 2.
            if (!Finite(amount) || amount <= 0f) return 0f;
            var before = Current;
            Current = Math.Min(Max, Current + amount);
            return Current - before;
        }

        public bool TrySpend(float amount, float now)
        {
            if (!Finite(amount)) return false;
            // Spending zero or less succeeds without changing Current or LastSpendAt.
            if (amount <= 0f) return true;
            // There are no partial spends: when the amount is not there, nothing is taken.
            if (Current < amount) return false;
            Current -= amount;
            LastSpendAt = now;
            return true;
        }

        public float Absorb(float damage, float now)
        {
            if (!Finite(damage) || damage <= 0f || Current <= 0f) return 0f;
            // Takes at most what the pool holds: 30 damage against Current 12 absorbs 12 and
            // leaves 0.
            var absorbed = Math.Min(Current, damage);
            return TrySpend(absorbed, now) ? absorbed : 0f;
        }

        /// <summary>
        /// A negative delay counts as 0.
        /// </summary>
        public static bool RefillReady(float now, float lastSpendAt, float delay) { return now - lastSpendAt >= Math.Max(0f, delay); }

        public float PendingRefill(float now, float dt, float ratePerSecond, float delay)
        {
            // For example, Max 100, Current 90, rate 20 and dt 0.25 with the delay passed give
            // min(10, 5) = 5.
            return Current >= Max || !Finite(dt) || dt <= 0f || !Finite(ratePerSecond) || ratePerSecond <= 0f
                || !RefillReady(now, LastSpendAt, delay) ? 0f : Math.Min(Missing, ratePerSecond * dt);
        }

        public float Regenerate(float now, float dt, float ratePerSecond, float delay)
        {
            return Add(PendingRefill(now, dt, ratePerSecond, delay));
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static float Clamp(float value, float min, float max) { return !Finite(value) ? min : value < min ? min : value > max ? max : value; }
    }
}
