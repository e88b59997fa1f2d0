/*
 * Sends a knife-dance visual cue to all peers over a routed RPC and also plays it locally,
 * skipping repeats. Broadcast shows the effect on the caller first, then invokes the RPC with
 * target 0L. OnVfx checks every received value before showing anything. Both paths go through
 * MarkSeen, which records events by sender, event id and pulse in a bounded set, so a key that is
 * already marked is not shown again. Register must run on each new router, and the Game.Start
 * patch at the end of the file does this along with the aura network.
 */
using System.Collections.Generic;
using System.Threading;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives;

internal static class KnifeDanceVfxRpc
{
    private const string RpcName = "MT_Sword_KnifeDanceVfx_v2";
    private const int RecentEventCapacity = 128;
    /// <summary>
    /// Identifies one shown event. Equality compares all three fields, and the hash mixes them with
    /// the multipliers 397 and 31.
    /// </summary>
    private readonly struct EventKey : System.IEquatable<EventKey>
    {
        private readonly long _sender;
        private readonly long _eventId;
        private readonly int _pulse;

        internal EventKey(long sender, long eventId, int pulse) { _sender = sender; _eventId = eventId; _pulse = pulse; }

        public bool Equals(EventKey other) => _sender == other._sender && _eventId == other._eventId && _pulse == other._pulse;
        public override bool Equals(object obj) => obj is EventKey key && Equals(key);
        public override int GetHashCode() => ((_sender.GetHashCode() * 397) ^ _eventId.GetHashCode()) * 31 + _pulse;
    }
    /// <summary>
    /// Seen answers membership, and SeenOrder remembers insertion order so the oldest key can be
    /// dropped once more than RecentEventCapacity keys are held.
    /// </summary>
    private static readonly HashSet<EventKey> Seen = new();
    private static readonly Queue<EventKey> SeenOrder = new();
    /// <summary>
    /// The router the handler was last registered on. A different ZRoutedRpc instance fails the
    /// reference check, and the handler is registered on it again.
    /// </summary>
    private static ZRoutedRpc _registeredRouter;
    private static long _nextEventId;

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || ReferenceEquals(router, _registeredRouter)) return;
        router.Register<Vector3, Vector3, float, long, int>(RpcName, OnVfx);
        _registeredRouter = router;
    }

    internal static void Broadcast(Vector3 origin, Vector3 forward, float range, long executionId, int pulse)
    {
        var router = ZRoutedRpc.instance;
        // Without ZNet the local sender is 0, so keys made offline still share one sender value.
        var local = ZNet.instance == null ? 0 : ZNet.GetUID();
        // A positive execution id from the caller is reused, so repeated broadcasts of the same
        // execution and pulse collapse into one key. Otherwise a fresh id is taken from the
        // counter.
        var id = executionId > 0 ? executionId : NextEventId();
        if (MarkSeen(local, id, pulse)) MTSwordPlugin.Current?.KnifeDanceVisual?.Show(origin, forward, range, pulse);
        if (router != null)
        {
            SwordProfiler.CountRpc();
            router.InvokeRoutedRPC(0L, RpcName, origin, forward, range, id, pulse);
        }
    }

    private static void OnVfx(long sender, Vector3 origin, Vector3 forward, float range, long eventId, int pulse)
    {
        var squaredForward = forward.sqrMagnitude;
        // Rejects non-positive ids, any pulse other than 0, non-finite vectors, a forward whose
        // squared length lies outside 0.5..1.5 (roughly unit length), and ranges outside 0.1..10.
        // The dedupe mark is checked last, so a rejected packet never takes a slot.
        if (eventId <= 0 || pulse != 0 || !IsFinite(origin) || !IsFinite(forward) ||
            squaredForward < 0.5f || squaredForward > 1.5f || !IsFinite(range) || range < 0.1f ||
            range > 10f || !MarkSeen(sender, eventId, pulse)) return;
        MTSwordPlugin.Current?.KnifeDanceVisual?.Show(origin, forward.normalized, range, pulse);
    }

    private static long NextEventId()
    {
        // Interlocked keeps ids unique across threads. If the counter wraps to a non-positive
        // value it restarts at 1, because OnVfx drops ids of 0 or less.
        var next = Interlocked.Increment(ref _nextEventId);
        if (next > 0) return next;
        Interlocked.Exchange(ref _nextEventId, 1);
        return 1;
    }

    private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool MarkSeen(long sender, long eventId, int pulse)
    {
        var key = new EventKey(sender, eventId, pulse);
        // A failed Add means the key is a duplicate, so the effect is skipped. When the queue
        // reaches 129 entries, the oldest key leaves both collections, so at most 128 are
        // remembered.
        if (!Seen.Add(key)) return false;
        SeenOrder.Enqueue(key);
        if (SeenOrder.Count > RecentEventCapacity) Seen.Remove(SeenOrder.Dequeue());
        return true;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
internal static class KnifeDanceVfxRegistrationPatch
{
    /// <summary>
    /// Registers both knife-dance RPCs after Game.Start. Each Register call returns early if the
    /// current router already has its handlers.
    /// </summary>
    private static void Postfix()
    {
        KnifeDanceVfxRpc.Register();
        KnifeDanceAuraNetwork.Register();
    }
}
