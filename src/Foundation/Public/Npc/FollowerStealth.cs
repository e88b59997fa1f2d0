/*
 * Collects stealth multipliers for non-player actors from registered providers, taking the first
 * one in registration order that supplies a value. Players and null actors always get the neutral
 * factor 1 without any provider being asked.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Npc;


public static class FollowerStealth
{
    static readonly List<Lease> All = new List<Lease>();

    public static bool TryGetFactor(Character actor, out float factor)
    {
        if (actor != null && !(actor is Player))
            for (int i = 0; i < All.Count; i++)
                if (All[i].Provider.TryGetFactor(actor, out factor))
                {
                    // Clamps the factor into 0.2 to 1, and NaN or infinity becomes 1; for example,
                    // 0.05 becomes 0.2 and 3 becomes 1.
                    factor = float.IsNaN(factor) || float.IsInfinity(factor) ? 1f : Math.Max(.2f, Math.Min(1f, factor));
                    return true;
                }
        factor = 1f;
        return false;
    }

    public static IDisposable Register(IFollowerStealthProvider provider)
    {
        if (provider == null) throw new ArgumentNullException("provider");
        var lease = new Lease(provider); All.Add(lease); return lease;
    }

    sealed class Lease : IDisposable
    {
        internal readonly IFollowerStealthProvider Provider;
        internal Lease(IFollowerStealthProvider provider) { Provider = provider; }
        public void Dispose() { All.Remove(this); }
    }
}
