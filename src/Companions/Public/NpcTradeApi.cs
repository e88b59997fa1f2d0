/*
 * Keeps one trade valuation provider that the mod reads through Provider, with Available reporting
 * whether one is installed.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Public;

public static class NpcTradeApi
{
    internal static INpcTradeValuation Provider { get; private set; }

    public static bool Available => Provider != null;

    /// <summary>
    /// Null is rejected, so Available is true after a successful call; a second registration
    /// replaces the first.
    /// </summary>
    public static IDisposable Register(INpcTradeValuation provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }
        Provider = provider;
        return new Lease(provider);
    }

    private sealed class Lease(INpcTradeValuation provider) : IDisposable
    {
        private INpcTradeValuation _provider = provider;

        public void Dispose()
        {
            // An older lease whose provider was replaced leaves the newer provider in place.
            if (ReferenceEquals(Provider, _provider))
            {
                Provider = null;
            }
            _provider = null;
        }
    }
}
