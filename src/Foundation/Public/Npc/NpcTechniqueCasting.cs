using System;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>The opt-in that lets an adventurer renew a melee technique by its
    /// own brain. Absence of a provider is an ordinary response; Foundation does
    /// not infer the right dependency merely because both mods are installed.</summary>
    public static class NpcTechniqueCasting
    {
        /// <summary>Raised when a provider arrives and when it is removed, so a
        /// body later taken by another brain can be attached after its spawn.</summary>
        public static event Action Changed;

        /// <summary>Returns a body-bound controller only if a registered brain will
        /// own its renewals. Null is the normal safe state rather than an error.</summary>
        public static INpcTechniqueUser Attach(Humanoid actor)
        {
            if (actor == null) return null;
            // Null is returned when there is no provider, when it was disposed, or when the
            // provider declines.
            return _registration?.Provider?.Attach(actor);
        }

        /// <summary>Accepts one delegation. A later registration replaces an
        /// earlier one.</summary>
        public static IDisposable Register(INpcTechniqueProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            var registration = new Registration(provider);
            _registration = registration;
            Changed?.Invoke();
            return registration;
        }

        private static Registration _registration;

        private sealed class Registration : IDisposable
        {
            internal INpcTechniqueProvider Provider { get; private set; }

            internal Registration(INpcTechniqueProvider value)
            {
                Provider = value;
            }

            public void Dispose()
            {
                // A null Provider marks an already-disposed registration, so a second Dispose does
                // nothing.
                if (Provider == null) return;

                // Disposing a stale registration neither clears the slot nor raises Changed.
                bool current = ReferenceEquals(NpcTechniqueCasting._registration, this);
                if (current) NpcTechniqueCasting._registration = null;
                Provider = null;

                if (current) NpcTechniqueCasting.Changed?.Invoke();
            }
        }
    }
}
