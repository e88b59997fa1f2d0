/*
 * Keeps remote views of knife fan volleys in step over two routed RPCs. Send plays the throw
 * locally, then packs the volley id, item hash, origin and every flight. Change sends per-blade
 * updates, and OnChange applies them. Receivers validate each flight, store the volley in Remote
 * under sender and id, play it, and run Predict, which steps the flights non-authoritatively until
 * they end, 4 seconds pass, or the entry is removed. Write and Read must keep the same field
 * order.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives;

internal static class KnifeFanThrowRpc
{
    private const string RpcName = "MT_Weapons_KnifeFanThrow_v2";
    private const string ChangeRpc = "MT_Weapons_KnifeFanChange_v1";
    private static ZRoutedRpc _registered;
    /// <summary>
    /// Remote volleys are keyed by sender and volley id. OnThrow refuses new entries once 128 are
    /// held.
    /// </summary>
    private static readonly Dictionary<string, KnifeFanFlight[]> Remote = new();

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || ReferenceEquals(router, _registered)) return;
        router.Register<ZPackage>(RpcName, OnThrow);
        router.Register<ZPackage>(ChangeRpc, OnChange);
        _registered = router;
    }

    internal static void Clear() => Remote.Clear();
    private static string Key(long sender, int id) => sender + ":" + id;

    internal static void Send(int itemHash, Vector3 origin, KnifeFanVolley volley)
    {
        Play(itemHash, origin, volley.Flights);
        if (ZRoutedRpc.instance == null) return;
        // Registering here also covers a router created after Game.Start.
        Register();
        var pkg = new ZPackage(); pkg.Write(volley.Id); pkg.Write(itemHash); pkg.Write(origin);
        for (var i = 0; i < volley.Flights.Length; i++) Write(pkg, volley.Flights[i]);
        SwordSend(RpcName, pkg);
    }

    internal static void Change(int id, int blade, KnifeFanFlight flight)
    {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage(); pkg.Write(id); pkg.Write(blade); Write(pkg, flight);
        SwordSend(ChangeRpc, pkg);
    }

    private static void SwordSend(string rpc, ZPackage pkg)
    {
        SwordProfiler.CountRpc();
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, pkg);
    }

    /// <summary>
    /// Field order is position, end, mode as int, target ZDOID, delay, done, cancelled. A target
    /// without a networked ZDO is sent as ZDOID.None.
    /// </summary>
    private static void Write(ZPackage pkg, KnifeFanFlight flight)
    {
        pkg.Write(flight.Position); pkg.Write(flight.End); pkg.Write((int)flight.Mode);
        pkg.Write(flight.Target != null && flight.Target.GetComponent<ZNetView>()?.GetZDO() != null
            ? flight.Target.GetZDOID() : ZDOID.None);
        pkg.Write(flight.Delay); pkg.Write(flight.Done); pkg.Write(flight.Cancelled);
    }

    private static bool Read(ZPackage pkg, KnifeFanFlight flight, Vector3 origin)
    {
        var position = pkg.ReadVector3(); var end = pkg.ReadVector3(); var mode = pkg.ReadInt();
        var id = pkg.ReadZDOID(); var delay = pkg.ReadSingle(); var done = pkg.ReadBool(); var cancelled = pkg.ReadBool();
        // Rejects non-finite values, delays outside 0..0.5 seconds (a quarter of the 2-second
        // maximum flight), modes outside 0..2, and points more than 100 units from the reference
        // point. On rejection the flight is left unchanged.
        if (!Finite(position) || !Finite(end) || !Finite(delay) || delay < 0f || delay > KnifeFanRules.MaximumFlightSeconds * 0.25f || mode is < 0 or > 2
            || (position - origin).sqrMagnitude > 10000f || (end - origin).sqrMagnitude > 10000f) return false;
        flight.Position = position; flight.End = end; flight.Mode = (byte)mode;
        // The target is looked up in the local scene. A ZDOID that is not found leaves the flight
        // without a target.
        var view = !id.IsNone() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        flight.Target = view != null ? view.GetComponent<Character>() : null; flight.Delay = delay;
        flight.Done = done; flight.Cancelled = cancelled;
        return true;
    }

    /// <summary>
    /// Skips the peer's own messages, headless peers, and any time the plugin is missing or
    /// inactive or ZNet is missing.
    /// </summary>
    private static bool Ignore(long sender) => MTSwordPlugin.Current == null || !MTSwordPlugin.Current.isActiveAndEnabled ||
        ZNet.instance == null || sender == ZNet.GetUID() || Jotunn.Managers.GUIManager.IsHeadless();

    private static void Play(int itemHash, Vector3 origin, KnifeFanFlight[] flights)
    {
        if (Jotunn.Managers.GUIManager.IsHeadless()) return;
        if (SwordPresentationConfig.AbilitySounds) SwordVanillaFx.SpawnFirst(origin, null, "sfx_spear_throw", "sfx_knife_swing");
        for (var i = 0; i < flights.Length; i++) ThrownDaggerVisual.Throw(itemHash, flights[i]);
    }

    private static void OnThrow(long sender, ZPackage pkg)
    {
        if (Ignore(sender)) return;
        var id = pkg.ReadInt(); var itemHash = pkg.ReadInt(); var origin = pkg.ReadVector3();
        // Stops at 128 stored volleys or a duplicate key. A flight that fails Read aborts the
        // whole volley before it is stored or played.
        if (!Finite(origin) || Remote.Count >= 128) return;
        var key = Key(sender, id); if (Remote.ContainsKey(key)) return;
        var flights = new KnifeFanFlight[KnifeFanRules.BladeCount];
        for (var i = 0; i < flights.Length; i++) { flights[i] = new KnifeFanFlight(origin, origin, null, 0f); if (!Read(pkg, flights[i], origin)) return; }
        Remote.Add(key, flights); Play(itemHash, origin, flights); MTSwordPlugin.Current.StartCoroutine(Predict(key, flights));
    }

    private static void OnChange(long sender, ZPackage pkg)
    {
        if (Ignore(sender)) return;
        var id = pkg.ReadInt(); var blade = pkg.ReadInt();
        if (blade < 0 || blade >= KnifeFanRules.BladeCount || !Remote.TryGetValue(Key(sender, id), out var flights)) return;
        var flight = flights[blade]; if (flight.Done || flight.Cancelled) return;
        // Updates are checked against the blade's current position rather than the volley origin,
        // so each change can move the blade at most 100 units.
        Read(pkg, flight, flight.Position);
    }

    private static IEnumerator Predict(string key, KnifeFanFlight[] flights)
    {
        var age = 0f;
        try
        {
            // Non-authoritative Step never sets Done, so these flights end only at the 4-second
            // limit, when the key is removed, or when a change marks every flight Done or
            // Cancelled.
            while (age < 4f && Remote.ContainsKey(key))
            {
                yield return null; age += Time.deltaTime;
                var active = false;
                for (var i = 0; i < flights.Length; i++) { flights[i].Step(Time.deltaTime, false); if (!flights[i].Done && !flights[i].Cancelled) active = true; }
                if (!active) break;
            }
        }
        finally { for (var i = 0; i < flights.Length; i++) if (!flights[i].Done) flights[i].Cancelled = true; Remote.Remove(key); }
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
}

[HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
internal static class KnifeFanThrowRegistration
{
    private static void Postfix() => KnifeFanThrowRpc.Register();
}
