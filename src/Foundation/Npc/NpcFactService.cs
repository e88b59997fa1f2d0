/*
 * Holds a single fact listener. Publish forwards an NPC fact to it and reports its answer, while
 * Listen installs a listener, replacing any earlier one, and returns a lease. Each Listen or Clear
 * bumps a generation counter. A lease clears the listener only if its generation is still current,
 * so disposing an old lease cannot remove a newer listener.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc
{
    internal sealed class NpcFactService : INpcFactService
    {
        private Func<Character, NpcFactKind, string, bool> _listener;
        private int _generation;

        public bool Publish(Character npc, NpcFactKind kind) => Publish(npc, kind, null);

        public bool Publish(Character npc, NpcFactKind kind, string detail)
        {
            // Copied to a local so the null check and the call see the same listener; with no
            // listener or a null NPC the result is false.
            Func<Character, NpcFactKind, string, bool> listener = _listener;
            return listener != null && npc != null && listener(npc, kind, detail);
        }

        // Shutdown: drop the listener first, then invalidate leases.
        internal void Clear()
        {
            _listener = null;
            _generation++;
        }

        public IDisposable Listen(Func<Character, NpcFactKind, bool> listener)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            // The two-argument form is wrapped and ignores the detail text.
            return Listen((c, kind, detail) => listener(c, kind));
        }

        public IDisposable Listen(Func<Character, NpcFactKind, string, bool> listener)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            _listener = listener;
            return new Lease(this, ++_generation);
        }

        private sealed class Lease : IDisposable
        {
            private NpcFactService _owner;
            private readonly int _generation;
            internal Lease(NpcFactService owner, int generation) { _owner = owner; _generation = generation; }

            public void Dispose()
            {
                if (_owner != null && _owner._generation == _generation) _owner._listener = null;
                // Dropping the owner makes a second Dispose a no-op.
                _owner = null;
            }
        }
    }
}
