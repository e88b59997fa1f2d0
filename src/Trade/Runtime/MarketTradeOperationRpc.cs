/*
 * Runs a two-phase trade between the local player and a trader store over four routed calls. The
 * client builds a purchase, sale or recovery request and records it in Pending, then sends it. The
 * server checks identity, distance and price, writes a Prepared operation into the store's ZDO
 * state by compare-and-exchange, and answers. The client applies the trade to its own player and
 * reports the result with its stored receipt; the server then settles, cancels or flags the
 * operation and sends a completion that clears the receipt. Register must run before any call
 * arrives, each prepared package goes out through SendPreparedRequest, and on a hosting peer each
 * hop calls the receiving method directly.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Trade.Career;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Market;
using UnityEngine;
namespace PRIRONOR.Trade.Runtime {
    internal static class MarketTradeOperationRpc {
        /// <summary>
        /// Client-side record of one request in flight, keyed in Pending by the id the client
        /// expects replies under. For purchases and sales ExpectedOperationId is that same id. For
        /// recovery it is the id from the player's stored receipt, or empty when there is none, and
        /// the item fields come from that receipt or are zero.
        /// </summary>
        private sealed class PendingOperation {
            public ZDOID StoreId { get; }
            public ZDOID PlayerZdoId { get; }
            public long PlayerId { get; }
            /// <summary>
            /// Settable because ReceiveOperation rekeys a recovery entry to the operation the
            /// server returned and copies that operation's values into it.
            /// </summary>
            public string ExpectedOperationId { get; set; }
            public string ItemId { get; set; }
            public int Quantity { get; set; }
            public int ExpectedTotal { get; set; }
            public long QuoteRevision { get; set; }
            public bool IsRecovery { get; }
            /// <summary>
            /// Set by SendPreparedRequest. Replies for an entry that was never sent are ignored,
            /// and only unsent entries are removed by DiscardUnsubmittedForStore or by trimming in
            /// AddPending.
            /// </summary>
            public bool Submitted { get; set; }
            public PendingOperation(
                ZDOID storeId, ZDOID playerZdoId, long playerId, string expectedOperationId,
                string itemId, int quantity, int expectedTotal, long quoteRevision, bool isRecovery) {
                StoreId = storeId;
                PlayerZdoId = playerZdoId;
                PlayerId = playerId;
                // Null arguments become empty strings at construction, so the Length and Equals
                // checks in ReceiveOperation work on strings.
                ExpectedOperationId = expectedOperationId ?? string.Empty;
                ItemId = itemId ?? string.Empty;
                Quantity = quantity;
                ExpectedTotal = expectedTotal;
                QuoteRevision = quoteRevision;
                IsRecovery = isRecovery;
            }
        }
        /// <summary>
        /// Requests and results travel to the server; operation responses and completions go back
        /// to the requesting peer.
        /// </summary>
        private const string RequestRpc = "MT_Trade_RequestOperation_v2";
        private const string OperationRpc = "MT_Trade_ReceiveOperation_v2";
        private const string ResultRpc = "MT_Trade_OperationResult_v2";
        private const string CompletionRpc = "MT_Trade_OperationCompletion_v2";
        /// <summary>
        /// Checked both when a package is built and when one is received; an oversized package is
        /// dropped without any reply.
        /// </summary>
        private const int MaximumPacketSize = 1024;
        /// <summary>
        /// New requests are refused once Pending holds this many entries, and AddPending trims the
        /// oldest unsent entries beyond this count.
        /// </summary>
        private const int MaximumPending = 256;
        /// <summary>
        /// Request kinds lead a request packet, response kinds lead an operation response, and
        /// result kinds follow the identity block in a result packet.
        /// </summary>
        private const int PurchaseRequest = 1;
        private const int RecoveryRequest = 2;
        private const int SellRequest = 3;
        private const int PreparedResponse = 1;
        private const int RejectedResponse = 2;
        private const int SettledResponse = 3;
        private const int ReviewRequiredResponse = 4;
        private const int AppliedResult = 1;
        private const int FailedResult = 2;
        private const int ReviewResult = 3;
        /// <summary>
        /// Pending holds client requests by operation id. PendingOrder keeps their insertion order
        /// for trimming and may still list ids that were already removed from Pending.
        /// </summary>
        private static readonly Dictionary<string, PendingOperation> Pending = new();
        private static readonly Queue<string> PendingOrder = new();
        /// <summary>
        /// The router the handlers were registered on. Register compares against it, so one router
        /// is registered only once, and a new router clears Pending first.
        /// </summary>
        private static ZRoutedRpc _router;
        /// <summary>
        /// Client handler for the server's answer to a request. Packets are taken only from the
        /// server peer, or from this peer when it hosts, and only for an entry that was submitted.
        /// Every branch except the prepared one just ends the entry and tells the window.
        /// </summary>
        private static void ReceiveOperation(long sender, ZPackage package) {
            if (MTTradePlugin.Current == null || package == null || package.Size() <= 0 ||
                package.Size() > MaximumPacketSize || ZNet.instance == null || !IsServerSender(sender)) {
                return;
            }
            try {
                // Every response starts with its kind and the request's own id, which is the key
                // the entry was stored under.
                int responseKind = package.ReadInt();
                string responseOperationId = package.ReadString();
                if (string.IsNullOrWhiteSpace(responseOperationId) ||
                    !Pending.TryGetValue(responseOperationId, out PendingOperation pending) || !pending.Submitted) {
                    return;
                }
                if (responseKind == RejectedResponse) {
                    Pending.Remove(responseOperationId);
                    // A recovery sent without a stored receipt carries an empty expected id, so
                    // its rejection ends without telling the window. Any other rejection is
                    // reported as a failure.
                    if (!pending.IsRecovery || pending.ExpectedOperationId.Length > 0) {
                        MarketTradeWindow.Instance?.OnOperationFinished(false);
                    }
                    return;
                }
                if (responseKind == ReviewRequiredResponse) {
                    Pending.Remove(responseOperationId);
                    MarketTradeWindow.Instance?.OnOperationRequiresReview();
                    return;
                }
                if (responseKind == SettledResponse) {
                    // A settled response carries the operation's real id after the request id. For
                    // recovery the two differ, and the receipt is cleared only if it names the
                    // real id.
                    string receivedOperationId = package.ReadString();
                    Pending.Remove(responseOperationId);
                    ClearReceiptAfterSettlement(receivedOperationId);
                    MarketTradeWindow.Instance?.OnOperationFinished(true);
                    return;
                }
                // Unknown kinds are ignored and leave the entry in place.
                if (responseKind != PreparedResponse) {
                    return;
                }
                // Reads the fields in WriteOperation's order. The enum fields are cast from raw
                // ints, so IsValid and the Prepared check right after are what reject bad values.
                ReadOperation(package, out MarketTradeOperation operation);
                if (!MarketTradeOperationRules.IsValid(operation) || operation.State != MarketTradeOperationState.Prepared) {
                    Pending.Remove(responseOperationId);
                    MarketTradeWindow.Instance?.OnOperationFinished(false);
                    return;
                }
                // Recovery answers with an existing operation whose id differs from the request's
                // fresh id. The entry moves to the operation's id and takes its values, because
                // the result, the server's completion and later lookups all use that id. For
                // example, a recovery sent as id A for stored operation B is kept under B from
                // here on.
                if (!string.Equals(responseOperationId, operation.OperationId, StringComparison.Ordinal)) {
                    Pending.Remove(responseOperationId);
                    pending.ExpectedOperationId = operation.OperationId;
                    pending.ItemId = operation.ItemId;
                    pending.Quantity = operation.Quantity;
                    pending.ExpectedTotal = operation.AgreedTotal;
                    pending.QuoteRevision = operation.QuoteRevision;
                    pending.Submitted = true;
                    Pending[operation.OperationId] = pending;
                }
                Player player = Player.m_localPlayer;
                ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
                // The operation must belong to this player and this player object, and it must be
                // a buy or a sell. A fresh purchase or sale must match the item, quantity, total
                // and quote revision it asked for. A recovery that named an operation must match
                // that id and, after rekeying, the copied values. A recovery without a receipt
                // accepts the active operation the server found.
                if (operation.PlayerId != pending.PlayerId ||
                    (operation.Direction != MarketTradeDirection.PlayerBuys &&
                    operation.Direction != MarketTradeDirection.PlayerSells) ||
                    player == null || player.GetPlayerID() != pending.PlayerId || playerView == null ||
                    !playerView.IsValid() || playerView.GetZDO() == null ||
                    !playerView.GetZDO().m_uid.Equals(pending.PlayerZdoId) ||
                    (!pending.IsRecovery && (!operation.ItemId.Equals(pending.ItemId, StringComparison.Ordinal) ||
                    operation.Quantity != pending.Quantity || operation.AgreedTotal != pending.ExpectedTotal ||
                    operation.QuoteRevision != pending.QuoteRevision)) ||
                    (pending.ExpectedOperationId.Length > 0 &&
                    (!operation.OperationId.Equals(pending.ExpectedOperationId, StringComparison.Ordinal) ||
                    !operation.ItemId.Equals(pending.ItemId, StringComparison.Ordinal) ||
                    operation.Quantity != pending.Quantity || operation.AgreedTotal != pending.ExpectedTotal ||
                    operation.QuoteRevision != pending.QuoteRevision))) {
                    // RejectedResponse has the same value as FailedResult, so the server reads
                    // this as a failed result with an empty receipt and tries to cancel the
                    // prepared operation. The entry stays in Pending until the completion arrives.
                    SendResult(operation.OperationId, pending, RejectedResponse, string.Empty);
                    return;
                }
                // The prefab is looked up by the operation's item id and passed to TryApply as it
                // is, including when it is null.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(operation.ItemId) : null;
                MarketPlayerTradeResult result = MarketPlayerTradeExecutor.TryApply(player, operation, prefab, false);
                // Only a sale applied by this call updates the career code. The store object is
                // looked up by the recorded store id and may be null when that object is not
                // loaded.
                if (result == MarketPlayerTradeResult.Applied &&
                    operation.Direction == MarketTradeDirection.PlayerSells) {
                    GameObject storeObject = ZNetScene.instance != null
                        ? ZNetScene.instance.FindInstance(pending.StoreId)
                        : null;
                    MerchantCareer.OnSaleApplied(player,
                        storeObject != null ? storeObject.GetComponent<MarketTraderStore>() : null,
                        operation.ItemId, operation.Quantity, operation.AgreedTotal);
                }
                // Applied and AlreadyApplied both count as applied, so a repeated delivery of the
                // same prepared operation still lets the server settle. RequiresReview maps to
                // review, and every other outcome maps to failure.
                int resultKind = result == MarketPlayerTradeResult.Applied || result == MarketPlayerTradeResult.AlreadyApplied
                    ? AppliedResult
                    : result == MarketPlayerTradeResult.RequiresReview ? ReviewResult : FailedResult;
                // The raw stored receipt travels with the result. The server settles only if the
                // receipt parses, matches the operation and says applied. A failure sent with a
                // non-empty receipt is flagged for review rather than cancelled.
                string receipt = string.Empty;
                if (player.m_customData != null) {
                    player.m_customData.TryGetValue("mt_trade_receipt_v1", out receipt);
                }
                SendResult(operation.OperationId, pending, resultKind, receipt ?? string.Empty);
            } catch (Exception exception) {
                MTTradePlugin.Log?.LogWarning("MT Trade could not apply a prepared operation: " + exception.GetType().Name);
            }
        }
        /// <summary>
        /// Sends the client's outcome for a prepared operation. The identity comes from the pending
        /// entry rather than from the operation, so the server checks it against the player, player
        /// object and store the request was made for. The world id is this peer's current one.
        /// </summary>
        private static void SendResult(
            string operationId, PendingOperation pending, int resultKind, string serializedReceipt) {
            if (_router == null || pending == null || ZNet.instance == null) {
                return;
            }
            ZPackage package = new();
            package.Write(operationId);
            package.Write(pending.PlayerZdoId);
            package.Write(pending.PlayerId);
            package.Write(pending.StoreId);
            package.Write(ZNet.instance.GetWorldUID());
            package.Write(resultKind);
            package.Write(serializedReceipt ?? string.Empty);
            // An oversized result is dropped, leaving the server operation prepared and the entry
            // pending.
            if (package.Size() > MaximumPacketSize) {
                return;
            }
            // On a hosting peer the package is rewound, since writing left its position at the
            // end, and handed straight to ReceiveResult with this peer's id as sender. Otherwise
            // it goes out as a routed call, and ReceiveResult acts on it only on the server.
            if (ZNet.instance.IsServer()) {
                package.SetPos(0);
                ReceiveResult(ZNet.GetUID(), package);
            } else {
                _router.InvokeRoutedRPC(ResultRpc, package);
            }
        }
        /// <summary>
        /// Client handler for the server's final word on an operation. The packet must come from
        /// the server, and every identity field must match the pending entry and the current world,
        /// so a stray or stale completion changes nothing.
        /// </summary>
        private static void ReceiveCompletion(long sender, ZPackage package) {
            if (MTTradePlugin.Current == null || package == null || package.Size() <= 0 ||
                package.Size() > MaximumPacketSize || ZNet.instance == null || !IsServerSender(sender)) {
                return;
            }
            try {
                string operationId = package.ReadString();
                ZDOID playerZdoId = package.ReadZDOID();
                long playerId = package.ReadLong();
                ZDOID storeId = package.ReadZDOID();
                long worldId = package.ReadLong();
                bool settled = package.ReadBool();
                if (!Pending.TryGetValue(operationId, out PendingOperation pending) ||
                    pending.PlayerId != playerId || !pending.PlayerZdoId.Equals(playerZdoId) ||
                    !pending.StoreId.Equals(storeId) || worldId != ZNet.instance.GetWorldUID()) {
                    return;
                }
                // The entry is removed before the outcome is handled, so a repeated completion for
                // the same id finds no entry and is ignored.
                Pending.Remove(operationId);
                // An unsettled completion covers both a cancelled operation and one flagged for
                // review by ReceiveResult; the window sees both as a failure.
                if (!settled) {
                    MarketTradeWindow.Instance?.OnOperationFinished(false);
                    return;
                }
                ClearReceiptAfterSettlement(operationId);
                MarketTradeWindow.Instance?.OnOperationFinished(true);
            } catch (Exception exception) {
                MTTradePlugin.Log?.LogWarning("MT Trade ignored a malformed completion: " + exception.GetType().Name);
            }
        }
        /// <summary>
        /// Removes the local player's stored receipt once the server reports the operation settled,
        /// then writes the profile. Nothing happens unless the receipt reads and names exactly this
        /// operation id, so a settlement for another operation cannot erase a newer receipt.
        /// </summary>
        private static void ClearReceiptAfterSettlement(string operationId) {
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (player == null || profile == null || player.m_customData == null ||
                !MarketPlayerReceiptPersistence.TryRead(player.m_customData, out MarketPlayerReceipt receipt) ||
                receipt == null || !string.Equals(receipt.Operation.OperationId, operationId, StringComparison.Ordinal)) {
                return;
            }
            // Kept so the clear can be undone if the profile cannot be saved.
            string serializedReceipt = player.m_customData["mt_trade_receipt_v1"];
            if (!MarketPlayerReceiptPersistence.TryClear(player.m_customData, operationId, true)) {
                return;
            }
            // SavePlayerData copies the player into the profile and Save writes it; a true result
            // means the cleared state was stored.
            profile.SavePlayerData(player);
            if (profile.Save()) {
                return;
            }
            // The save failed, so the receipt string is put back and saved again. The receipt then
            // stays in the player data for a later recovery request.
            player.m_customData["mt_trade_receipt_v1"] = serializedReceipt;
            profile.SavePlayerData(player);
            profile.Save();
        }
        /// <summary>
        /// Reads in the same order WriteOperation writes: id, player id, item id, direction,
        /// quantity, agreed total, quote revision, state. Changing either order breaks every
        /// prepared response.
        /// </summary>
        private static void ReadOperation(ZPackage package, out MarketTradeOperation operation) {
            string operationId = package.ReadString();
            long playerId = package.ReadLong();
            string itemId = package.ReadString();
            int direction = package.ReadInt();
            int quantity = package.ReadInt();
            int agreedTotal = package.ReadInt();
            long quoteRevision = package.ReadLong();
            int state = package.ReadInt();
            operation = new MarketTradeOperation(operationId, playerId, itemId, (MarketTradeDirection)direction,
                quantity, agreedTotal, quoteRevision, (MarketTradeOperationState)state);
        }
        /// <summary>
        /// Registers the four handlers on the current router. A repeat call with the same router
        /// does nothing. A new router clears Pending and PendingOrder first, so entries from before
        /// do not carry over. Each TryPrepare method calls this, so registration happens at the
        /// latest with the first request.
        /// </summary>
        internal static void Register() {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || router == _router) {
                return;
            }
            Pending.Clear();
            PendingOrder.Clear();
            router.Register<ZPackage>(RequestRpc, ReceiveRequest);
            router.Register<ZPackage>(ResultRpc, ReceiveResult);
            router.Register<ZPackage>(OperationRpc, ReceiveOperation);
            router.Register<ZPackage>(CompletionRpc, ReceiveCompletion);
            _router = router;
        }

        /// <summary>
        /// Drops every tracked request without touching registration, so replies for those requests
        /// are ignored afterwards.
        /// </summary>
        internal static void ResetSession() {
            Pending.Clear();
            PendingOrder.Clear();
        }
        /// <summary>
        /// Builds a purchase request without sending it and records it as an unsent entry; the
        /// caller passes operationId and package to SendPreparedRequest. It returns false with
        /// empty outputs in these cases: the player cannot trade here, the item id is blank or over
        /// 128 characters, the quantity is outside 1 to 999, the total or revision is not positive,
        /// a receipt is stored or unreadable, or 256 requests are tracked.
        /// </summary>
        internal static bool TryPreparePurchaseRequest(
            MarketTraderStore store, Player player, string itemId, int quantity,
            int expectedTotal, long quoteRevision, out string operationId, out ZPackage package) {
            operationId = string.Empty; package = null;
            if (!CanRequest(store, player) || !store.IsAvailable(player) || string.IsNullOrWhiteSpace(itemId) ||
                itemId.Length > 128 || quantity <= 0 || quantity > 999 || expectedTotal <= 0 || quoteRevision <= 0 ||
                !MarketPlayerReceiptPersistence.TryRead(player.m_customData, out MarketPlayerReceipt receipt) || receipt != null ||
                Pending.Count >= MaximumPending) {
                return false;
            }
            // Format "N" gives 32 hex digits without hyphens, inside the 64-character limit that
            // IsValidIdentity checks on the server.
            operationId = Guid.NewGuid().ToString("N");
            // CanRequest already confirmed that both views are valid and have ZDOs before these
            // ids are read.
            ZDOID playerZdoId = player.GetComponent<ZNetView>().GetZDO().m_uid;
            ZDOID storeZdoId = store.GetComponent<ZNetView>().GetZDO().m_uid;
            package = new ZPackage();
            package.Write(PurchaseRequest);
            // Identity comes first, then the purchase fields; ReceiveRequest reads them in this
            // order after the kind.
            WriteIdentity(package, operationId, playerZdoId, player.GetPlayerID(), storeZdoId, ZNet.instance.GetWorldUID());
            package.Write(itemId);
            package.Write(quantity);
            package.Write(expectedTotal);
            package.Write(quoteRevision);
            // No entry is added in this case, and the outputs are cleared, so the caller is left
            // with nothing to send.
            if (package.Size() > MaximumPacketSize) {
                package = null;
                operationId = string.Empty;
                return false;
            }
            AddPending(operationId, new PendingOperation(
                storeZdoId, playerZdoId, player.GetPlayerID(), operationId, itemId,
                quantity, expectedTotal, quoteRevision, false));
            // Registration happens before the entry can be submitted, and the return value reports
            // whether a router exists to send it.
            Register();
            return _router != null;
        }

        /// <summary>
        /// Builds a recovery request for a player who may hold a receipt from an unfinished trade.
        /// Unlike purchase and sale, it does not require the store to be available or the receipt
        /// slot to be empty, only readable. With a receipt it sends that operation id and the raw
        /// receipt. Without one, both are empty and the server looks for the player's active
        /// operation.
        /// </summary>
        internal static bool TryPrepareRecoveryRequest(
            MarketTraderStore store, Player player, out string operationId, out ZPackage package) {
            operationId = string.Empty; package = null;
            if (!CanRequest(store, player) || Pending.Count >= MaximumPending ||
                !MarketPlayerReceiptPersistence.TryRead(player.m_customData, out MarketPlayerReceipt receipt)) {
                return false;
            }
            operationId = Guid.NewGuid().ToString("N");
            ZDOID playerZdoId = player.GetComponent<ZNetView>().GetZDO().m_uid;
            ZDOID storeZdoId = store.GetComponent<ZNetView>().GetZDO().m_uid;
            string knownOperationId = receipt != null ? receipt.Operation.OperationId : string.Empty;
            string knownReceipt = receipt != null && player.m_customData.TryGetValue(
                "mt_trade_receipt_v1", out string serialized) ? serialized : string.Empty;
            package = new ZPackage();
            package.Write(RecoveryRequest);
            WriteIdentity(package, operationId, playerZdoId, player.GetPlayerID(), storeZdoId, ZNet.instance.GetWorldUID());
            package.Write(knownOperationId);
            package.Write(knownReceipt);
            if (package.Size() > MaximumPacketSize) {
                package = null;
                operationId = string.Empty;
                return false;
            }
            // The entry is keyed by the fresh id but expects the receipt's operation id and
            // values. IsRecovery relaxes the fresh-request match in ReceiveOperation, while the
            // expected id still binds the reply when a receipt exists.
            AddPending(operationId, new PendingOperation(
                storeZdoId, playerZdoId, player.GetPlayerID(), knownOperationId,
                receipt != null ? receipt.Operation.ItemId : string.Empty,
                receipt != null ? receipt.Operation.Quantity : 0,
                receipt != null ? receipt.Operation.AgreedTotal : 0,
                receipt != null ? receipt.Operation.QuoteRevision : 0, true));
            Register();
            return _router != null;
        }

        /// <summary>
        /// Uses the same checks and packet layout as the purchase request. Only the SellRequest
        /// kind differs, and it makes the server price the item as a sale.
        /// </summary>
        internal static bool TryPrepareSaleRequest(
            MarketTraderStore store, Player player, string itemId, int quantity,
            int expectedTotal, long quoteRevision, out string operationId, out ZPackage package) {
            operationId = string.Empty; package = null;
            if (!CanRequest(store, player) || !store.IsAvailable(player) || string.IsNullOrWhiteSpace(itemId) ||
                itemId.Length > 128 || quantity <= 0 || quantity > 999 || expectedTotal <= 0 || quoteRevision <= 0 ||
                !MarketPlayerReceiptPersistence.TryRead(player.m_customData, out MarketPlayerReceipt receipt) || receipt != null ||
                Pending.Count >= MaximumPending) {
                return false;
            }
            operationId = Guid.NewGuid().ToString("N");
            ZDOID playerZdoId = player.GetComponent<ZNetView>().GetZDO().m_uid;
            ZDOID storeZdoId = store.GetComponent<ZNetView>().GetZDO().m_uid;
            package = new ZPackage();
            package.Write(SellRequest);
            WriteIdentity(package, operationId, playerZdoId, player.GetPlayerID(), storeZdoId, ZNet.instance.GetWorldUID());
            package.Write(itemId);
            package.Write(quantity);
            package.Write(expectedTotal);
            package.Write(quoteRevision);
            if (package.Size() > MaximumPacketSize) {
                package = null;
                operationId = string.Empty;
                return false;
            }
            AddPending(operationId, new PendingOperation(
                storeZdoId, playerZdoId, player.GetPlayerID(), operationId, itemId,
                quantity, expectedTotal, quoteRevision, false));
            Register();
            return _router != null;
        }

        /// <summary>
        /// Drops unsent entries for one store, such as packages built but never sent. Sent entries
        /// stay because the server may still answer. Keys are gathered first because a Dictionary
        /// cannot be changed while it is enumerated. PendingOrder keeps the ids, and AddPending
        /// skips them when they are dequeued later.
        /// </summary>
        internal static void DiscardUnsubmittedForStore(ZDOID storeId) {
            List<string> discarded = new();
            foreach (KeyValuePair<string, PendingOperation> entry in Pending) {
                if (entry.Value.StoreId.Equals(storeId) && !entry.Value.Submitted) {
                    discarded.Add(entry.Key);
                }
            }
            for (int index = 0; index < discarded.Count; index++) {
                Pending.Remove(discarded[index]);
            }
        }

        /// <summary>
        /// Sends a package built by a TryPrepare method, at most once. It fails if the entry is
        /// missing, already submitted, or no router is registered.
        /// </summary>
        internal static bool SendPreparedRequest(string operationId, ZPackage package) {
            if (MTTradePlugin.Current == null || package == null || _router == null ||
                !Pending.TryGetValue(operationId, out PendingOperation pending) || pending.Submitted ||
                ZNet.instance == null) {
                return false;
            }
            // The entry is marked before dispatch because on a hosting peer the server's answer
            // runs synchronously inside this call, and ReceiveOperation ignores entries that are
            // not yet submitted.
            pending.Submitted = true;
            // Same host shortcut as in SendResult: rewind the package, then call ReceiveRequest
            // with this peer's id.
            if (ZNet.instance.IsServer()) {
                package.SetPos(0);
                ReceiveRequest(ZNet.GetUID(), package);
            } else {
                _router.InvokeRoutedRPC(RequestRpc, package);
            }
            return true;
        }

        /// <summary>
        /// Requires the local, living player that owns its own object, a live network and router,
        /// and valid store and player views that have ZDOs. The TryPrepare methods read both ZDO
        /// ids without further checks.
        /// </summary>
        private static bool CanRequest(MarketTraderStore store, Player player) {
            if (MTTradePlugin.Current == null || store == null || player == null || player != Player.m_localPlayer ||
                player.IsDead() || !player.IsOwner() || ZNet.instance == null || ZRoutedRpc.instance == null) {
                return false;
            }
            ZNetView storeView = store.GetComponent<ZNetView>();
            ZNetView playerView = player.GetComponent<ZNetView>();
            return storeView != null && storeView.IsValid() && storeView.GetZDO() != null &&
                playerView != null && playerView.IsValid() && playerView.GetZDO() != null;
        }

        /// <summary>
        /// Adds or replaces an entry and queues its id. When the queue passes 256 ids, the oldest
        /// ids are dequeued and removed only if still unsent. A submitted entry leaves the queue
        /// but stays in Pending until its reply. For example, with 256 ids queued, adding one more
        /// dequeues the first id.
        /// </summary>
        private static void AddPending(string operationId, PendingOperation pending) {
            Pending[operationId] = pending;
            PendingOrder.Enqueue(operationId);
            while (PendingOrder.Count > MaximumPending) {
                string oldest = PendingOrder.Dequeue();
                if (Pending.TryGetValue(oldest, out PendingOperation candidate) && !candidate.Submitted) {
                    Pending.Remove(oldest);
                }
            }
        }

        /// <summary>
        /// Identity block shared by every request and result: operation id, player ZDO id, player
        /// profile id, store ZDO id, world id. ReadIdentity reads the same order.
        /// </summary>
        private static void WriteIdentity(
            ZPackage package, string operationId, ZDOID playerZdoId, long playerProfileId,
            ZDOID storeZdoId, long worldId) {
            package.Write(operationId);
            package.Write(playerZdoId);
            package.Write(playerProfileId);
            package.Write(storeZdoId);
            package.Write(worldId);
        }

        private static void ReadIdentity(
            ZPackage package, out string operationId, out ZDOID playerZdoId, out long playerProfileId,
            out ZDOID storeZdoId, out long worldId) {
            operationId = package.ReadString();
            playerZdoId = package.ReadZDOID();
            playerProfileId = package.ReadLong();
            storeZdoId = package.ReadZDOID();
            worldId = package.ReadLong();
        }

        /// <summary>
        /// Checks shape only: a non-blank id of at most 64 characters, real ZDO ids and a positive
        /// profile id. TryGetAuthorizedInstances checks the world id and whether the objects exist.
        /// </summary>
        private static bool IsValidIdentity(string operationId, ZDOID playerZdoId, long playerProfileId, ZDOID storeZdoId) {
            return !string.IsNullOrWhiteSpace(operationId) && operationId.Length <= 64 &&
                !playerZdoId.Equals(ZDOID.None) && playerProfileId > 0 && !storeZdoId.Equals(ZDOID.None);
        }

        /// <summary>
        /// Accepts only the server. On a hosting peer that is its own id, because its responses
        /// arrive through direct calls. On a client it is the server peer's id, and with no server
        /// peer nothing is accepted.
        /// </summary>
        private static bool IsServerSender(long sender) {
            if (ZNet.instance == null) {
                return false;
            }
            if (ZNet.instance.IsServer()) {
                return sender == ZNet.GetUID();
            }
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer != null && serverPeer.m_uid == sender;
        }

        /// <summary>
        /// Server handler for requests. It reads the kind and identity, requires that the named
        /// player and store are loaded and authorized for the sender, then handles a purchase, sale
        /// or recovery. Once the identity passes, every refusal answers Rejected so the client
        /// entry can end; identity failures are dropped without an answer.
        /// </summary>
        private static void ReceiveRequest(long sender, ZPackage package) {
            if (MTTradePlugin.Current == null || package == null || package.Size() <= 0 ||
                package.Size() > MaximumPacketSize || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZNetScene.instance == null) {
                return;
            }
            try {
                int requestKind = package.ReadInt();
                ReadIdentity(package, out string operationId, out ZDOID playerZdoId, out long playerProfileId,
                    out ZDOID storeZdoId, out long worldId);
                if (!IsValidIdentity(operationId, playerZdoId, playerProfileId, storeZdoId)) {
                    return;
                }
                if (!TryGetAuthorizedInstances(sender, playerZdoId, playerProfileId, storeZdoId, worldId,
                    out Player player, out MarketTraderStore store, out ZNetView playerView, out ZNetView storeView)) {
                    return;
                }
                // Recovery skips this check, so an operation started earlier can still be resolved
                // while the store is unavailable.
                if ((requestKind == PurchaseRequest || requestKind == SellRequest) && !store.IsAvailable(player)) {
                    SendOperationResponse(sender, RejectedResponse, operationId, null);
                    return;
                }
                // True when this peer owns the player's ZDO, as for a host's own character; only
                // then are the inventory checks below run here. For other players, the coin count
                // passed on is the computed total and room for the item is taken as available.
                bool localPlayerOwnsOperation = playerView.GetZDO().GetOwner() == ZNet.GetUID();
                if (requestKind == PurchaseRequest) {
                    string itemId = package.ReadString();
                    int quantity = package.ReadInt();
                    int expectedTotal = package.ReadInt();
                    long quoteRevision = package.ReadLong();
                    if (string.IsNullOrWhiteSpace(itemId) || itemId.Length > 128 || quantity <= 0 || quantity > 999 ||
                        expectedTotal <= 0 || quoteRevision <= 0 || !store.InitializeOnServer() ||
                        !MarketStoreZdoState.TryRead(storeView, out MarketStoreState current)) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                        return;
                    }
                    // A request resent under the same id gets the stored operation back if it
                    // still matches and is prepared, so the operation is not prepared twice. Any
                    // other existing operation under this id is rejected. The total is not
                    // compared here.
                    if (MarketStoreStatePersistence.TryGetOperation(current, operationId, out MarketTradeOperation existing)) {
                        bool matches = existing.PlayerId == playerProfileId && existing.Direction == MarketTradeDirection.PlayerBuys &&
                            string.Equals(existing.ItemId, itemId, StringComparison.Ordinal) &&
                            existing.Quantity == quantity && existing.QuoteRevision == quoteRevision;
                        SendOperationResponse(sender, matches && existing.State == MarketTradeOperationState.Prepared ? PreparedResponse : RejectedResponse,
                            operationId, matches && existing.State == MarketTradeOperationState.Prepared ? existing : null);
                        return;
                    }
                    // The quote must have been made against the current store state. Any change in
                    // between moves the revision, and the request is rejected.
                    if (current.Revision != quoteRevision) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                        return;
                    }
                    // The server prices the item itself. For example, if TryGetTotal gives 60 at
                    // the current unit price, a client expecting 59 is rejected.
                    int unitPrice = store.GetBuyUnitPrice(itemId);
                    if (!MarketTradeQuoteRules.TryGetTotal(new MarketTradeQuote(itemId, unitPrice), quantity, out int computedTotal) ||
                        computedTotal != expectedTotal) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                        return;
                    }
                    GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemId) : null;
                    GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    ItemDrop coin = coinPrefab != null ? coinPrefab.GetComponent<ItemDrop>() : null;
                    Inventory inventory = player.GetInventory();
                    // Coins are looked up by the prefab name "Coins" and counted in the inventory
                    // by their shared name.
                    if (itemPrefab == null || coin == null || coin.m_itemData?.m_shared == null ||
                        (localPlayerOwnsOperation && (inventory == null ||
                        inventory.CountItems(coin.m_itemData.m_shared.m_name) < computedTotal || !inventory.CanAddItem(itemPrefab, quantity)))) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                        return;
                    }
                    MarketTradeOperation operation = new(operationId, playerProfileId, itemId,
                        MarketTradeDirection.PlayerBuys, quantity, computedTotal, quoteRevision, MarketTradeOperationState.Prepared);
                    // The purchase is written by compare-and-exchange on the revision read above.
                    // If another request changed the store in between, this one is rejected
                    // instead of overwriting that change.
                    if (!MarketStoreStatePersistence.TryPreparePurchase(current, operation,
                        localPlayerOwnsOperation ? inventory.CountItems(coin.m_itemData.m_shared.m_name) : computedTotal,
                        !localPlayerOwnsOperation || inventory.CanAddItem(itemPrefab, quantity),
                        1000000, 2000000000, out MarketStoreState prepared) ||
                        !MarketStoreZdoState.TryCompareExchange(storeView, current.Revision, prepared)) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                        return;
                    }
                    SendOperationResponse(sender, PreparedResponse, operationId, operation);
                    return;
                }

                // Sale branch. It follows the purchase steps, but prices come from the item's sale
                // value, the store's stock and cash, and a haggling allowance.
                if (requestKind == SellRequest) {
                    string itemId = package.ReadString();
                    int quantity = package.ReadInt();
                    int expectedTotal = package.ReadInt();
                    long quoteRevision = package.ReadLong();
                    if (string.IsNullOrWhiteSpace(itemId) || itemId.Length > 128 || quantity <= 0 || quantity > 999 ||
                        expectedTotal <= 0 || quoteRevision <= 0 || !store.InitializeOnServer() ||
                        !MarketStoreZdoState.TryRead(storeView, out MarketStoreState current)) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null); return;
                    }
                    // Unlike the purchase replay, the prepared state is part of the match here.
                    if (MarketStoreStatePersistence.TryGetOperation(current, operationId, out MarketTradeOperation existing)) {
                        bool matches = existing.PlayerId == playerProfileId &&
                            existing.Direction == MarketTradeDirection.PlayerSells &&
                            string.Equals(existing.ItemId, itemId, StringComparison.Ordinal) &&
                            existing.Quantity == quantity && existing.QuoteRevision == quoteRevision &&
                            existing.State == MarketTradeOperationState.Prepared;
                        SendOperationResponse(sender, matches ? PreparedResponse : RejectedResponse, operationId, matches ? existing : null);
                        return;
                    }
                    if (current.Revision != quoteRevision) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null); return;
                    }
                    GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemId) : null;
                    GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                    ItemDrop coin = coinPrefab != null ? coinPrefab.GetComponent<ItemDrop>() : null;
                    Inventory inventory = player.GetInventory();
                    // Only on the owning peer is an actual stack found in the inventory; its
                    // value, stack size and equipped flag feed pricing and the prepared state.
                    ItemDrop.ItemData sourceItem = localPlayerOwnsOperation && inventory != null
                        ? MarketPlayerTradeExecutor.FindSellItem(inventory, itemId, quantity) : null;
                    int storeStock = MarketStoreStatePersistence.GetStockQuantity(current, itemId);
                    // Rejects when the item or coins are unknown, the store does not take the
                    // item, the owning player lacks an unequipped stack or room for the coins, or
                    // the sale cannot be priced. The total check depends on ownership. A local
                    // owner's expected total must equal either the plain total or the haggled
                    // total; a remote player's may be anything up to the haggled total.
                    if (item == null || item.m_itemData?.m_shared == null || !store.AcceptsSale(item.m_itemData) ||
                        coin == null || coin.m_itemData?.m_shared == null ||
                        (localPlayerOwnsOperation && (inventory == null || sourceItem == null || sourceItem.m_equipped ||
                        !inventory.CanAddItem(coinPrefab, expectedTotal))) ||
                        !MarketTradeQuoteRules.TryGetSaleTotal(
                            store.SaleBaseValue(localPlayerOwnsOperation ? sourceItem : item.m_itemData),
                            quantity, storeStock, current.Cash, store.SaleFactor(itemId, quantity, playerProfileId),
                            out int expectedUnitPrice, out int computedTotal, store.SaleAffinity(itemId)) ||
                        (localPlayerOwnsOperation
                            ? computedTotal != expectedTotal && HaggledTotal(store, sourceItem,
                                itemId, storeStock, current.Cash, playerProfileId, quantity, computedTotal) != expectedTotal
                            : expectedTotal > HaggledTotal(store, item.m_itemData, itemId, storeStock, current.Cash,
                                playerProfileId, quantity, computedTotal))) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null); return;
                    }
                    // The agreed total is the client's expected total, bounded by the check above,
                    // not the computed one.
                    MarketTradeOperation operation = new(operationId, playerProfileId, itemId,
                        MarketTradeDirection.PlayerSells, quantity, expectedTotal, quoteRevision,
                        MarketTradeOperationState.Prepared);
                    if (!MarketStoreStatePersistence.TryPrepareSale(current, operation,
                        localPlayerOwnsOperation ? sourceItem.m_stack : quantity,
                        localPlayerOwnsOperation && sourceItem.m_equipped,
                        30, 2000000000, out MarketStoreState prepared) ||
                        !MarketStoreZdoState.TryCompareExchange(storeView, current.Revision, prepared)) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null); return;
                    }
                    SendOperationResponse(sender, PreparedResponse, operationId, operation); return;
                }
                // Recovery looks up an existing operation rather than creating one. It searches by
                // the receipt's operation id, which must belong to this player, or else for the
                // player's active operation.
                if (requestKind == RecoveryRequest) {
                    string knownOperationId = package.ReadString();
                    string knownReceipt = package.ReadString();
                    // 512 characters is also the receipt limit in ReceiveResult.
                    if (knownReceipt.Length > 512 || !store.InitializeOnServer() ||
                        !MarketStoreZdoState.TryRead(storeView, out MarketStoreState snapshot)) { SendOperationResponse(sender, RejectedResponse, operationId, null); return; }
                    MarketTradeOperation operation;
                    if (knownOperationId.Length > 0) {
                        if (!MarketStoreStatePersistence.TryGetOperation(snapshot, knownOperationId, out operation) ||
                            operation.PlayerId != playerProfileId) {
                            SendOperationResponse(sender, RejectedResponse, operationId, null);
                            return;
                        }
                    } else if (!MarketStoreStatePersistence.TryGetActiveOperation(snapshot, playerProfileId, out operation)) {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                        return;
                    }
                    // Finished operations answer with their state directly, so the client either
                    // clears its receipt or shows review.
                    if (operation.State == MarketTradeOperationState.Settled) {
                        SendOperationResponse(sender, SettledResponse, operationId, operation);
                        return;
                    }
                    if (operation.State == MarketTradeOperationState.ReviewRequired) {
                        SendOperationResponse(sender, ReviewRequiredResponse, operationId, operation);
                        return;
                    }
                    // The receipt says this operation was already applied, so the server completes
                    // its side and answers Settled. If settlement fails, the client gets Rejected
                    // and keeps its receipt.
                    if (!string.IsNullOrEmpty(knownReceipt) && MarketPlayerReceiptPersistence.TryReadSerialized(
                        knownReceipt, out MarketPlayerReceipt receipt) && MarketPlayerReceiptPersistence.Matches(receipt, operation) &&
                        receipt.State == MarketPlayerReceiptState.Applied) {
                        bool settled = TryAdvanceToSettlement(storeView, operation.OperationId);
                        SendOperationResponse(sender, settled ? SettledResponse : RejectedResponse,
                            operationId, settled ? operation : null);
                        return;
                    }
                    // The receipt is parsed a second time for the review state. Matching receipts
                    // in any other state fall through to the state check below.
                    if (!string.IsNullOrEmpty(knownReceipt) && MarketPlayerReceiptPersistence.TryReadSerialized(
                        knownReceipt, out MarketPlayerReceipt reviewReceipt) &&
                        MarketPlayerReceiptPersistence.Matches(reviewReceipt, operation) &&
                        reviewReceipt.State == MarketPlayerReceiptState.ReviewRequired) {
                        MarkReviewRequired(storeView, snapshot, operation.OperationId);
                        SendOperationResponse(sender, ReviewRequiredResponse, operationId, operation);
                    } else if (operation.State == MarketTradeOperationState.Prepared) {
                        SendOperationResponse(sender, PreparedResponse, operationId, operation);
                    } else {
                        SendOperationResponse(sender, RejectedResponse, operationId, null);
                    }
                }
            } catch (Exception exception) {
                MTTradePlugin.Log?.LogWarning("MT Trade ignored a malformed operation request: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// The sale total with the sale tab's haggle bonus, which the window adds per unit on top of
        /// the priced total: the bonus is won on the one-unit offer at the seller's trust.
        /// </summary>
        private static int HaggledTotal(MarketTraderStore store, ItemDrop.ItemData item, string itemId,
            int storeStock, int cash, long playerId, int quantity, int computedTotal) {
            // Prices a single unit to get the offer the bonus is based on; if that fails, the
            // plain total is returned unchanged. For example, with a computed total of 50 for 5
            // units and a bonus of 2 per unit, the result is 50 + 2 × 5 = 60.
            if (!MarketTradeQuoteRules.TryGetSaleTotal(store.SaleBaseValue(item), 1, storeStock, cash,
                store.SaleFactor(itemId, 1, playerId), out int offer, out int _, store.SaleAffinity(itemId))) {
                return computedTotal;
            }
            return computedTotal + MarketHagglingRules.Bonus(offer, store.Trust(playerId)) * quantity;
        }

        /// <summary>
        /// Resolves both ZDO ids to objects loaded on the server and checks that the sender may act
        /// for them. CanReadSnapshot receives the sender, both owners, this peer's id, whether the
        /// player is alive, whether the world ids match with a positive world id, and the squared
        /// distance. The player's profile id and ZDO id must also match the request. On failure the
        /// outputs may be partly set, so callers use them only when this returns true.
        /// </summary>
        private static bool TryGetAuthorizedInstances(
            long sender, ZDOID playerZdoId, long playerProfileId, ZDOID storeZdoId, long requestedWorldId,
            out Player player, out MarketTraderStore store, out ZNetView playerView, out ZNetView storeView) {
            player = null;
            store = null;
            playerView = null;
            storeView = null;
            GameObject playerObject = ZNetScene.instance.FindInstance(playerZdoId);
            GameObject storeObject = ZNetScene.instance.FindInstance(storeZdoId);
            player = playerObject != null ? playerObject.GetComponent<Player>() : null;
            store = storeObject != null ? storeObject.GetComponent<MarketTraderStore>() : null;
            playerView = playerObject != null ? playerObject.GetComponent<ZNetView>() : null;
            storeView = storeObject != null ? storeObject.GetComponent<ZNetView>() : null;
            if (player == null || store == null || playerView == null || !playerView.IsValid() ||
                playerView.GetZDO() == null || storeView == null || !storeView.IsValid() || storeView.GetZDO() == null) {
                return false;
            }
            long worldId = ZNet.instance.GetWorldUID();
            float distanceSquared = (player.transform.position - store.transform.position).sqrMagnitude;
            return MarketTradeRequestRules.CanReadSnapshot(true, sender,
                playerView.GetZDO().GetOwner(), storeView.GetZDO().GetOwner(), ZNet.GetUID(),
                !player.IsDead(), requestedWorldId == worldId && worldId > 0, distanceSquared) &&
                player.GetPlayerID() == playerProfileId && playerView.GetZDO().m_uid.Equals(playerZdoId);
        }

        /// <summary>
        /// Server handler for a client's outcome. It first checks the identity, result kind,
        /// receipt length and authorization, and that the operation exists for this player. It then
        /// settles, cancels or flags the operation, and answers every valid result with a
        /// completion saying whether it settled.
        /// </summary>
        private static void ReceiveResult(long sender, ZPackage package) {
            if (MTTradePlugin.Current == null || package == null || package.Size() <= 0 ||
                package.Size() > MaximumPacketSize || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZNetScene.instance == null) {
                return;
            }
            try {
                ReadIdentity(package, out string operationId, out ZDOID playerZdoId, out long playerProfileId,
                    out ZDOID storeZdoId, out long worldId);
                int resultKind = package.ReadInt();
                string serializedReceipt = package.ReadString();
                if (!IsValidIdentity(operationId, playerZdoId, playerProfileId, storeZdoId) ||
                    (resultKind != AppliedResult && resultKind != FailedResult && resultKind != ReviewResult) ||
                    serializedReceipt.Length > 512 ||
                    !TryGetAuthorizedInstances(sender, playerZdoId, playerProfileId, storeZdoId, worldId,
                    out Player _, out MarketTraderStore _, out ZNetView _, out ZNetView storeView) ||
                    !MarketStoreZdoState.TryRead(storeView, out MarketStoreState snapshot) ||
                    !MarketStoreStatePersistence.TryGetOperation(snapshot, operationId, out MarketTradeOperation operation) ||
                    operation.PlayerId != playerProfileId) {
                    return;
                }
                bool settled = false;
                // An applied report settles only when the receipt parses, matches the operation
                // and itself says applied. A review report, or any receipt that does not parse or
                // match, marks the operation for review.
                if (resultKind == AppliedResult || resultKind == ReviewResult) {
                    if (MarketPlayerReceiptPersistence.TryReadSerialized(
                        serializedReceipt, out MarketPlayerReceipt receipt) && MarketPlayerReceiptPersistence.Matches(receipt, operation)) {
                        if (resultKind == AppliedResult && receipt.State == MarketPlayerReceiptState.Applied) {
                            settled = TryAdvanceToSettlement(storeView, operationId);
                        } else {
                            MarkReviewRequired(storeView, snapshot, operationId);
                        }
                    } else {
                        MarkReviewRequired(storeView, snapshot, operationId);
                    }
                } else if (resultKind == FailedResult && string.IsNullOrEmpty(serializedReceipt) &&
                    MarketStoreStatePersistence.TryCancel(snapshot, operationId, out MarketStoreState cancelled)) {
                    MarketStoreZdoState.TryCompareExchange(storeView, snapshot.Revision, cancelled);
                } else if (resultKind == FailedResult && !string.IsNullOrEmpty(serializedReceipt)) {
                    MarkReviewRequired(storeView, snapshot, operationId);
                }
                // Reached for every valid result, including ones that changed nothing, so the
                // client entry is always closed.
                SendCompletion(sender, operationId, playerZdoId, playerProfileId, storeZdoId, worldId, settled);
            } catch (Exception exception) {
                MTTradePlugin.Log?.LogWarning("MT Trade rejected an invalid operation result: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Moves an operation to settled and returns true if it is settled afterwards. A prepared
        /// operation is first marked as applied by the player, then the state is reread, because
        /// that write moved the revision the settle write must compare against. Without the reread,
        /// the second compare-and-exchange would use a stale revision and fail.
        /// </summary>
        private static bool TryAdvanceToSettlement(ZNetView storeView, string operationId) {
            if (!MarketStoreZdoState.TryRead(storeView, out MarketStoreState snapshot) ||
                !MarketStoreStatePersistence.TryGetOperation(snapshot, operationId, out MarketTradeOperation operation)) {
                return false;
            }
            // Returning true for an operation that is already settled makes recovery and repeated
            // results idempotent.
            if (operation.State == MarketTradeOperationState.Settled) {
                return true;
            }
            if (operation.State == MarketTradeOperationState.Prepared) {
                if (!MarketStoreStatePersistence.TryMarkPlayerApplied(snapshot, operationId, true, out MarketStoreState applied) ||
                    !MarketStoreZdoState.TryCompareExchange(storeView, snapshot.Revision, applied) ||
                    !MarketStoreZdoState.TryRead(storeView, out snapshot)) {
                    return false;
                }
            }
            if (!MarketStoreStatePersistence.TrySettle(snapshot, operationId, 1000000, 2000000000,
                out MarketStoreState settled, out bool alreadySettled)) {
                return false;
            }
            // TrySettle reporting an earlier settlement also counts as success, without another
            // write.
            if (alreadySettled) {
                return true;
            }
            // A lost compare-and-exchange means the store changed since the read, and the caller
            // sees false.
            if (!MarketStoreZdoState.TryCompareExchange(storeView, snapshot.Revision, settled)) {
                return false;
            }
            // The store hook runs only after this call's own settle write succeeds, so a repeated
            // settlement does not trigger it again.
            if (operation.Direction == MarketTradeDirection.PlayerSells) {
                storeView.GetComponent<MarketTraderStore>()?.OnSaleSettled(
                    operation.ItemId, operation.Quantity, operation.PlayerId);
            }
            return true;
        }

        /// <summary>
        /// The flag is written only if the state has not changed since current was read. A lost
        /// write is neither retried nor reported.
        /// </summary>
        private static void MarkReviewRequired(ZNetView storeView, MarketStoreState current, string operationId) {
            if (MarketStoreStatePersistence.TryMarkReviewRequired(current, operationId, out MarketStoreState review)) {
                MarketStoreZdoState.TryCompareExchange(storeView, current.Revision, review);
            }
        }

        /// <summary>
        /// Sends the completion to the peer that sent the result, echoing the identity so
        /// ReceiveCompletion can match its entry. When the target is this peer, the package is
        /// rewound and passed directly.
        /// </summary>
        private static void SendCompletion(
            long target, string operationId, ZDOID playerZdoId, long playerProfileId,
            ZDOID storeZdoId, long worldId, bool settled) {
            if (_router == null) {
                return;
            }
            ZPackage package = new();
            package.Write(operationId); package.Write(playerZdoId); package.Write(playerProfileId);
            package.Write(storeZdoId); package.Write(worldId); package.Write(settled);
            if (target == ZNet.GetUID()) {
                package.SetPos(0);
                ReceiveCompletion(target, package);
            } else {
                _router.InvokeRoutedRPC(target, CompletionRpc, package);
            }
        }

        /// <summary>
        /// Answers a request. Every response starts with its kind and the request's id. A Prepared
        /// response adds the full operation and a Settled response adds the operation's own id; the
        /// other kinds carry nothing more.
        /// </summary>
        private static void SendOperationResponse(
            long target, int responseKind, string operationId, MarketTradeOperation operation) {
            if (_router == null) {
                return;
            }
            ZPackage package = new();
            package.Write(responseKind);
            package.Write(operationId);
            if (responseKind == PreparedResponse && operation != null) {
                WriteOperation(package, operation);
            } else if (responseKind == SettledResponse && operation != null) {
                package.Write(operation.OperationId);
            }
            // An oversized response is dropped silently, which leaves the client entry pending.
            if (package.Size() > MaximumPacketSize) {
                return;
            }
            if (target == ZNet.GetUID()) {
                package.SetPos(0);
                ReceiveOperation(target, package);
            } else {
                _router.InvokeRoutedRPC(target, OperationRpc, package);
            }
        }

        /// <summary>
        /// Field order must match ReadOperation exactly, and the enums are written as ints.
        /// </summary>
        private static void WriteOperation(ZPackage package, MarketTradeOperation operation) {
            package.Write(operation.OperationId);
            package.Write(operation.PlayerId);
            package.Write(operation.ItemId);
            package.Write((int)operation.Direction);
            package.Write(operation.Quantity);
            package.Write(operation.AgreedTotal);
            package.Write(operation.QuoteRevision);
            package.Write((int)operation.State);
        }

    }
}
