/*
 * Holds at most one guild-location provider. Register replaces the previous provider and returns a
 * generation-stamped lease that clears the provider only while it is still the latest
 * registration. TryFindNearest forwards to that provider.
 */
using System;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Foundation.World
{
    internal sealed class GuildDirectoryService : IGuildDirectoryService
    {
        private IGuildDirectoryProvider _provider;
        private int _generation;

        public IDisposable Register(IGuildDirectoryProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            _provider = provider;
            return new Lease(this, ++_generation);
        }

        public bool TryFindNearest(Vector3 from, out Vector3 position, out bool exact)
        {
            position = Vector3.zero;
            exact = false;
            // With no provider, the result is false, with position zero and exact false. Otherwise
            // the provider's values and result pass through unchanged.
            return _provider != null && _provider.TryFindNearest(from, out position, out exact);
        }

        private sealed class Lease : IDisposable
        {
            private GuildDirectoryService _owner;
            private readonly int _generation;

            internal Lease(GuildDirectoryService owner, int generation)
            {
                _owner = owner;
                _generation = generation;
            }

            public void Dispose()
            {
                // A stale lease, one whose generation is older than the latest Register, leaves
                // the current provider alone.
                if (_owner != null && _owner._generation == _generation)
                    _owner._provider = null;
                _owner = null;
            }
        }
    }
}
