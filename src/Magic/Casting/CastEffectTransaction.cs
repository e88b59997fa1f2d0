/*
 * Charges a spell's mana before its effect runs and refunds it when the effect reports no result
 * or throws, so only confirmed successes keep their cost.
 */
using System;
using PRIRONOR.Magic.Resources;

namespace PRIRONOR.Magic.Casting
{
    /// Atomically commits or rolls back ordinary cast costs against confirmed success.
    public static class CastEffectTransaction
    {
        public static CastEffectOutcome Execute(IManaResource mana, float cost, Func<bool> executeEffect)
        {
            // Missing arguments and NaN, infinite or negative costs are rejected before any mana
            // moves.
            if (mana == null || executeEffect == null || float.IsNaN(cost) || float.IsInfinity(cost) || cost < 0f)
                return CastEffectOutcome.InvalidRequest;
            if (!mana.TryConsume(cost)) return CastEffectOutcome.InsufficientMana;
            try { if (executeEffect()) return CastEffectOutcome.Succeeded; }
            catch { mana.Restore(cost); throw; }
            mana.Restore(cost);
            return CastEffectOutcome.NoEffect;
        }
    }
}
