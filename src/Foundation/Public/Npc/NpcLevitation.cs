/*
 * Forwards levitation queries and commands to one registered provider; with none, IsLevitating
 * answers false and the other calls do nothing.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Generic levitation support. A provider may be registered; without one nothing
/// levitates and every call is a no-op.
/// </summary>
public static class NpcLevitation
{
    private static Registration _registration;

    public static bool IsLevitating(Character character) => character != null && _registration?.Provider?.IsLevitating(character) == true;

    public static void Attach(Humanoid actor)
    {
        if (actor != null)
        {
            _registration?.Provider?.Attach(actor);
        }
    }

    public static void SetLevitating(Humanoid actor, bool active, bool moving)
    {
        if (actor != null)
        {
            _registration?.Provider?.SetLevitating(actor, active, moving);
        }
    }

    /// <summary>
    /// A later registration replaces the current one; a null provider throws ArgumentNullException.
    /// </summary>
    public static IDisposable Register(INpcLevitationProvider provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        return _registration = new Registration(provider);
    }

    private sealed class Registration : IDisposable
    {
        internal INpcLevitationProvider Provider { get; private set; }

        internal Registration(INpcLevitationProvider value)
        {
            Provider = value;
        }

        /// <summary>
        /// Disposal clears the static slot only if this registration still holds it, so disposing a
        /// replaced one leaves the newer provider in place; a second dispose returns early.
        /// </summary>
        public void Dispose()
        {
            if (Provider == null)
            {
                return;
            }

            if (ReferenceEquals(_registration, this))
            {
                _registration = null;
            }
            Provider = null;
        }
    }
}
