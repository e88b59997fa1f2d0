/*
 * Asks every registered follower-link provider in registration order whether an actor has a
 * leader, and the first provider that answers wins. Disposing a lease removes only that provider.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Npc;


public static class FollowerLinks
{
    static readonly List<Lease> All = new List<Lease>();

    public static bool TryGetLeader(Character actor, out long leader, out bool following)
    {
        for (int i = 0; i < All.Count; i++) if (All[i].Provider.TryGetLeader(actor, out leader, out following)) return true;
        // No provider claimed the actor, so the out values are reset to zero and false.
        leader = 0; following = false; return false;
    }

    public static IDisposable Register(IFollowerLinkProvider provider)
    {
        if (provider == null) throw new ArgumentNullException("provider");
        var lease = new Lease(provider); All.Add(lease); return lease;
    }

    sealed class Lease : IDisposable
    {
        internal readonly IFollowerLinkProvider Provider;
        internal Lease(IFollowerLinkProvider provider) { Provider = provider; }
        public void Dispose() { All.Remove(this); }
    }
}
