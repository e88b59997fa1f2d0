using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>
/// Global authority over which players may experience another actor's presence. Conditions are
/// registered as leases so no special case has to be coded into every mod that summons or reveals.
/// </summary>
public static class PresenceVision
{
    private static readonly PresenceVisionRegistry<Player, Character> Registry = new();

    /// <summary>
    /// Registers another perception condition. Presentation mods use this for fog, smoke, sanctuary,
    /// spells, or stealth without making the foundation depend on each of those gameplay systems.
    /// </summary>
    public static IDisposable RegisterProvider(Func<Player, Character, bool> provider)
    {
        return Registry.Register(provider);
    }

    public static bool CanPerceive(Player? observer, Character target)
    {
        // A missing or dead observer perceives nothing, whatever the providers say.
        if (observer == null
            || observer.IsDead())
        {
            return false;
        }

        return Registry.CanPerceive(observer, target);
    }
}

/// <summary>
/// Generic multi-condition visibility registry. Different mods intentionally keep independent local
/// registries: an actor's client decides its own appearance rather than trusting another observer's
/// replicated claim, while server-owned lifecycle state remains elsewhere.
/// </summary>
public sealed class PresenceVisionRegistry<TObserver, TTarget>
{
    private readonly List<Lease> _leases = new(2);

    public IDisposable Register(Func<TObserver, TTarget, bool> provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        var lease = new Lease { Provider = provider, Owner = this };
        _leases.Add(lease);
        return lease;
    }

    public bool CanPerceive(TObserver observer, TTarget target)
    {
        if (observer == null) return false;

        // Providers are combined with OR: any one granting perception makes the target visible,
        // and none registered means invisible.
        for (var i = 0; i < _leases.Count; i++)
        {
            if (_leases[i].Provider!(observer, target))
            {
                return true;
            }
        }

        return false;
    }

    private sealed class Lease : IDisposable
    {
        internal Func<TObserver, TTarget, bool>? Provider;
        internal PresenceVisionRegistry<TObserver, TTarget>? Owner;
        public void Dispose()
        {
            // A second Dispose returns here, because the first one nulled Provider.
            if (Provider == null) return;
            Owner!._leases.Remove(this);
            Provider = null;
            Owner = null;
        }
    }
}
