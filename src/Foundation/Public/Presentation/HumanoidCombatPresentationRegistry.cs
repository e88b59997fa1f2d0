/*
 * Keeps a list of combat presentation providers and asks each in turn to present an action for a
 * living humanoid this endpoint owns. The first provider that reports success ends the search.
 * Registering returns a handle whose Dispose removes that provider. A separate path plays the
 * actor's current weapon swing as a short timed gesture through HumanoidActionAnimation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Presentation;

public static class HumanoidCombatPresentationRegistry
{
    /// <summary>
    /// Providers are tried in registration order, so earlier registrations take precedence.
    /// </summary>
    private static readonly List<Registration> Providers = new();

    public static IDisposable Register(IHumanoidCombatPresentation provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        var registration = new Registration(provider);
        Providers.Add(registration);
        return registration;
    }

    public static bool TryPresent(Humanoid actor, string actionId, Vector3 direction)
    {
        if (actor == null || actor.IsDead() || !actor.IsOwner() || string.IsNullOrEmpty(actionId)) return false;
        for (var i = 0; i < Providers.Count; i++)
        {
            // An exception from one provider is logged, and the remaining providers are still
            // tried.
            try { if (Providers[i].Provider.TryPresent(actor, actionId, direction)) return true; }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        return false;
    }

    /// <summary>
    /// Plays the actor's ordinary weapon swing without giving it a damage helper. Persistent gesture
    /// systems use this deliberately separate path; normal positioning, reaction, and combat attacks
    /// do not consume this affordance.
    /// </summary>
    public static bool TryPlayWeaponGesture(Humanoid actor)
    {
        if (actor == null || actor.IsDead() || !actor.IsOwner() || actor.InAttack()) return false;
        var attack = actor.GetCurrentWeapon()?.m_shared?.m_attack;
        var animation = attack?.m_attackAnimation;
        // Chained or randomized attacks use numbered animation parameters, so "0" is appended to
        // select the first one.
        if (!string.IsNullOrEmpty(animation) && (attack!.m_attackChainLevels > 1
            || attack.m_attackRandomAnimations > 1)) animation += "0";
        // With no weapon attack animation, a fixed longsword swing is used.
        if (string.IsNullOrEmpty(animation)) animation = "swing_longsword0";
        return HumanoidActionAnimation.For(actor)!.PlayGesture(animation!, 0.8f);
    }

    private sealed class Registration : IDisposable
    {
        internal readonly IHumanoidCombatPresentation Provider;
        internal Registration(IHumanoidCombatPresentation provider) => Provider = provider;
        /// <summary>
        /// Disposing twice does no harm, since List.Remove returns false once the entry is gone.
        /// </summary>
        public void Dispose() => Providers.Remove(this);
    }
}
