/*
 * Static front for a single aura provider that attaches, publishes and clears the Orsted aura on
 * characters. Until a provider registers, every call does nothing. A second Register throws until
 * the first registration is disposed.
 */
using System;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Public
{
    public static class OrstedAuraApi
    {
        private static IOrstedAuraProvider _provider;

        public static void Attach(Character actor) => _provider?.Attach(actor);

        /// <summary>
        /// The tint and appearance reach the provider only if it also implements
        /// IPowerAuraAppearanceProvider; otherwise this behaves like the plain Attach.
        /// </summary>
        public static void Attach(Character actor, Color tint, float appearance)
        {
            _provider?.Attach(actor);
            (_provider as IPowerAuraAppearanceProvider)?.Configure(actor, tint, appearance);
        }

        public static void Publish(Character actor, bool active) => _provider?.Publish(actor, active);

        public static void Clear(Character actor) => _provider?.Clear(actor);

        public static IDisposable Register(IOrstedAuraProvider provider)
        {
            if (provider == null) throw new ArgumentNullException("provider");
            if (_provider != null) throw new InvalidOperationException("Orsted aura already has a provider.");
            _provider = provider;
            return new Registration(provider);
        }

        private sealed class Registration : IDisposable
        {
            private IOrstedAuraProvider _owner;
            internal Registration(IOrstedAuraProvider owner) { _owner = owner; }
            public void Dispose()
            {
                if (_owner == null) return;
                // Clears the slot only if it still holds this owner, and a second Dispose does
                // nothing.
                if (ReferenceEquals(_provider, _owner)) _provider = null;
                _owner = null;
            }
        }
    }
}
