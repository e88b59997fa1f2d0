/*
 * Shares the boomerang flight visual across peers through a routed RPC and shows each flight only
 * once per peer. Broadcast shows the effect locally and sends it with a per-sender event id, and
 * OnVfx shows received events. Both pass through MarkSeen, a bounded set of recent sender and id
 * pairs, so a flight delivered twice or echoed back to its sender is dropped. The Game.Start patch
 * registers the handler on each new router instance, and AxeBoomerangVisual forwards to these
 * calls.
 */
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes
{
    internal static class AxeBoomerangVfxRpc
    {
        const string RpcName = "MT_Sword_AxeBoomerangVfx_v3";
        const int RecentEventCapacity = 128;
        static readonly HashSet<EventKey> Seen = new HashSet<EventKey>();
        static readonly Queue<EventKey> SeenOrder = new Queue<EventKey>();
        static ZRoutedRpc _registeredRouter;
        static long _nextEventId;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            // A router already registered on is skipped, so repeated Game.Start calls do not
            // register the handler twice.
            if (router == null || router == _registeredRouter) return;
            router.Register<Vector3, Vector3, long, bool>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        internal static void Broadcast(Vector3 start, Vector3 end, bool returning)
        {
            var router = ZRoutedRpc.instance;
            var sender = ZNet.instance != null ? ZNet.GetUID() : 0L;
            var eventId = Interlocked.Increment(ref _nextEventId);
            // If the counter wraps to zero or below it restarts at 1, because receivers reject ids
            // that are not positive.
            if (eventId <= 0L) { Interlocked.Exchange(ref _nextEventId, 1L); eventId = 1L; }
            if (MarkSeen(sender, eventId)) MTSwordPlugin.Current?.AxeBoomerangVisual?.Show(start, end, returning);
            if (router == null) return;
            SwordProfiler.CountRpc();
            router.InvokeRoutedRPC(0L, RpcName, start, end, eventId, returning);
        }

        static void OnVfx(long sender, Vector3 start, Vector3 end, long eventId, bool returning)
        {
            // Segments shorter than 0.1 units are ignored.
            if (eventId <= 0L || (end - start).sqrMagnitude < .01f || !MarkSeen(sender, eventId)) return;
            MTSwordPlugin.Current?.AxeBoomerangVisual?.Show(start, end, returning);
        }

        static bool MarkSeen(long sender, long eventId)
        {
            var key = new EventKey(sender, eventId);
            if (!Seen.Add(key)) return false;
            SeenOrder.Enqueue(key);
            // Once more than 128 keys are held the oldest is evicted, so only recent events are
            // deduplicated.
            if (SeenOrder.Count > RecentEventCapacity) Seen.Remove(SeenOrder.Dequeue());
            return true;
        }

        readonly struct EventKey : System.IEquatable<EventKey>
        {
            readonly long _sender;
            readonly long _eventId;
            internal EventKey(long sender, long eventId) { _sender = sender; _eventId = eventId; }
            public bool Equals(EventKey other) { return _sender == other._sender && _eventId == other._eventId; }
            public override bool Equals(object obj) { return obj is EventKey key && Equals(key); }
            public override int GetHashCode() { return (_sender.GetHashCode() * 397) ^ _eventId.GetHashCode(); }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AxeBoomerangVfxRegistrationPatch
    {
        static void Postfix() { AxeBoomerangVfxRpc.Register(); }
    }

    internal sealed class AxeBoomerangVisual : MonoBehaviour
    {
        internal void PlayNetworked(Vector3 start, Vector3 end, bool returning)
        {
            AxeBoomerangVfxRpc.Broadcast(start, end, returning);
        }

        internal void Show(Vector3 start, Vector3 end, bool returning)
        {
            WeaponArtLooks.AxeBoomerang(start, end, returning);
        }

        internal void Hide()
        {
        }
    }
}
