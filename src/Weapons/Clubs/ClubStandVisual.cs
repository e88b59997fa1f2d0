/*
 * Shows the club stand visual on every peer, at most once per event. Broadcast tags each event
 * with this peer's UID and a rising id. It shows the visual locally at once, then sends it to
 * everybody. OnVfx rejects malformed events and any sender/id pair MarkSeen already holds, so a
 * copy of an event already shown is ignored. MarkSeen keeps the last 128 keys in a set with a FIFO
 * queue beside it, so memory stays bounded. ClubStandVisual is the component callers use:
 * PlayNetworked goes through the RPC, and Show plays the bubble, camera shake, rocks and optional
 * sound.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal static class ClubStandVfxRpc
{
    private const string RpcName = "MT_Sword_ClubStandVfx_v2";
    /// <summary>
    /// Once a 129th key is added the oldest is evicted, so a duplicate arriving more than 128
    /// events later would be shown again.
    /// </summary>
    private const int RecentEventCapacity = 128;
    private static readonly HashSet<EventKey> Seen = new();
    /// <summary>
    /// Insertion order of Seen; the two collections hold the same keys and must be changed
    /// together.
    /// </summary>
    private static readonly Queue<EventKey> SeenOrder = new();
    private static ZRoutedRpc _registeredRouter;
    /// <summary>
    /// Per-peer event counter, advanced with Interlocked so concurrent callers get distinct ids.
    /// </summary>
    private static long _nextEventId;

    internal static void Register()
    {
        ZRoutedRpc router = ZRoutedRpc.instance;
        if (router is null || ReferenceEquals(router, _registeredRouter))
            return;

        router.Register<Vector3, float, long>(RpcName, OnVfx);
        _registeredRouter = router;
    }

    internal static void Broadcast(Vector3 center, float duration)
    {
        ZRoutedRpc router = ZRoutedRpc.instance;
        // With no ZNet the sender part of the key falls back to 0.
        long sender = ZNet.instance != null ? ZNet.GetUID() : 0L;
        long eventId = Interlocked.Increment(ref _nextEventId);
        // After long.MaxValue the increment wraps to a negative value; restarting at 1 keeps ids
        // positive, which OnVfx requires.
        if (eventId <= 0L)
        {
            Interlocked.Exchange(ref _nextEventId, 1L);
            eventId = 1L;
        }

        // The event is marked before sending, so a copy coming back under the same key is dropped
        // instead of shown twice.
        if (MarkSeen(sender, eventId))
            MTSwordPlugin.Current?.ClubStandVisual?.Show(center, duration);

        // Without a router the local display above is the only one.
        if (router is null)
            return;

        Runtime.SwordProfiler.CountRpc();
        router.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, center, duration,
            eventId);
    }

    private static void OnVfx(
        long sender,
        Vector3 center,
        float duration,
        long eventId)
    {
        // Rejects non-positive ids and durations that are NaN, infinite, zero or negative, or over
        // 20 seconds.
        if (eventId <= 0L ||
            float.IsNaN(duration) ||
            float.IsInfinity(duration) ||
            duration <= 0f ||
            duration > 20f ||
            !MarkSeen(sender, eventId))
        {
            return;
        }

        MTSwordPlugin.Current?.ClubStandVisual?.Show(center, duration);
    }

    /// <summary>
    /// Returns true only the first time a key is seen, and evicts the oldest key once the window
    /// exceeds its capacity.
    /// </summary>
    private static bool MarkSeen(long sender, long eventId)
    {
        EventKey key = new(sender, eventId);
        if (!Seen.Add(key))
            return false;

        SeenOrder.Enqueue(key);
        if (SeenOrder.Count > RecentEventCapacity)
            Seen.Remove(SeenOrder.Dequeue());

        return true;
    }

    private readonly struct EventKey : IEquatable<EventKey>
    {
        private readonly long _sender;
        private readonly long _eventId;

        internal EventKey(long sender, long eventId)
        {
            _sender = sender;
            _eventId = eventId;
        }

        public bool Equals(EventKey other) =>
            _sender == other._sender && _eventId == other._eventId;

        public override bool Equals(object obj) =>
            obj is EventKey key && Equals(key);

        /// <summary>
        /// Mixes both longs with the multiplier 397 so pairs that differ in either field tend to
        /// hash apart.
        /// </summary>
        public override int GetHashCode() =>
            (_sender.GetHashCode() * 397) ^ _eventId.GetHashCode();
    }
}

[HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
internal static class ClubStandVfxRegistrationPatch
{
    private static void Postfix()
    {
        ClubStandVfxRpc.Register();
    }
}

internal sealed class ClubStandVisual : MonoBehaviour
{
    internal void PlayNetworked(Vector3 center, float duration) =>
        ClubStandVfxRpc.Broadcast(center, duration);

    internal void Show(Vector3 center, float duration)
    {
        ClubBubbleVisual.Expand(center, duration);
        GameCamera.instance?.AddShake(center,
            8f,
            0.4f, false);
        // Rocks are spawned for the same duration the bubble uses.
        ClubRockPool.SpawnGravityRocks(center, duration, false, 3f);
        if (SwordPresentationConfig.AbilitySounds)
            SwordVanillaFx.SpawnFirst(center, null,
                new[] { "sfx_metal_blocked", "sfx_wood_blocked",
                    "sfx_sledge_hit" });
    }

    internal void Hide() { }
}
