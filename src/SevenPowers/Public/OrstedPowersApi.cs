/*
 * Publishes the current spell provider and technique provider as two independent slots. The latest
 * Register replaces each slot, and disposing that latest registration clears it.
 */
using System;

namespace PRIRONOR.SevenPowers.Public
{
    public static class OrstedPowersApi
    {
        private static long _spellGeneration;
        private static long _techniqueGeneration;

        public static IOrstedSpells Spells { get; private set; }
        public static IOrstedTechniques Techniques { get; private set; }

        public static IDisposable Register(IOrstedSpells spells)
        {
            Spells = spells ?? throw new ArgumentNullException(nameof(spells));
            // The generation stamp lets an older registration tell that it was superseded:
            // register A (1), then B (2), then dispose A, and because 2 differs from 1, B stays.
            long generation = ++_spellGeneration;
            return new Registration(() => { if (_spellGeneration == generation) Spells = null; });
        }

        public static IDisposable Register(IOrstedTechniques techniques)
        {
            Techniques = techniques ?? throw new ArgumentNullException(nameof(techniques));
            long generation = ++_techniqueGeneration;
            return new Registration(() => { if (_techniqueGeneration == generation) Techniques = null; });
        }

        private sealed class Registration : IDisposable
        {
            private Action _dispose;
            internal Registration(Action dispose) { _dispose = dispose; }
            public void Dispose()
            {
                Action dispose = _dispose;
                // Cleared before invoking, so a second Dispose does nothing.
                _dispose = null;
                dispose?.Invoke();
            }
        }
    }
}
