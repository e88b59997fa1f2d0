/*
 * Holds at most one sphere visual provider and forwards Create calls to it. With no provider
 * registered, Create returns null. Each Register call replaces the current provider.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>Single-provider registry; the running presentation mod owns the provider lifetime.</summary>
public static class SphereVisuals
{
    private static Registration? _current;

    public static ISphereVisual? Create(Vector3 center, float radius, Color tint)
        => _current?.Provider?.Create(center, radius, tint);

    public static IDisposable Register(ISphereVisualProvider provider)
        => _current = new Registration(provider ?? throw new ArgumentNullException(nameof(provider)));

    private sealed class Registration : IDisposable
    {
        internal ISphereVisualProvider? Provider { get; private set; }
        internal Registration(ISphereVisualProvider provider) => Provider = provider;

        public void Dispose()
        {
            // Only the registration that is still current clears the slot, so disposing an older,
            // replaced handle keeps the newer provider.
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }

            // Cleared in every case, so a disposed registration never serves Create again.
            Provider = null;
        }
    }
}
