/*
 * Forwards short attack-displacement requests to a single registered provider. While none is
 * registered, Available and Begin return false and End does nothing. A new registration replaces
 * the previous one, and an old registration's Dispose clears the slot only while it is still
 * current.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Ephemeral attack displacement selected by the active combat controller.</summary>
public static class NpcCombatStep
{
    static Registration _current;
    public static bool Available => _current?.Provider != null;
    public static bool Begin(Character actor, Vector3 direction, float duration)
        => _current?.Provider != null && _current.Provider.Begin(actor, direction, duration);
    public static void End(Character actor) => _current?.Provider?.End(actor);
    public static IDisposable Register(INpcCombatStepProvider provider)
        => _current = new Registration(provider ?? throw new ArgumentNullException("provider"));

    sealed class Registration : IDisposable
    {
        internal INpcCombatStepProvider Provider;
        internal Registration(INpcCombatStepProvider provider) { Provider = provider; }
        public void Dispose()
        {
            if (ReferenceEquals(_current, this)) _current = null;
            Provider = null;
        }
    }
}
