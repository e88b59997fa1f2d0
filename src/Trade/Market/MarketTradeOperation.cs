/*
 * Keeps a bounded text record of market trade operations and the rules for moving each one through
 * Prepared, PlayerApplied and Settled, with Cancelled and ReviewRequired as side branches. The
 * persistence class reads and writes an "MTO1" header followed by one row per operation. Each of
 * its mutators edits the caller's list in place, runs TrySave as a whole-list check and discards
 * its text, and puts the previous entries back if that check fails. Across load, save and add it
 * holds three rules: at most 64 records, unique operation ids, and at most one active (Prepared,
 * PlayerApplied or ReviewRequired) operation per player. The rules class supplies validity,
 * allowed transitions, settlement deltas and recovery choices; operations are immutable and change
 * state only through WithState copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Trade.Market
{
    internal static class MarketTradeOperationPersistence
    {
        /// <summary>
        /// Checked against the row count on load and the list count on save; TryAdd makes room by
        /// evicting a terminal entry once the list holds this many.
        /// </summary>
        public const int MaximumRecords = 64;
        /// <summary>
        /// Counted in UTF-16 characters: on load before the text is split, and on save after each
        /// row is appended.
        /// </summary>
        public const int MaximumPayloadLength = 16 * 1024;
        private const string Header = "MTO1";

        /// <summary>
        /// All or nothing. Null or empty input yields true with an empty list, and any bad row
        /// clears the list and returns false.
        /// </summary>
        public static bool TryLoad(string serialized, out List<MarketTradeOperation> operations)
        {
            operations = new List<MarketTradeOperation>();
            if (string.IsNullOrEmpty(serialized))
            {
                return true;
            }

            if (serialized.Length > MaximumPayloadLength)
            {
                return false;
            }

            var rows = serialized.Split('\n');
            // Blank rows count toward the limit, so a header followed by 65 lines fails even when
            // some of them are empty.
            if (rows.Length == 0 ||
                !String.Equals(rows[0], Header, StringComparison.Ordinal) ||
                rows.Length - 1 > MaximumRecords)
            {
                return false;
            }

            for (var index = 1; index < rows.Length; index++)
            {
                // Skips blank rows, such as the one left after a trailing newline.
                if (string.IsNullOrEmpty(rows[index]))
                {
                    continue;
                }

                // Duplicate and active checks only look at rows already accepted, so the second of
                // two active rows for one player is the one that fails the load.
                if (!TryParse(rows[index], out var operation) ||
                    ContainsId(operations, operation.OperationId) ||
                    IsActive(operation) && HasAnotherActiveOperation(operations, operation))
                {
                    operations.Clear();
                    return false;
                }

                operations.Add(operation);
            }

            return true;
        }

        /// <summary>
        /// On any failure the output is the empty string and the result is false. A success
        /// produces the header followed by one "\n"-prefixed row per operation, in list order.
        /// </summary>
        public static bool TrySave(IList<MarketTradeOperation> operations, out string serialized)
        {
            serialized = string.Empty;
            if (operations == null || operations.Count > MaximumRecords)
            {
                return false;
            }

            var builder = new StringBuilder(Header);
            for (var index = 0; index < operations.Count; index++)
            {
                var operation = operations[index];
                // HasDuplicateId scans only earlier indices, and the active check skips the
                // operation's own index, so each entry is compared against every other entry.
                if (!MarketTradeOperationRules.IsValid(operation) ||
                    HasDuplicateId(operations, index, operation.OperationId) ||
                    IsActive(operation) && HasAnotherActiveOperation(operations, index, operation))
                {
                    return false;
                }

                builder.Append('\n').Append(Serialize(operation));
                // Checking after each append stops an oversized list at the first row that crosses
                // the limit.
                if (builder.Length > MaximumPayloadLength)
                {
                    return false;
                }
            }

            serialized = builder.ToString();
            return true;
        }

        /// <summary>
        /// Accepts only a valid, Prepared operation with a new id, for a player who has no other
        /// active operation.
        /// </summary>
        public static bool TryAdd(IList<MarketTradeOperation> operations, MarketTradeOperation operation)
        {
            if (operations == null || !MarketTradeOperationRules.IsValid(operation) ||
                operation.State != MarketTradeOperationState.Prepared ||
                ContainsId(operations, operation.OperationId) ||
                HasAnotherActiveOperation(operations, operation))
            {
                return false;
            }

            // A full list (64 entries) drops its first Settled or Cancelled entry. If index 3 is
            // the first terminal entry, it is removed and the new operation is appended at the
            // end; with no terminal entry the add fails.
            var removedIndex = operations.Count >= MaximumRecords ? FindOldestTerminal(operations) : -1;

            if (operations.Count >= MaximumRecords && removedIndex < 0)
            {
                return false;
            }

            var removed = removedIndex >= 0 ? operations[removedIndex] : null;
            if (removedIndex >= 0)
            {
                operations.RemoveAt(removedIndex);
            }

            operations.Add(operation);
            // Validates the whole list. On failure the appended entry is removed and the evicted
            // one is reinserted at its old index, which restores the original order.
            if (TrySave(operations, out _))
            {
                return true;
            }

            operations.RemoveAt(operations.Count - 1);
            if (removedIndex >= 0)
            {
                operations.Insert(removedIndex, removed);
            }

            return false;
        }

        /// <summary>
        /// The caller must confirm the player's receipt is durable. The stored entry must then be
        /// Prepared, because CanTransition allows PlayerApplied only from that state.
        /// </summary>
        internal static bool TryMarkPlayerApplied(
            IList<MarketTradeOperation> operations,
            MarketTradeOperation updated,
            bool playerReceiptDurable)
        {
            if (!playerReceiptDurable || updated == null ||
                updated.State != MarketTradeOperationState.PlayerApplied)
            {
                return false;
            }

            return TryReplace(operations, updated);
        }

        /// <summary>
        /// Finds the entry by id and swaps in a copy that changes only its state. Cancelled is
        /// refused here, so cancellation goes only through TryCancel. An unknown id returns false.
        /// </summary>
        private static bool TryReplace(IList<MarketTradeOperation> operations, MarketTradeOperation updated)
        {
            if (operations == null || !MarketTradeOperationRules.IsValid(updated) ||
                updated.State == MarketTradeOperationState.Cancelled)
            {
                return false;
            }

            for (var index = 0; index < operations.Count; index++)
            {
                var original = operations[index];
                if (!String.Equals(original.OperationId, updated.OperationId, StringComparison.Ordinal))
                {
                    continue;
                }

                // Every field except id and state must match, so a replacement cannot alter the
                // agreed trade.
                if (!SameTerms(original, updated) ||
                    !MarketTradeOperationRules.CanTransition(original.State, updated.State))
                {
                    return false;
                }

                operations[index] = updated;
                if (TrySave(operations, out _))
                {
                    return true;
                }

                // Restores the stored entry when the list no longer saves.
                operations[index] = original;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Cancels only a Prepared entry, and only when no player receipt exists. An entry in any
        /// other state is skipped, so the call returns false.
        /// </summary>
        internal static bool TryCancel(
            IList<MarketTradeOperation> operations,
            string operationId,
            bool playerReceiptExists)
        {
            if (operations == null || playerReceiptExists)
            {
                return false;
            }

            for (var index = 0; index < operations.Count; index++)
            {
                var original = operations[index];
                if (!String.Equals(original.OperationId, operationId, StringComparison.Ordinal) ||
                    original.State != MarketTradeOperationState.Prepared)
                {
                    continue;
                }

                var updated = original.WithState(MarketTradeOperationState.Cancelled);
                operations[index] = updated;
                if (TrySave(operations, out _))
                {
                    return true;
                }

                operations[index] = original;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Matches only Prepared or PlayerApplied entries. An entry that is already ReviewRequired,
        /// Settled or Cancelled makes the call return false.
        /// </summary>
        internal static bool TryMarkReviewRequired(IList<MarketTradeOperation> operations, string operationId)
        {
            if (operations == null || string.IsNullOrEmpty(operationId))
            {
                return false;
            }

            for (var index = 0; index < operations.Count; index++)
            {
                var operation = operations[index];
                if (String.Equals(operation.OperationId, operationId, StringComparison.Ordinal) &&
                    (operation.State == MarketTradeOperationState.Prepared ||
                     operation.State == MarketTradeOperationState.PlayerApplied))
                {
                    return TryReplace(operations, operation.WithState(MarketTradeOperationState.ReviewRequired));
                }
            }

            return false;
        }

        /// <summary>
        /// Produces eight '|'-separated fields. The two ids are base64-encoded, so a '|' or newline
        /// inside them cannot split a row. Numbers use the invariant culture, and enums are written
        /// as their integer values.
        /// </summary>
        private static string Serialize(MarketTradeOperation operation)
        {
            return Encode(operation.OperationId) + "|" +
                operation.PlayerId.ToString(CultureInfo.InvariantCulture) + "|" +
                Encode(operation.ItemId) + "|" +
                ((int)operation.Direction).ToString(CultureInfo.InvariantCulture) + "|" +
                operation.Quantity.ToString(CultureInfo.InvariantCulture) + "|" +
                operation.AgreedTotal.ToString(CultureInfo.InvariantCulture) + "|" +
                operation.QuoteRevision.ToString(CultureInfo.InvariantCulture) + "|" +
                ((int)operation.State).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The row must have exactly eight fields. Direction and state are cast from any integer,
        /// so the final IsValid call is what rejects unknown enum values.
        /// </summary>
        private static bool TryParse(string row, out MarketTradeOperation operation)
        {
            operation = null;
            var parts = row.Split('|');
            if (parts.Length != 8 ||
                !TryDecode(parts[0], MarketTradeOperationRules.MaximumOperationIdLength, out var operationId) ||
                !Int64.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerId) ||
                !TryDecode(parts[2], MarketTradeOperationRules.MaximumItemIdLength, out var itemId) ||
                !Int32.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var direction) ||
                !Int32.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity) ||
                !Int32.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total) ||
                !Int64.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var revision) ||
                !Int32.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var state))
            {
                return false;
            }

            operation = new MarketTradeOperation(
                operationId,
                playerId,
                itemId,
                (MarketTradeDirection)direction,
                quantity,
                total,
                revision,
                (MarketTradeOperationState)state);
            // Also rejects ids that decode to empty or whitespace-only strings.
            return MarketTradeOperationRules.IsValid(operation);
        }

        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? String.Empty));
        }

        /// <summary>
        /// A UTF-16 character never needs more than four UTF-8 bytes, so the byte cap rejects
        /// oversized fields before decoding. The character count is then checked exactly. Malformed
        /// base64 returns false.
        /// </summary>
        private static bool TryDecode(string value, int maximumLength, out string decoded)
        {
            decoded = String.Empty;
            try
            {
                var bytes = Convert.FromBase64String(value);
                if (bytes.Length > maximumLength * 4)
                {
                    return false;
                }

                decoded = Encoding.UTF8.GetString(bytes);
                return decoded.Length <= maximumLength;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the trade terms: player, item, direction, quantity, total and quote revision.
        /// </summary>
        private static bool SameTerms(MarketTradeOperation left, MarketTradeOperation right)
        {
            return left.PlayerId == right.PlayerId && left.Direction == right.Direction &&
                left.Quantity == right.Quantity && left.AgreedTotal == right.AgreedTotal &&
                left.QuoteRevision == right.QuoteRevision &&
                String.Equals(left.ItemId, right.ItemId, StringComparison.Ordinal);
        }

        private static bool ContainsId(IList<MarketTradeOperation> operations, string id)
        {
            for (var index = 0; index < operations.Count; index++)
            {
                if (String.Equals(operations[index].OperationId, id, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only before index, so a repeated id is reported at its second occurrence.
        /// </summary>
        private static bool HasDuplicateId(IList<MarketTradeOperation> operations, int index, string id)
        {
            for (var other = 0; other < index; other++)
            {
                if (String.Equals(operations[other].OperationId, id, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Used before an operation is in the list; an entry with the same id is not counted as
        /// another active operation.
        /// </summary>
        private static bool HasAnotherActiveOperation(
            IList<MarketTradeOperation> operations,
            MarketTradeOperation candidate)
        {
            for (var index = 0; index < operations.Count; index++)
            {
                if (IsActive(operations[index]) &&
                    operations[index].PlayerId == candidate.PlayerId &&
                    !String.Equals(operations[index].OperationId, candidate.OperationId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Used for an operation already in the list, skipping its own index.
        /// </summary>
        private static bool HasAnotherActiveOperation(
            IList<MarketTradeOperation> operations,
            int ignoredIndex,
            MarketTradeOperation candidate)
        {
            for (var index = 0; index < operations.Count; index++)
            {
                if (index != ignoredIndex && IsActive(operations[index]) &&
                    operations[index].PlayerId == candidate.PlayerId &&
                    !String.Equals(operations[index].OperationId, candidate.OperationId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// ReviewRequired counts as active, and CanTransition allows no move out of it. A player
        /// with such an entry therefore cannot be given a new operation by TryAdd.
        /// </summary>
        private static bool IsActive(MarketTradeOperation operation)
        {
            return operation.State == MarketTradeOperationState.Prepared ||
                operation.State == MarketTradeOperationState.PlayerApplied ||
                operation.State == MarketTradeOperationState.ReviewRequired;
        }

        /// <summary>
        /// Returns the first terminal entry by list position. This is the oldest only because
        /// TryAdd always appends.
        /// </summary>
        private static int FindOldestTerminal(IList<MarketTradeOperation> operations)
        {
            for (var index = 0; index < operations.Count; index++)
            {
                if (operations[index].State == MarketTradeOperationState.Settled ||
                    operations[index].State == MarketTradeOperationState.Cancelled)
                {
                    return index;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Immutable. Null ids become empty strings, so IsValid rejects them as blank rather than
    /// hitting a null.
    /// </summary>
    internal sealed class MarketTradeOperation
    {
        public string OperationId { get; }
        public long PlayerId { get; }
        public string ItemId { get; }
        public MarketTradeDirection Direction { get; }
        public int Quantity { get; }
        public int AgreedTotal { get; }
        public long QuoteRevision { get; }
        public MarketTradeOperationState State { get; }

        public MarketTradeOperation(
            string operationId,
            long playerId,
            string itemId,
            MarketTradeDirection direction,
            int quantity,
            int agreedTotal,
            long quoteRevision,
            MarketTradeOperationState state)
        {
            OperationId = operationId ?? String.Empty;
            PlayerId = playerId;
            ItemId = itemId ?? String.Empty;
            Direction = direction;
            Quantity = quantity;
            AgreedTotal = agreedTotal;
            QuoteRevision = quoteRevision;
            State = state;
        }

        public MarketTradeOperation WithState(MarketTradeOperationState state)
        {
            return new MarketTradeOperation(
                OperationId,
                PlayerId,
                ItemId,
                Direction,
                Quantity,
                AgreedTotal,
                QuoteRevision,
                state);
        }
    }

    /// <summary>
    /// Signed amounts to apply to the merchant's stock and cash and to the player's items and cash,
    /// as filled in by TryCreateSettlement.
    /// </summary>
    internal struct MarketTradeSettlement
    {
        public int MerchantStockDelta { get; }
        public int MerchantCashDelta { get; }
        public int PlayerItemDelta { get; }
        public int PlayerCashDelta { get; }

        internal MarketTradeSettlement(int merchantStockDelta, int merchantCashDelta, int playerItemDelta, int playerCashDelta)
        {
            MerchantStockDelta = merchantStockDelta;
            MerchantCashDelta = merchantCashDelta;
            PlayerItemDelta = playerItemDelta;
            PlayerCashDelta = playerCashDelta;
        }
    }

    internal static class MarketTradeOperationRules
    {
        public const int MaximumOperationIdLength = 64;
        public const int MaximumItemIdLength = 128;
        public const int MaximumQuantity = 999;

        public static bool CanPreparePurchase(
            int quantity,
            int availableStock,
            int agreedTotal,
            int playerGold,
            bool inventoryCanReceive)
        {
            // Quantity must be 1 to 999, the total must be positive, and the merchant's stock and
            // the player's gold must cover the trade.
            return IsValidQuantity(quantity) && availableStock >= quantity &&
                agreedTotal > 0 && playerGold >= agreedTotal && inventoryCanReceive;
        }

        public static bool CanPrepareSale(
            int quantity,
            int ownedQuantity,
            bool itemEquipped,
            int agreedTotal,
            int merchantCash,
            int currentStock,
            int maximumStock)
        {
            // The stock bounds are checked before the subtraction below, so maximumStock -
            // currentStock cannot go negative.
            if (!IsValidQuantity(quantity) || ownedQuantity < quantity || itemEquipped ||
                agreedTotal <= 0 || merchantCash < agreedTotal ||
                currentStock < 0 || maximumStock < currentStock)
            {
                return false;
            }

            // With a maximum of 30 and current stock of 25, at most 5 units can be sold.
            return quantity <= maximumStock - currentStock;
        }

        public static bool IsValid(MarketTradeOperation operation)
        {
            // The agreed total must be 1 to 2,000,000,000 and the quote revision must be positive.
            return operation != null && !String.IsNullOrWhiteSpace(operation.OperationId) &&
                operation.OperationId.Length <= MaximumOperationIdLength && operation.PlayerId > 0 &&
                !String.IsNullOrWhiteSpace(operation.ItemId) &&
                operation.ItemId.Length <= MaximumItemIdLength &&
                (operation.Direction == MarketTradeDirection.PlayerBuys ||
                    operation.Direction == MarketTradeDirection.PlayerSells) &&
                IsValidQuantity(operation.Quantity) && operation.AgreedTotal > 0 &&
                operation.AgreedTotal <= 2000000000 && operation.QuoteRevision > 0 &&
                IsKnownState(operation.State);
        }

        /// <summary>
        /// Prepared may become PlayerApplied, Cancelled or ReviewRequired; PlayerApplied may become
        /// Settled or ReviewRequired. Every other pair, including an unchanged state, is refused.
        /// </summary>
        public static bool CanTransition(MarketTradeOperationState current, MarketTradeOperationState next)
        {
            if (current == MarketTradeOperationState.Prepared)
            {
                return next == MarketTradeOperationState.PlayerApplied ||
                    next == MarketTradeOperationState.Cancelled ||
                    next == MarketTradeOperationState.ReviewRequired;
            }

            return current == MarketTradeOperationState.PlayerApplied &&
                (next == MarketTradeOperationState.Settled ||
                    next == MarketTradeOperationState.ReviewRequired);
        }

        /// <summary>
        /// Only a valid PlayerApplied operation settles, and the stock and cash ranges must be
        /// sane. The remaining room is then computed without overflow.
        /// </summary>
        public static bool TryCreateSettlement(
            MarketTradeOperation operation,
            int currentStock,
            int maximumStock,
            int currentCash,
            int maximumCash,
            out MarketTradeSettlement settlement)
        {
            settlement = default(MarketTradeSettlement);
            if (!IsValid(operation) || operation.State != MarketTradeOperationState.PlayerApplied ||
                currentStock < 0 || maximumStock < currentStock ||
                currentCash < 0 || maximumCash < currentCash)
            {
                return false;
            }

            if (operation.Direction == MarketTradeDirection.PlayerBuys)
            {
                if (currentStock < operation.Quantity || operation.AgreedTotal > maximumCash - currentCash)
                {
                    return false;
                }

                // When the player buys 3 for 150, the deltas are merchant stock -3, merchant cash
                // +150, player items +3, player cash -150.
                settlement = new MarketTradeSettlement(
                    -operation.Quantity,
                    operation.AgreedTotal,
                    operation.Quantity,
                    -operation.AgreedTotal);
                return true;
            }

            // A sale needs shelf room for the quantity and enough merchant cash to pay the total;
            // the resulting signs mirror those of a purchase.
            if (operation.Quantity > maximumStock - currentStock || currentCash < operation.AgreedTotal)
            {
                return false;
            }

            settlement = new MarketTradeSettlement(
                operation.Quantity,
                -operation.AgreedTotal,
                -operation.Quantity,
                operation.AgreedTotal);
            return true;
        }

        /// <summary>
        /// The receipt decides the outcome. A Prepared operation commits with a receipt and cancels
        /// without one. A PlayerApplied operation without a receipt is blocked, and invalid
        /// operations are blocked too.
        /// </summary>
        public static MarketTradeRecoveryAction ResolveRecovery(
            MarketTradeOperation operation,
            bool playerReceiptExists)
        {
            if (!IsValid(operation))
            {
                return MarketTradeRecoveryAction.BlockForReview;
            }

            switch (operation.State)
            {
                case MarketTradeOperationState.Prepared:
                    return playerReceiptExists
                        ? MarketTradeRecoveryAction.Commit
                        : MarketTradeRecoveryAction.Cancel;
                case MarketTradeOperationState.PlayerApplied:
                    return playerReceiptExists
                        ? MarketTradeRecoveryAction.Commit
                        : MarketTradeRecoveryAction.BlockForReview;
                case MarketTradeOperationState.Settled:
                case MarketTradeOperationState.Cancelled:
                    return MarketTradeRecoveryAction.None;
                case MarketTradeOperationState.ReviewRequired:
                    return MarketTradeRecoveryAction.BlockForReview;
                default:
                    return MarketTradeRecoveryAction.BlockForReview;
            }
        }

        public static bool ReceiptMatches(
            MarketTradeOperation operation,
            string operationId,
            long playerId)
        {
            // Matches the player and the exact operation id.
            return IsValid(operation) && playerId == operation.PlayerId &&
                String.Equals(operation.OperationId, operationId, StringComparison.Ordinal);
        }

        private static bool IsValidQuantity(int quantity)
        {
            return quantity > 0 && quantity <= MaximumQuantity;
        }

        /// <summary>
        /// Needed because TryParse casts any stored integer to the state enum.
        /// </summary>
        private static bool IsKnownState(MarketTradeOperationState state)
        {
            return state == MarketTradeOperationState.Prepared ||
                state == MarketTradeOperationState.PlayerApplied ||
                state == MarketTradeOperationState.Settled ||
                state == MarketTradeOperationState.Cancelled ||
                state == MarketTradeOperationState.ReviewRequired;
        }
    }
}
