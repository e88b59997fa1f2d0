/*
 * Synchronises the cleave visual across peers through a routed RPC. Broadcast shows the effect
 * locally, then sends origin, direction, range, a packed swing index and total, a positive event
 * id and the caster's ZDOID to everyone. Receivers drop bad ranges, repeats of a sender and event
 * pair, and carriers not owned by the sender before showing the effect on that character.
 * Registration runs after Game.Start, once per router instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes;

internal static class AxeCleaveVfxRpc
{
    private const string RpcName = "MT_Sword_AxeCleaveVfx_v5";
    private const int RecentEventCapacity = 128;
    /// <summary>
    /// The key pairs the sending peer with its event counter, so ids from different peers never
    /// collide. The hash mixes the two with the multiplier 397.
    /// </summary>
    private readonly struct EventKey : IEquatable<EventKey>
    {
        private readonly long _sender;
        private readonly long _eventId;
        internal EventKey(long sender, long eventId) { _sender = sender; _eventId = eventId; }
        public bool Equals(EventKey other) => _sender == other._sender && _eventId == other._eventId;
        public override bool Equals(object obj) => obj is EventKey key && Equals(key);
        public override int GetHashCode() => (_sender.GetHashCode() * 397) ^ _eventId.GetHashCode();
    }
    /// <summary>
    /// Seen gives fast duplicate lookup, and SeenOrder remembers insertion order so the oldest key
    /// can be evicted. Together they hold at most 128 recent events.
    /// </summary>
    private static readonly HashSet<EventKey> Seen = new();
    private static readonly Queue<EventKey> SeenOrder = new();
    /// <summary>
    /// The router that registered is remembered, so a repeated Game.Start does not register twice,
    /// while a new router instance is registered again.
    /// </summary>
    private static ZRoutedRpc _registeredRouter;
    private static long _nextEventId;

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || ReferenceEquals(router, _registeredRouter)) return;
        router.Register<Vector3, Vector3, float, int, long, ZDOID>(RpcName, OnVfx);
        _registeredRouter = router;
    }

    internal static void Broadcast(Vector3 origin, Vector3 forward, float range, int index, int total)
    {
        var player = Player.m_localPlayer;
        if (player == null || !player.IsOwner()) return;
        var router = ZRoutedRpc.instance;
        var sender = ZNet.instance != null ? ZNet.GetUID() : 0L;
        var eventId = Interlocked.Increment(ref _nextEventId);
        // When the counter overflows to zero or a negative value it restarts at 1, because
        // receivers reject ids of 0 or below.
        if (eventId <= 0L) { Interlocked.Exchange(ref _nextEventId, 1L); eventId = 1L; }
        // The event is marked seen before sending. If the routed call is delivered back to this
        // client, OnVfx rejects it and the effect shows only once.
        if (MarkSeen(sender, eventId)) MTSwordPlugin.Current?.AxeCleaveVisual?.Show(origin, forward, range, index, total, player);
        if (router != null) { Runtime.SwordProfiler.CountRpc();
            router.InvokeRoutedRPC(0L, RpcName, origin, forward, range, Pack(index, total), eventId, player.GetZDOID()); }
    }

    private static void OnVfx(long sender, Vector3 origin, Vector3 forward, float range, int beat, long eventId, ZDOID carrierId)
    {
        // Range must lie in (0, 20]. Anything else, or an event already seen, is dropped before
        // any scene lookup.
        if (eventId <= 0L || range <= 0f || range > 20f || !MarkSeen(sender, eventId)) return;
        var carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(carrierId) : null;
        var zone = carrier != null ? carrier.GetComponent<ZNetView>() : null;
        // The carrier's ZDO must be owned by the sending peer, so a peer can only trigger the
        // effect on a character it owns.
        if (zone == null || zone.GetZDO() == null || zone.GetZDO().GetOwner() != sender) return;
        var remote = carrier.GetComponent<Humanoid>();
        MTSwordPlugin.Current?.AxeCleaveVisual?.Show(origin, forward, range,
            Mathf.Clamp(beat & 15, 0, 7), Mathf.Clamp(beat >> 4, 1, 8), remote);
    }
    /// <summary>
    /// The total goes in the high bits and the index in the low 4 bits. Pack(2, 5) gives 5&lt;&lt;4
    /// | 2 = 82, and OnVfx unpacks 82 back into index 2 and total 5.
    /// </summary>
    private static int Pack(int index, int total) => (Mathf.Clamp(total, 1, 8) << 4) | Mathf.Clamp(index, 0, 7);
    /// <summary>
    /// Returns false for a duplicate. Otherwise it records the key and evicts the oldest one once
    /// more than 128 are held.
    /// </summary>
    private static bool MarkSeen(long sender, long eventId)
    {
        var key = new EventKey(sender, eventId);
        if (!Seen.Add(key)) return false;
        SeenOrder.Enqueue(key);
        if (SeenOrder.Count > RecentEventCapacity) Seen.Remove(SeenOrder.Dequeue());
        return true;
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class AxeCleaveVfxRegistrationPatch
{
    private static void Postfix() => AxeCleaveVfxRpc.Register();
}

internal sealed class AxeCleaveVisual : MonoBehaviour
{
    internal void PlayNetworked(Vector3 origin, Vector3 forward, float range, int index, int total) =>
        AxeCleaveVfxRpc.Broadcast(origin, forward, range, index, total);
    internal void Show(Vector3 origin, Vector3 forward, float range, int index, int total, Humanoid carrier = null)
    {
        // Without a carrier nothing is shown. The local path passes the player, and remote peers
        // pass the resolved Humanoid.
        if (carrier == null) return;
        Presentation.WeaponBloodVisual.Play(carrier, 0.65f);
        var final = index >= total - 1;
        // Even swing indexes sweep one way and odd indexes the other. The last swing of the
        // sequence is flagged as final.
        Presentation.WeaponArtLooks.AxeCleave(origin, forward, range, index % 2 == 0 ? 1 : -1, final);
    }
    internal void Hide() { }
}
