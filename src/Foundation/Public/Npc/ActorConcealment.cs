/*
 * Routes stealth queries to at most one registered provider; with none registered, every actor
 * counts as visible and may auto-attack, and reveals do nothing.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Consumer-owned stealth state with a safe default for every other actor.</summary>
public static class ActorConcealment
{
    static Lease _current;
    public static bool IsHidden(Character actor)
    {
        return actor != null && _current?.Provider != null && _current.Provider.IsHidden(actor);
    }
    public static bool MayAutoAttack(Character actor) => !IsHidden(actor);
    /// <summary>
    /// Taking an offensive order always ends concealment through the provider's Reveal.
    /// </summary>
    public static void AcceptOffensiveOrder(Character actor) => Reveal(actor);
    public static void Reveal(Character actor)
    {
        if (actor != null && _current?.Provider != null) _current.Provider.Reveal(actor);
    }

    public static IDisposable Register(IActorConcealmentProvider provider)
    {
        if (provider == null) throw new ArgumentNullException("provider");
        // Replaces any earlier lease. Disposing that older lease later is harmless, because
        // Dispose only clears the slot while the slot still holds that lease.
        return _current = new Lease(provider);
    }

    sealed class Lease : IDisposable
    {
        internal IActorConcealmentProvider Provider;
        internal Lease(IActorConcealmentProvider provider) { Provider = provider; }
        public void Dispose()
        {
            if (ReferenceEquals(_current, this)) _current = null;
            Provider = null;
        }
    }
}
