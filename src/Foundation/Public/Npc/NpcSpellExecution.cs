using System;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// A narrow seam by which a presentation layer may perform or cancel an already-chosen combat act
    /// without taking ownership of the NPC's mind. Without a provider every call answers false.
    /// </summary>
    public static class NpcSpellExecution
    {
        private static Registration _current;

        public static IDisposable Register(INpcSpellExecutionProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            var registration = new Registration { Provider = provider };
            // This replaces any earlier provider without raising an event.
            _current = registration;
            return registration;
        }

        /// <summary>Whether the live provider supports this spell.</summary>
        public static bool Supports(string id) => _current?.Provider?.Supports(id) ?? false;

        public static bool Begin(Humanoid actor, string id, float duration)
            => _current?.Provider?.Begin(actor, id, duration) ?? false;

        public static bool Cast(Humanoid actor, Character target, string id, float power)
            => _current?.Provider?.Cast(actor, target, id, power) ?? false;

        public static void Cancel(Humanoid actor) => _current?.Provider?.Cancel(actor);

        /// <summary>Mana the named spell would consume, or negative without opinion.</summary>
        public static float ManaCost(string id)
            => (_current?.Provider as INpcSpellCatalogProvider)?.ManaCost(id) ?? -1f;

        private sealed class Registration : IDisposable
        {
            internal INpcSpellExecutionProvider Provider;

            public void Dispose()
            {
                // Only the live registration clears the slot; a stale handle leaves its
                // replacement in place.
                if (ReferenceEquals(_current, this)) _current = null;
                Provider = null;
            }
        }
    }
}
