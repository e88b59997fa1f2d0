/*
 * Keeps nameplate contributors sorted by ascending priority. Each contributor may supply a badge,
 * a bind step and a render step for an actor's label. Bind and Render call every contributor from
 * lowest to highest priority, so higher priorities act last. BadgeOf searches from the highest
 * priority down and takes the first non-null sprite. Any callback exception is logged and the loop
 * continues, while Revision and Changed let internal code notice registrations and removals.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

public static class NameplateRegistry
{
    static readonly List<Lease> Providers = new List<Lease>();
    internal static event Action Changed;
    internal static int Revision { get; private set; }

    static void NotifyChanged() { Revision++; if (Changed != null) Changed(); }

    public static IDisposable Register(Func<Character, Sprite> badge, Action<Character, TMP_Text> bind = null,
        int priority = 0, Action<Character, TMP_Text> render = null)
    {
        var lease = new Lease { Badge = badge, Bind = bind, Priority = priority, Render = render };
        int at = 0;
        while (at < Providers.Count && Providers[at].Priority <= priority) at++;
        Providers.Insert(at, lease);
        NotifyChanged();
        return lease;
    }

    internal static void Bind(Character actor, TMP_Text label)
    {
        for (int i = 0; i < Providers.Count; i++)
        {
            try { if (Providers[i].Bind != null) Providers[i].Bind(actor, label); }
            catch (Exception exception) { Debug.LogException(exception); }
        }
    }

    internal static void Render(Character actor, TMP_Text label)
    {
        for (int i = 0; i < Providers.Count; i++)
        {
            try { if (Providers[i].Render != null) Providers[i].Render(actor, label); }
            catch (Exception exception) { Debug.LogException(exception); }
        }
    }

    public static Sprite BadgeOf(Character actor)
    {
        for (int i = Providers.Count - 1; i >= 0; i--)
        {
            try
            {
                var badge = Providers[i].Badge != null ? Providers[i].Badge(actor) : null;
                if (badge != null) return badge;
            }
            catch (Exception exception) { Debug.LogException(exception); }
        }
        return null;
    }

    sealed class Lease : IDisposable
    {
        internal int Priority;
        internal Func<Character, Sprite> Badge;
        internal Action<Character, TMP_Text> Bind;
        internal Action<Character, TMP_Text> Render;
        public void Dispose()
        {
            var removed = Providers.Remove(this); Badge = null; Bind = null; Render = null;
            // A repeated Dispose removes nothing the second time, so Changed fires only once per
            // lease.
            if (removed) NotifyChanged();
        }
    }
}
