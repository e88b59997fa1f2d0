/*
 * Sends NPC purchase requests to the server and reports each result once through the caller's
 * callback. Begin builds a request id from the local UID and a counter, records it as pending with
 * its callback, and then either routes the package or, on the server, handles it directly. The
 * server validates the request, buys with the request id, and returns the result to the sender.
 * ReceiveResult accepts answers only from the server. Update reports expired requests as nothing
 * bought. Handlers are registered once per router instance, and a new router resets waiting
 * requests.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Public;
using UnityEngine;

namespace PRIRONOR.Trade.Runtime
{
    /// <summary>
    /// NPC purchases asked of the server. Each request carries an id that the store's ledger keeps,
    /// so a resent request is answered from its first result; the asker waits at most ten seconds.
    /// </summary>
    internal static class NpcPurchaseRpc
    {
        private const string RequestRpc = "MT_Trade_NpcPurchaseRequest_v1";
        private const string ResultRpc = "MT_Trade_NpcPurchaseResult_v1";
        /// <summary>
        /// The size limit is applied to incoming requests before anything is read.
        /// </summary>
        private const int MaximumPacketSize = 512;
        private static readonly NpcPurchasePending Pending = new NpcPurchasePending();
        private static readonly Dictionary<string, Action<int, int>> Callbacks =
            new Dictionary<string, Action<int, int>>(StringComparer.Ordinal);
        /// <summary>
        /// This remembers which router the handlers were registered on, so each router gets them
        /// once.
        /// </summary>
        private static ZRoutedRpc _router;
        /// <summary>
        /// The counter is never reset, not even by ResetSession, so request ids stay distinct for
        /// the process, for example "npc:123:7".
        /// </summary>
        private static long _sequence;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _router))
                return;
            ResetSession();
            router.Register<ZPackage>(RequestRpc, ReceiveRequest);
            router.Register<ZPackage>(ResultRpc, ReceiveResult);
            _router = router;
        }

        /// <summary>Forgets every waiting request; their callbacks are not called.</summary>
        internal static void ResetSession()
        {
            // Expiring at float.MaxValue puts every entry past its deadline. The callbacks are
            // then dropped without being invoked.
            Pending.Expire(float.MaxValue);
            Callbacks.Clear();
        }

        /// <summary>Requests that waited too long are answered with nothing bought.</summary>
        internal static void Update()
        {
            if (Callbacks.Count == 0)
                return;
            var now = Time.time;
            Pending.Expire(now);
            // The keys are copied first, because removing entries while iterating the dictionary
            // itself would break the enumeration.
            foreach (var requestId in new List<string>(Callbacks.Keys))
                if (!Pending.IsWaiting(requestId, now) && Callbacks.Remove(requestId, out var done))
                    Invoke(done, 0, 0);
        }

        internal static bool Begin(Vector3 point, float radius, string itemId, int maxUnits, int budget,
            Action<int, int> done)
        {
            // False means the callback is never stored or called. Item ids longer than 128
            // characters, or non-positive units or budget, are refused.
            if (MTTradePlugin.Current == null || ZNet.instance == null || string.IsNullOrEmpty(itemId) ||
                itemId.Length > 128 || maxUnits <= 0 || budget <= 0)
                return false;
            Register();
            if (_router == null)
                return false;
            var requestId = "npc:" + ZNet.GetUID() + ":" + (++_sequence);
            // If the pending set refuses the id, nothing is sent and no callback is stored.
            if (!Pending.Begin(requestId, Time.time))
                return false;
            // The callback is stored before sending, because the server path below answers
            // synchronously and must find it.
            Callbacks[requestId] = done;
            var package = new ZPackage();
            package.Write(requestId);
            package.Write(point);
            package.Write(radius);
            package.Write(itemId);
            package.Write(maxUnits);
            package.Write(budget);
            if (ZNet.instance.IsServer())
            {
                package.SetPos(0);
                ReceiveRequest(ZNet.GetUID(), package);
            }
            else
            {
                _router.InvokeRoutedRPC(RequestRpc, package);
            }
            return true;
        }

        private static void ReceiveRequest(long sender, ZPackage package)
        {
            // Only the server handles requests, and oversized packages are dropped unread.
            if (MTTradePlugin.Current == null || package == null || package.Size() > MaximumPacketSize ||
                ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            try
            {
                var requestId = package.ReadString();
                var point = package.ReadVector3();
                var radius = package.ReadSingle();
                var itemId = package.ReadString();
                var maxUnits = package.ReadInt();
                var budget = package.ReadInt();
                // A companion shops around itself, so the radius is capped at 50 m.
                if (!NpcPurchaseLedger.IsValidRequestId(requestId) || !(radius <= 50f))
                    return;
                TradeApi.BuyNear(point, radius, itemId, maxUnits, budget, requestId, out var bought, out var spent);
                var result = new ZPackage();
                result.Write(requestId);
                result.Write(bought);
                result.Write(spent);
                // An answer to the server's own request is handled directly, not routed.
                if (sender == ZNet.GetUID())
                {
                    result.SetPos(0);
                    ReceiveResult(sender, result);
                }
                else
                {
                    _router?.InvokeRoutedRPC(sender, ResultRpc, result);
                }
            }
            catch (Exception exception)
            {
                // Only the exception type is logged, and the request gets no answer. The asker's
                // timeout then reports nothing bought.
                MTTradePlugin.Log?.LogWarning("MT Trade ignored a malformed NPC purchase: " + exception.GetType().Name);
            }
        }

        private static void ReceiveResult(long sender, ZPackage package)
        {
            if (MTTradePlugin.Current == null || package == null || ZNet.instance == null)
                return;
            // The server is this peer when hosting, or else the server peer's UID. With no server
            // peer the value is 0, and every result is rejected.
            var server = ZNet.instance.IsServer() ? ZNet.GetUID()
                : ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0L;
            if (sender != server || server == 0L)
                return;
            try
            {
                var requestId = package.ReadString();
                var bought = package.ReadInt();
                var spent = package.ReadInt();
                // A late answer clears its entry but reports nothing bought, as its timeout would.
                if (Callbacks.Remove(requestId, out var done))
                {
                    var waiting = Pending.Resolve(requestId, Time.time);
                    Invoke(done, waiting ? bought : 0, waiting ? spent : 0);
                }
            }
            catch (Exception exception)
            {
                MTTradePlugin.Log?.LogWarning("MT Trade ignored a malformed NPC purchase result: " + exception.GetType().Name);
            }
        }

        private static void Invoke(Action<int, int> done, int bought, int spent)
        {
            // A throwing callback is logged, so it cannot stop Update's loop or an RPC handler.
            try { done?.Invoke(bought, spent); }
            catch (Exception exception) { MTTradePlugin.Log?.LogError("NPC purchase callback failed: " + exception.GetType().Name); }
        }
    }
}
