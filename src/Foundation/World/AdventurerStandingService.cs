/*
 * Holds at most one rank provider at a time. Register replaces any earlier provider and returns a
 * lease. TryGetRank forwards to the current provider and clamps the result. A generation counter
 * ties each lease to its own registration, so an old lease cannot clear a newer provider.
 */
using System;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Foundation.World
{
    internal sealed class AdventurerStandingService : IAdventurerStandingService
    {
        private IAdventurerStandingProvider _provider;
        private int _generation;

        public IDisposable Register(IAdventurerStandingProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            _provider = provider;
            // Each Register gets the next number. If lease 1 is disposed after a second Register
            // issued lease 2, the generations differ and provider 2 stays in place.
            return new Lease(this, ++_generation);
        }

        public bool TryGetRank(Player player, out int rank)
        {
            rank = 0;
            if (_provider == null || player == null || !_provider.TryGetRank(
                player,
                out rank
            )) return false;
            // Clamps the provider's value to 0..6, so 9 becomes 6 and -3 becomes 0.
            rank = Math.Max(0, Math.Min(6, rank));
            return true;
        }

        private sealed class Lease : IDisposable
        {
            private AdventurerStandingService _owner;
            private readonly int _generation;

            internal Lease(AdventurerStandingService owner, int generation)
            {
                _owner = owner;
                _generation = generation;
            }

            public void Dispose()
            {
                if (_owner != null && _owner._generation == _generation)
                    _owner._provider = null;
                // Dropping the owner makes a second Dispose do nothing.
                _owner = null;
            }
        }
    }
}
