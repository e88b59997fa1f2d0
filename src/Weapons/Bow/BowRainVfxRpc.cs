/*
 * Sends the rain visual to every peer and shows it at most once for each pair of sender and event
 * id. Broadcast validates the event and shows it locally under the local UID, then routes the same
 * arguments to everyone; OnVfx applies the same checks and de-duplication when they arrive. A set
 * holds the last 64 keys, and a queue records the order in which they were added. Register binds
 * the handler once per router instance and runs after Game.Start.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal static class BowRainVfxRpc
    {
        private const string RpcName = "MT_Sword_BowRainVfx_v2";
        private const int RecentEventCapacity = 64;
        private static readonly HashSet<EventKey> Seen = new HashSet<EventKey>();
        private static readonly Queue<EventKey> SeenOrder = new Queue<EventKey>();
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Binding the same router twice is skipped; a different router instance is registered
            // again.
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<Vector3, float, int, float, int, long>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        internal static void Broadcast(Vector3 center, float radius, int arrowCount, float duration, int elementKind, long eventId)
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Without a network instance the local key uses sender 0.
            long localUid = ZNet.instance != null ? ZNet.GetUID() : 0L;
            if (Validate(center, radius, arrowCount, duration, elementKind, eventId) && MarkSeen(localUid, eventId))
                MTSwordPlugin.Current?.BowRainVisual?.Show(center, radius, arrowCount, duration, elementKind, eventId);
            if (router == null) return;
            // Shown locally first; the routed copy from this sender is then dropped as already seen.
            Runtime.SwordProfiler.CountRpc();
            router.InvokeRoutedRPC(0L, RpcName, center, radius, arrowCount, duration, elementKind, eventId);
        }

        private static void OnVfx(long sender, Vector3 center, float radius, int arrowCount, float duration, int elementKind, long eventId)
        {
            if (!Validate(center, radius, arrowCount, duration, elementKind, eventId) || !MarkSeen(sender, eventId)) return;
            MTSwordPlugin.Current?.BowRainVisual?.Show(center, radius, arrowCount, duration, elementKind, eventId);
        }

        private static bool Validate(Vector3 center, float radius, int arrowCount, float duration, int elementKind, long eventId)
        {
            // Accepts radius in (0, 8], 1 to 48 arrows, duration in (0, 6], element kinds 0 to 5
            // and positive ids only, which covers the values the runtime sends.
            return IsFinite(center) && IsFinite(radius) && radius > 0f && radius <= 8f && arrowCount > 0 && arrowCount <= 48 && IsFinite(duration) && duration > 0f && duration <= 6f && elementKind >= 0 && elementKind <= 5 && eventId > 0L;
        }

        private static bool MarkSeen(long sender, long eventId)
        {
            var key = new EventKey(sender, eventId);
            if (!Seen.Add(key)) return false;
            SeenOrder.Enqueue(key);
            // The 65th key evicts the oldest, so an event that arrives again after 64 newer ones
            // is shown a second time.
            if (SeenOrder.Count > RecentEventCapacity) Seen.Remove(SeenOrder.Dequeue());
            return true;
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool IsFinite(Vector3 value) { return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z); }

        // Valheim serials are not globally unique; pairing them prevents a competing host from suppressing
        // or aliasing a distinct visual event from another client.
        private readonly struct EventKey : System.IEquatable<EventKey>
        {
            private readonly long _sender;
            private readonly long _eventId;
            internal EventKey(long sender, long eventId) { _sender = sender; _eventId = eventId; }
            public bool Equals(EventKey other) { return _sender == other._sender && _eventId == other._eventId; }
            public override bool Equals(object obj) { return obj is EventKey other && Equals(other); }
            /// <summary>
            /// Combines both fields so that equal ids from different senders usually hash apart.
            /// </summary>
            public override int GetHashCode() { return unchecked(_sender.GetHashCode() * 397 ^ _eventId.GetHashCode()); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    internal static class BowRainVfxRegistrationPatch
    {
        private static void Postfix() { BowRainVfxRpc.Register(); }
    }
}
