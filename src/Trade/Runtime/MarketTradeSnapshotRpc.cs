/*
 * Lets the local player ask the server for a trader store's stock, cash and buy prices, and hands
 * back the checked reply through an event. RequestSnapshot records a pending entry under a
 * generated request id and sends the player and store ids. ReceiveRequest acts only on the server:
 * it rechecks the player, the store, the world and the rules, refreshes the store, and writes its
 * stock. ReceiveResponse accepts only a reply that matches a pending entry, then raises
 * SnapshotReceived. The Pending dictionary and the PendingOrder queue are shared between send and
 * receive, and Register must run before any message can be handled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Market;
using UnityEngine;

namespace PRIRONOR.Trade.Runtime;

internal static class MarketTradeSnapshotRpc
{
    /// <summary>
    /// Holds what a request asked about, so a reply can be matched to the same store object, player
    /// object and player id.
    /// </summary>
    private sealed class PendingSnapshot
    {
        public ZDOID StoreId { get; }
        public ZDOID PlayerZdoId { get; }
        public long PlayerId { get; }

        public PendingSnapshot(ZDOID storeId, ZDOID playerZdoId, long playerId)
        {
            StoreId = storeId;
            PlayerZdoId = playerZdoId;
            PlayerId = playerId;
        }
    }

    private const string RequestRpc = "MT_Trade_RequestSnapshot_v2";
    private const string ResponseRpc = "MT_Trade_ReceiveSnapshot_v2";
    /// <summary>
    /// The request cap is checked both when sending and when receiving; the response cap is 32 *
    /// 1024 = 32768 bytes.
    /// </summary>
    private const int MaximumRequestSize = 256;
    private const int MaximumResponseSize = 32 * 1024;
    private const int MaximumPendingRequests = 64;
    /// <summary>
    /// Pending maps each request id to its details, and PendingOrder keeps the ids in send order so
    /// the oldest can be evicted.
    /// </summary>
    private static readonly Dictionary<string, PendingSnapshot> Pending = new();
    private static readonly Queue<string> PendingOrder = new();
    /// <summary>
    /// This is the router the handlers were registered on, so repeated calls on the same instance
    /// do nothing, while a new instance triggers a reset and fresh registration.
    /// </summary>
    private static ZRoutedRpc? _router;
    private static long _requestSequence;

    /// <summary>
    /// ResetSession clears this, so subscribers must subscribe again after each new router
    /// registration.
    /// </summary>
    internal static event Action<MarketTradeSnapshot>? SnapshotReceived;

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || ReferenceEquals(router, _router)) return;
        // The reset runs before registering, so pending ids and subscribers from an earlier router
        // are not carried into the new one.
        ResetSession();
        router.Register<ZPackage>(RequestRpc, ReceiveRequest);
        router.Register<ZPackage>(ResponseRpc, ReceiveResponse);
        _router = router;
        MarketTradeOperationRpc.Register();
        NpcPurchaseRpc.Register();
    }

    internal static void ResetSession()
    {
        Pending.Clear();
        PendingOrder.Clear();
        SnapshotReceived = null;
    }

    /// <summary>
    /// Returns true once the request is sent or handled locally, which does not guarantee a reply;
    /// it returns false when the caller is not the living local owner, the store is unavailable, or
    /// network objects are missing.
    /// </summary>
    internal static bool RequestSnapshot(MarketTraderStore store, Player player)
    {
        if (store == null || player == null || !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() || !store.IsAvailable(player) || !player.IsOwner() || ZNet.instance == null || ZRoutedRpc.instance == null) return false;
        var storeView = store.GetComponent<ZNetView>();
        var playerView = player.GetComponent<ZNetView>();
        if (storeView == null || !storeView.IsValid() || playerView == null || !playerView.IsValid() || storeView.GetZDO() == null || playerView.GetZDO() == null) return false;
        // Registering here covers the case where the Game.Start patch ran before a router existed.
        Register();
        if (_router == null) return false;
        // For player id 12345 on the seventh request this gives "mttrade:12345:7".
        var requestId = NextRequestId(player.GetPlayerID());
        Pending[requestId] = new PendingSnapshot(storeView.GetZDO().m_uid, playerView.GetZDO().m_uid, player.GetPlayerID());
        PendingOrder.Enqueue(requestId);
        while (PendingOrder.Count > MaximumPendingRequests) Pending.Remove(PendingOrder.Dequeue());
        // The field order here must match the reads in ReceiveRequest: request id, player ZDOID,
        // player id, store ZDOID, world UID.
        var package = new ZPackage();
        package.Write(requestId);
        package.Write(playerView.GetZDO().m_uid);
        package.Write(player.GetPlayerID());
        package.Write(storeView.GetZDO().m_uid);
        package.Write(ZNet.instance.GetWorldUID());
        if (package.Size() > MaximumRequestSize) { Pending.Remove(requestId); return false; }
        // On the server the package is rewound to position 0 and handled directly, so reading
        // starts again at the request id.
        if (ZNet.instance.IsServer()) { package.SetPos(0); ReceiveRequest(ZNet.GetUID(), package); }
        else _router.InvokeRoutedRPC(RequestRpc, package);
        return true;
    }

    private static void ReceiveRequest(long sender, ZPackage package)
    {
        if (MTTradePlugin.Current == null || package == null || package.Size() <= 0 || package.Size() > MaximumRequestSize || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return;
        try
        {
            var requestId = package.ReadString();
            var playerZdoId = package.ReadZDOID();
            var playerId = package.ReadLong();
            var storeZdoId = package.ReadZDOID();
            var worldId = package.ReadLong();
            // The request id must not be blank and can be at most MaximumPendingRequests, that is
            // 64, characters long.
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > MaximumPendingRequests || playerZdoId.Equals(ZDOID.None) || storeZdoId.Equals(ZDOID.None) || playerId <= 0) return;
            var playerInstance = ZNetScene.instance.FindInstance(playerZdoId);
            var player = playerInstance != null ? playerInstance.GetComponent<Player>() : null;
            var playerView = playerInstance != null ? playerInstance.GetComponent<ZNetView>() : null;
            var storeInstance = ZNetScene.instance.FindInstance(storeZdoId);
            var store = storeInstance != null ? storeInstance.GetComponent<MarketTraderStore>() : null;
            var storeView = storeInstance != null ? storeInstance.GetComponent<ZNetView>() : null;
            if (player == null || playerView == null || !playerView.IsValid() || playerView.GetZDO() == null || store == null || storeView == null || !storeView.IsValid() || storeView.GetZDO() == null) return;
            // The store must initialize before the two refresh calls run, and both run before the
            // state is read, so any change they make shows up in the reply.
            if (!store.IsAvailable(player) || !store.InitializeOnServer()) return;
            store.CirculateOnServer();
            store.EnsureOrderOnServer();
            var worldUid = ZNet.instance.GetWorldUID();
            var distanceSqr = (player.transform.position - store.transform.position).sqrMagnitude;
            // Beyond the shared rules, the live player's id and ZDOID must equal the values in the
            // request.
            if (!MarketTradeRequestRules.CanReadSnapshot(true, sender, playerView.GetZDO().GetOwner(), storeView.GetZDO().GetOwner(), ZNet.GetUID(), !player.IsDead(), worldId == worldUid && worldUid > 0, distanceSqr) || player.GetPlayerID() != playerId || !playerView.GetZDO().m_uid.Equals(playerZdoId)) return;
            if (!MarketStoreZdoState.TryRead(storeView, out var state)) return;
            // The reply is written as a header, then the entry count, then id, quantity and price
            // for each entry, which is the order ReceiveResponse reads.
            var response = new ZPackage();
            response.Write(requestId);
            response.Write(worldUid);
            response.Write(playerZdoId);
            response.Write(playerId);
            response.Write(storeZdoId);
            response.Write(state.Revision);
            response.Write(state.Cash);
            response.Write(state.Stock.Count);
            for (var i = 0; i < state.Stock.Count; i++)
            {
                response.Write(state.Stock[i].ItemId);
                response.Write(state.Stock[i].Quantity);
                // Entries with no stock are sent with price 0 and are not priced by the store.
                response.Write(state.Stock[i].Quantity > 0 ? store.GetBuyUnitPrice(state.Stock[i].ItemId) : 0);
            }
            // An oversized reply is dropped, and the client's pending entry stays until it is
            // evicted.
            if (response.Size() > MaximumResponseSize) return;
            if (sender == ZNet.GetUID()) { response.SetPos(0); ReceiveResponse(sender, response); }
            else _router?.InvokeRoutedRPC(sender, ResponseRpc, response);
        }
        catch (Exception error)
        {
            // A short or malformed package ends up here and is logged by exception type only.
            MTTradePlugin.Log?.LogWarning("MT Trade ignored a malformed snapshot request: " + error.GetType().Name);
        }
    }

    private static void ReceiveResponse(long sender, ZPackage package)
    {
        if (MTTradePlugin.Current == null || package == null || package.Size() <= 0 || package.Size() > MaximumResponseSize || ZNet.instance == null) return;
        // A client accepts replies only from its server peer, while the server accepts the replies
        // it delivers to itself.
        if (!ZNet.instance.IsServer())
        {
            var serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null || serverPeer.m_uid != sender) return;
        }
        try
        {
            var requestId = package.ReadString();
            var worldUid = package.ReadLong();
            var playerZdoId = package.ReadZDOID();
            var playerId = package.ReadLong();
            var storeZdoId = package.ReadZDOID();
            var revision = package.ReadLong();
            var cash = package.ReadInt();
            var count = package.ReadInt();
            // The reply is rejected if its id is unknown or already evicted, if any echoed id or
            // the world differs, if the revision is not positive, if cash is outside 0 to
            // 2,000,000,000, or if the count is outside 0 to 128.
            if (string.IsNullOrWhiteSpace(requestId) || !Pending.TryGetValue(requestId, out var pending) || pending.PlayerId != playerId || !pending.PlayerZdoId.Equals(playerZdoId) || !pending.StoreId.Equals(storeZdoId) || worldUid != ZNet.instance.GetWorldUID() || playerZdoId.Equals(ZDOID.None) || revision <= 0 || cash < 0 || cash > 2000000000 || count < 0 || count > 128) return;
            var entries = new List<MarketStockEntry>(count);
            var quotes = new List<MarketTradeQuote>(count);
            for (var i = 0; i < count; i++)
            {
                var itemId = package.ReadString();
                var quantity = package.ReadInt();
                var buyUnitPrice = package.ReadInt();
                // A single bad or duplicate entry discards the whole reply and leaves the pending
                // entry in place.
                if (string.IsNullOrWhiteSpace(itemId) || itemId.Length > 128 || quantity < 0 || quantity > 1000000 || Contains(entries, itemId)) return;
                var quote = new MarketTradeQuote(itemId, buyUnitPrice);
                if (!MarketTradeQuoteRules.IsValid(quote)) return;
                entries.Add(new MarketStockEntry(itemId, quantity));
                quotes.Add(quote);
            }
            // The entry is removed only after every item has passed, so a second reply with the
            // same id is ignored.
            Pending.Remove(requestId);
            // Errors thrown by subscribers are caught here and logged as errors, apart from errors
            // in the package data.
            try { SnapshotReceived?.Invoke(new MarketTradeSnapshot(storeZdoId, playerId, revision, cash, entries, quotes)); }
            catch (Exception error) { MTTradePlugin.Log?.LogError("MT Trade snapshot consumer failed: " + error.GetType().Name); }
        }
        catch (Exception error)
        {
            MTTradePlugin.Log?.LogWarning("MT Trade ignored a malformed snapshot response: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Uses an ordinal comparison and a linear scan, which the 128-entry limit keeps short.
    /// </summary>
    private static bool Contains(IList<MarketStockEntry> entries, string itemId)
    {
        for (var i = 0; i < entries.Count; i++)
            if (string.Equals(entries[i].ItemId, itemId, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string NextRequestId(long playerId)
    {
        // The counter resets to 0 before it could overflow, so the next id continues from 1.
        if (_requestSequence == long.MaxValue) _requestSequence = 0;
        _requestSequence++;
        return "mttrade:" + playerId + ":" + _requestSequence;
    }
}

/// <summary>
/// Registers the handlers when the game starts.
/// </summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class MarketTradeSnapshotRpcRegistrationPatch
{
    private static void Postfix()
    {
        MarketTradeSnapshotRpc.Register();
    }
}
