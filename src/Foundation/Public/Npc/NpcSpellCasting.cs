using System;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// The option by which another mod lets an adventurer agree to cast by whatever
    /// spell its own brain chooses. A provider answers with a controller on spawn, or
    /// with nothing; where no provider registers, behaviour is exactly as it was.
    /// </summary>
    public static class NpcSpellCasting
    {
        /// <summary>
        /// Raised when a provider registers, and again when it is disposed, so that a
        /// mod which installed its own brain afterwards can attach one after the spawn
        /// the agreement came from has already happened.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// The controller for this body, or null when no provider will have it
        /// casting by its own brain.
        /// </summary>
        public static INpcSpellCaster Attach(Humanoid actor)
        {
            if (actor == null) return null;
            // Null is returned when there is no provider, when it was disposed, or when the
            // provider declines.
            return _registration?.Provider?.Attach(actor);
        }

        /// <summary>
        /// Registers the provider's agreement. A later registration replaces an earlier one.
        /// </summary>
        public static IDisposable Register(INpcSpellCastingProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            var registration = new Registration(provider);
            // Only one registration is live; an earlier handle's Dispose then leaves this one in
            // place.
            _registration = registration;
            Changed?.Invoke();
            return registration;
        }

        private static Registration _registration;

        private sealed class Registration : IDisposable
        {
            internal INpcSpellCastingProvider Provider { get; private set; }

            internal Registration(INpcSpellCastingProvider value)
            {
                Provider = value;
            }

            public void Dispose()
            {
                // A null Provider marks an already-disposed registration, so a second Dispose does
                // nothing.
                if (Provider == null) return;

                // Disposing a replaced registration raises no Changed, because the live provider
                // has not changed.
                bool current = ReferenceEquals(NpcSpellCasting._registration, this);
                if (current) NpcSpellCasting._registration = null;
                Provider = null;

                if (current) NpcSpellCasting.Changed?.Invoke();
            }
        }
    }
}
