/*
 * Holds one supply provider in a static field. Register replaces any earlier one, and disposing a
 * lease clears the field only while that lease's provider is still the installed one.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Public;

/// <summary>Installs a supply provider until the returned lease is disposed.</summary>
public static class NpcSupplyApi
{
    /// <summary>
    /// Null when none is installed, including after a matching lease is disposed.
    /// </summary>
    internal static INpcSupplyProvider Provider;

    /// <summary>Replaces any installed provider.</summary>
    public static IDisposable Register(INpcSupplyProvider provider)
    {
        Provider = provider;
        return new Lease(provider);
    }

    private sealed class Lease(INpcSupplyProvider provider) : IDisposable
    {
        private INpcSupplyProvider _provider = provider;
        public void Dispose()
        {
            if (_provider != null && ReferenceEquals(Provider, _provider))
            {
                Provider = null;
            }
            _provider = null;
        }
    }
}
