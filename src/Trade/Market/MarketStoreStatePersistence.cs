/*
 * Keeps a merchant store as immutable snapshots and moves it forward through Try methods that take
 * the current snapshot and, on success, return a new one whose revision is one higher. A trade is
 * first prepared as a recorded operation that is checked against the quoted revision and against
 * other pending operations, then marked applied on the player side, and finally settled, which
 * moves stock and cash; direct purchases skip the record. Each changed snapshot must pass TrySave
 * before it is returned. On failure the caller's snapshot is untouched and the result is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Trade.Market;

internal static class MarketStoreStatePersistence
{
    /// <summary>
    /// Leading tag of the outer record; TryLoad rejects any other first segment.
    /// </summary>
    private const string Header = "MTS1";
    /// <summary>
    /// First line of the decoded stock payload, checked by TryLoadStock.
    /// </summary>
    private const string StockHeader = "MTSK1";

    /// <summary>
    /// Starts a fresh store at revision 1 with no operations. Revision 1 matters because TryLoad
    /// and TrySave reject revisions of zero or below.
    /// </summary>
    public static bool TryCreate(
        int cash,
        IList<MarketStockEntry> stock,
        out MarketStoreState state)
    {
        state = null;
        if (cash < 0 || cash > 2000000000 || !IsValidStock(stock))
        {
            return false;
        }
        state = new MarketStoreState(1, cash, stock, new List<MarketTradeOperation>());
        return true;
    }

    /// <summary>
    /// Reads the five pipe-separated segments that TrySave writes: header, revision, cash, Base64
    /// stock payload and Base64 operation payload. Base64 never contains '|', so a well-formed
    /// record splits into exactly five parts. The checks are chained with ||, so parsing stops at
    /// the first failure and state stays null.
    /// </summary>
    public static bool TryLoad(string serialized, out MarketStoreState state)
    {
        state = null;
        // The length cap is applied before splitting, so an oversized input is never parsed.
        if (string.IsNullOrEmpty(serialized) ||
            serialized.Length > MarketStoreState.MaximumPayloadLength)
        {
            return false;
        }

        string[] segments = serialized.Split('|');
        long revision;
        int cash;
        string stockPayload;
        List<MarketStockEntry> stock;
        string operationPayload;
        List<MarketTradeOperation> operations;
        // The decoded operation text is held to 16384 characters, half the whole record's cap; its
        // contents are parsed by the operation persistence helper.
        if (segments.Length != 5 ||
            !string.Equals(segments[0], Header, StringComparison.Ordinal) ||
            !long.TryParse(
                segments[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out revision) ||
            revision <= 0 ||
            !int.TryParse(
                segments[2],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out cash) ||
            cash < 0 ||
            cash > 2000000000 ||
            !TryDecode(
                segments[3],
                MarketStoreState.MaximumPayloadLength,
                out stockPayload) ||
            !TryLoadStock(stockPayload, out stock) ||
            !TryDecode(
                segments[4],
                16384,
                out operationPayload) ||
            !MarketTradeOperationPersistence.TryLoad(operationPayload, out operations))
        {
            return false;
        }

        state = new MarketStoreState(revision, cash, stock, operations);
        return true;
    }

    /// <summary>
    /// Writes the inverse of TryLoad's format after rechecking the limits TryLoad applies to
    /// revision, cash and stock. The final length check matters because Base64 grows text by about
    /// a third. A stock list that is within its per-entry limits can still push the record past
    /// 32768 characters; in that case the output is cleared and the method returns false.
    /// </summary>
    public static bool TrySave(MarketStoreState state, out string serialized)
    {
        serialized = string.Empty;
        string operationPayload;
        if (state == null ||
            state.Revision <= 0 ||
            state.Cash < 0 ||
            state.Cash > 2000000000 ||
            !IsValidStock(state.Stock) ||
            !MarketTradeOperationPersistence.TrySave(
                state.Operations,
                out operationPayload))
        {
            return false;
        }

        string stockPayload = SaveStock(state.Stock);
        serialized = Header +
            "|" + state.Revision.ToString(CultureInfo.InvariantCulture) +
            "|" + state.Cash.ToString(CultureInfo.InvariantCulture) +
            "|" + Encode(stockPayload) +
            "|" + Encode(operationPayload);
        if (serialized.Length <= MarketStoreState.MaximumPayloadLength)
        {
            return true;
        }

        serialized = string.Empty;
        return false;
    }

    /// <summary>
    /// Records a player's purchase as a Proposed operation without moving stock or cash yet; those
    /// change only in TrySettle. Pending purchases already hold units and future cash, so both
    /// limits are checked net of them.
    /// </summary>
    public static bool TryPreparePurchase(
        MarketStoreState current,
        MarketTradeOperation operation,
        int playerGold,
        bool inventoryCanReceive,
        int maximumStock,
        int maximumCash,
        out MarketStoreState updated)
    {
        updated = null;
        // Merchant cash rises by AgreedTotal when a purchase settles, so the total must fit under
        // maximumCash. Cash > maximumCash is tested first, so the subtraction is never negative.
        if (!CanPrepare(
                current,
                operation,
                MarketTradeDirection.PlayerBuys,
                maximumStock,
                maximumCash) ||
            current.Cash > maximumCash ||
            operation.AgreedTotal > maximumCash - current.Cash)
        {
            return false;
        }
        int stockIndex = FindStock(current.Stock, operation.ItemId);
        int reservedQuantity = GetReservedQuantity(
            current,
            operation.ItemId,
            MarketTradeDirection.PlayerBuys);
        long reservedCash = GetReservedCash(current, MarketTradeDirection.PlayerBuys);
        // Example: stock 10, with 6 units held by pending purchases and a request for 5, gives 6 >
        // 10 - 5, so it fails. With 4 held it passes, and 6 units go to the rules check as
        // available. The cash test likewise needs current cash plus every pending purchase total
        // plus this one to stay within maximumCash.
        if (stockIndex < 0 ||
            current.Stock[stockIndex].Quantity > maximumStock ||
            reservedQuantity > current.Stock[stockIndex].Quantity - operation.Quantity ||
            reservedCash > (long)maximumCash - current.Cash - operation.AgreedTotal ||
            !MarketTradeOperationRules.CanPreparePurchase(
                operation.Quantity,
                current.Stock[stockIndex].Quantity - reservedQuantity,
                operation.AgreedTotal,
                playerGold,
                inventoryCanReceive))
        {
            return false;
        }
        // Stock and cash are carried over unchanged; only the operation list and the revision
        // move.
        return TryAppendPreparedOperation(current, operation, out updated);
    }

    /// <summary>
    /// Records a player's sale as a Proposed operation. An item the merchant does not stock yet
    /// gets a zero-quantity entry, which is saved together with the operation so that TrySettle
    /// later finds a stock slot to add to. This needs a free slot under the 128-entry cap.
    /// </summary>
    public static bool TryPrepareSale(
        MarketStoreState current,
        MarketTradeOperation operation,
        int playerOwnedQuantity,
        bool itemEquipped,
        int maximumStock,
        int maximumCash,
        out MarketStoreState updated)
    {
        updated = null;
        if (!CanPrepare(
                current,
                operation,
                MarketTradeDirection.PlayerSells,
                maximumStock,
                maximumCash) ||
            current.Cash > maximumCash)
        {
            return false;
        }
        int stockIndex = FindStock(current.Stock, operation.ItemId);
        MarketStoreState operationCurrent = current;
        int merchantQuantity = 0;
        if (stockIndex < 0)
        {
            if (current.Stock.Count >= MarketStoreState.MaximumStockEntries)
            {
                return false;
            }

            List<MarketStockEntry> extendedStock = current.CopyStock();
            extendedStock.Add(new MarketStockEntry(operation.ItemId, 0));
            operationCurrent = new MarketStoreState(
                current.Revision,
                current.Cash,
                extendedStock,
                current.Operations);
        }
        else
        {
            merchantQuantity = current.Stock[stockIndex].Quantity;
        }

        int reservedQuantity = GetReservedQuantity(
            current,
            operation.ItemId,
            MarketTradeDirection.PlayerSells);
        long reservedCash = GetReservedCash(current, MarketTradeDirection.PlayerSells);
        // Pending sales will add stock and take cash. Example: maximumStock 100, merchant holds 80
        // and this sale is 15, so only 5 more units may be pending and 6 pending fails. Cash must
        // cover this total plus every pending sale total. The rules check gets the cash left after
        // pending sales, and the quantity as if those sales had settled.
        if (merchantQuantity > maximumStock ||
            reservedQuantity > maximumStock - merchantQuantity - operation.Quantity ||
            reservedCash > current.Cash - operation.AgreedTotal ||
            !MarketTradeOperationRules.CanPrepareSale(
                operation.Quantity,
                playerOwnedQuantity,
                itemEquipped,
                operation.AgreedTotal,
                (int)(current.Cash - reservedCash),
                merchantQuantity + reservedQuantity,
                maximumStock))
        {
            return false;
        }
        // operationCurrent is passed rather than current, so any added zero entry is kept.
        return TryAppendPreparedOperation(operationCurrent, operation, out updated);
    }

    /// <summary>
    /// Checks shared by both prepare paths. QuoteRevision must equal the current revision, and
    /// every successful change raises the revision, so a quote taken before any later change is
    /// refused. Revision must be below long.MaxValue so that the later +1 cannot overflow, and both
    /// caller limits must sit inside the store's hard caps.
    /// </summary>
    private static bool CanPrepare(
        MarketStoreState current,
        MarketTradeOperation operation,
        MarketTradeDirection direction,
        int maximumStock,
        int maximumCash)
    {
        return current != null &&
            current.Revision < long.MaxValue &&
            MarketTradeOperationRules.IsValid(operation) &&
            operation.State == MarketTradeOperationState.Proposed &&
            operation.Direction == direction &&
            operation.QuoteRevision == current.Revision &&
            maximumStock >= 0 &&
            maximumStock <= MarketStoreState.MaximumStockPerItem &&
            maximumCash >= 0 &&
            maximumCash <= MarketStoreState.MaximumCash;
    }

    /// <summary>
    /// Appends through the operation persistence helper, which may refuse the operation, then
    /// builds the next revision. TrySave runs only as a final check that the new snapshot still
    /// serializes within the limits; its text is discarded. The other mutating methods end the same
    /// way.
    /// </summary>
    private static bool TryAppendPreparedOperation(
        MarketStoreState current,
        MarketTradeOperation operation,
        out MarketStoreState updated)
    {
        updated = null;
        var operations = current.CopyOperations();
        if (!MarketTradeOperationPersistence.TryAdd(operations, operation))
        {
            return false;
        }

        updated = new MarketStoreState(
            current.Revision + 1,
            current.Cash,
            current.Stock,
            operations);
        string ignored;
        if (TrySave(updated, out ignored))
        {
            return true;
        }

        updated = null;
        return false;
    }

    /// <summary>
    /// Moves an operation to PlayerApplied only once the caller reports that the player's side has
    /// been stored durably; without that flag nothing changes. The operation is looked up here, and
    /// the state change itself is handed to the persistence helper as a PlayerApplied copy.
    /// </summary>
    public static bool TryMarkPlayerApplied(
        MarketStoreState current,
        string operationId,
        bool playerReceiptDurable,
        out MarketStoreState updated)
    {
        updated = null;
        if (current == null ||
            current.Revision == long.MaxValue ||
            !playerReceiptDurable)
        {
            return false;
        }

        var operations = current.CopyOperations();
        int operationIndex = FindOperation(operations, operationId);
        if (operationIndex < 0 ||
            !MarketTradeOperationPersistence.TryMarkPlayerApplied(
                operations,
                operations[operationIndex].WithState(
                    MarketTradeOperationState.PlayerApplied),
                true))
        {
            return false;
        }

        updated = new MarketStoreState(
            current.Revision + 1,
            current.Cash,
            current.Stock,
            operations);
        string ignored;
        if (TrySave(updated, out ignored))
        {
            return true;
        }

        updated = null;
        return false;
    }

    /// <summary>
    /// Both the lookup and the change to ReviewRequired are left to the persistence helper; this
    /// method only wraps the result in a new revision.
    /// </summary>
    public static bool TryMarkReviewRequired(
        MarketStoreState current,
        string operationId,
        out MarketStoreState updated)
    {
        updated = null;
        if (current == null || current.Revision == long.MaxValue)
        {
            return false;
        }

        var operations = current.CopyOperations();
        if (!MarketTradeOperationPersistence.TryMarkReviewRequired(
                operations,
                operationId))
        {
            return false;
        }

        updated = new MarketStoreState(
            current.Revision + 1,
            current.Cash,
            current.Stock,
            operations);
        string ignored;
        if (TrySave(updated, out ignored))
        {
            return true;
        }

        updated = null;
        return false;
    }

    /// <summary>
    /// Sells straight from stock without an operation record: stock drops and merchant cash rises
    /// by quantity times unitPrice in a single revision. Units and cash held by pending purchases
    /// are counted, so this sale cannot use up what those purchases rely on.
    /// </summary>
    public static bool TryDirectPurchase(
        MarketStoreState current,
        string itemId,
        int quantity,
        int unitPrice,
        int maximumCash,
        out MarketStoreState updated)
    {
        updated = null;
        if (current == null ||
            string.IsNullOrEmpty(itemId) ||
            quantity <= 0 ||
            unitPrice <= 0 ||
            current.Revision == long.MaxValue ||
            maximumCash < 0 ||
            maximumCash > MarketStoreState.MaximumCash)
        {
            return false;
        }

        int stockIndex = FindStock(current.Stock, itemId);
        if (stockIndex < 0)
        {
            return false;
        }
        int reservedQuantity = GetReservedQuantity(
            current,
            itemId,
            MarketTradeDirection.PlayerBuys);
        // Example: stock 10 with 4 units held by pending purchases leaves 6, so a request for 7
        // fails.
        if (current.Stock[stockIndex].Quantity - reservedQuantity < quantity)
        {
            return false;
        }

        // Computed in long because quantity times unitPrice can exceed int. Below, the sum of it
        // and the pending purchase totals is compared against maximumCash.
        long newCash = current.Cash + ((long)quantity * unitPrice);
        if (newCash + GetReservedCash(current, MarketTradeDirection.PlayerBuys) > maximumCash)
        {
            return false;
        }

        List<MarketStockEntry> stock = current.CopyStock();
        stock[stockIndex] = new MarketStockEntry(
            itemId,
            current.Stock[stockIndex].Quantity - quantity);
        updated = new MarketStoreState(
            current.Revision + 1,
            (int)newCash,
            stock,
            current.CopyOperations());
        string ignored;
        if (TrySave(updated, out ignored))
        {
            return true;
        }

        updated = null;
        return false;
    }

    /// <summary>
    /// Applies a PlayerApplied operation's stock and cash movement and marks the operation Settled
    /// in the same new revision, so stock, cash and operation state move together. The movement
    /// itself comes from the rules helper as a settlement holding merchant deltas.
    /// </summary>
    public static bool TrySettle(
        MarketStoreState current,
        string operationId,
        int maximumStock,
        int maximumCash,
        out MarketStoreState updated,
        out bool alreadySettled)
    {
        updated = null;
        alreadySettled = false;
        if (current == null || string.IsNullOrEmpty(operationId))
        {
            return false;
        }

        if (maximumStock < 0 ||
            maximumStock > MarketStoreState.MaximumStockPerItem ||
            maximumCash < 0 ||
            maximumCash > MarketStoreState.MaximumCash)
        {
            return false;
        }

        var operations = current.CopyOperations();
        int operationIndex = FindOperation(operations, operationId);
        if (operationIndex < 0)
        {
            return false;
        }

        MarketTradeOperation operation = operations[operationIndex];
        // A repeat call on a settled operation succeeds with the unchanged snapshot and
        // alreadySettled set, without raising the revision. This is checked before the revision
        // limit, so it works even at long.MaxValue.
        if (operation.State == MarketTradeOperationState.Settled)
        {
            updated = current;
            alreadySettled = true;
            return true;
        }

        // Only PlayerApplied may settle; Proposed and ReviewRequired operations are refused here.
        if (current.Revision == long.MaxValue ||
            operation.State != MarketTradeOperationState.PlayerApplied ||
            !MarketTradeOperationRules.CanTransition(
                operation.State,
                MarketTradeOperationState.Settled) ||
            maximumCash < current.Cash)
        {
            return false;
        }

        int stockIndex = FindStock(current.Stock, operation.ItemId);
        MarketTradeSettlement settlement;
        if (stockIndex < 0 ||
            !MarketTradeOperationRules.TryCreateSettlement(
                operation,
                current.Stock[stockIndex].Quantity,
                maximumStock,
                current.Cash,
                maximumCash,
                out settlement))
        {
            return false;
        }

        // The deltas are applied in long, and every bound is checked again here regardless of what
        // the helper accepted. Example: stock 80 with a delta of +15 under maximumStock 100 gives
        // 95 and passes; a delta of +25 gives 105 and fails.
        long updatedStock = (long)current.Stock[stockIndex].Quantity +
            settlement.MerchantStockDelta;
        long updatedCash = (long)current.Cash + settlement.MerchantCashDelta;
        if (updatedStock < 0 ||
            updatedStock > maximumStock ||
            updatedStock > MarketStoreState.MaximumStockPerItem ||
            updatedCash < 0 ||
            updatedCash > maximumCash)
        {
            return false;
        }

        int finalStock = (int)updatedStock;
        int finalCash = (int)updatedCash;
        List<MarketStockEntry> stock = current.CopyStock();
        stock[stockIndex] = new MarketStockEntry(operation.ItemId, finalStock);
        operations[operationIndex] = operation.WithState(MarketTradeOperationState.Settled);
        updated = new MarketStoreState(
            current.Revision + 1,
            finalCash,
            stock,
            operations);
        string ignored;
        if (TrySave(updated, out ignored))
        {
            return true;
        }

        updated = null;
        return false;
    }

    /// <summary>
    /// Cancellation, including which states may be cancelled, is left to the persistence helper;
    /// the false argument is passed straight through.
    /// </summary>
    public static bool TryCancel(
        MarketStoreState current,
        string operationId,
        out MarketStoreState updated)
    {
        updated = null;
        if (current == null || current.Revision == long.MaxValue)
        {
            return false;
        }

        var operations = current.CopyOperations();
        if (!MarketTradeOperationPersistence.TryCancel(operations, operationId, false))
        {
            return false;
        }

        updated = new MarketStoreState(
            current.Revision + 1,
            current.Cash,
            current.Stock,
            operations);
        string ignored;
        if (TrySave(updated, out ignored))
        {
            return true;
        }

        updated = null;
        return false;
    }

    /// <summary>
    /// Linear search returning the first operation whose id matches under ordinal comparison.
    /// </summary>
    public static bool TryGetOperation(
        MarketStoreState current,
        string operationId,
        out MarketTradeOperation operation)
    {
        operation = null;
        if (current == null || string.IsNullOrEmpty(operationId))
        {
            return false;
        }

        for (int operationIndex = 0; operationIndex < current.Operations.Count; operationIndex++)
        {
            MarketTradeOperation candidate = current.Operations[operationIndex];
            if (string.Equals(candidate.OperationId, operationId, StringComparison.Ordinal))
            {
                operation = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns 0 for a null state, a blank id or an unstocked item, so 0 does not tell a missing
    /// item apart from a zero-quantity entry such as the one TryPrepareSale adds.
    /// </summary>
    public static int GetStockQuantity(MarketStoreState current, string itemId)
    {
        if (current == null || string.IsNullOrWhiteSpace(itemId))
        {
            return 0;
        }

        return GetStockQuantity(current.Stock, itemId);
    }

    public static int GetStockQuantity(IList<MarketStockEntry> stock, string itemId)
    {
        if (stock == null || string.IsNullOrWhiteSpace(itemId))
        {
            return 0;
        }

        int stockIndex = FindStock(stock, itemId);
        if (stockIndex < 0)
        {
            return 0;
        }

        return stock[stockIndex].Quantity;
    }

    /// <summary>
    /// Finds the player's first operation that is still in one of the three states IsActive treats
    /// as pending; a non-positive player id returns false.
    /// </summary>
    public static bool TryGetActiveOperation(
        MarketStoreState current,
        long playerId,
        out MarketTradeOperation operation)
    {
        operation = null;
        if (current == null || playerId <= 0)
        {
            return false;
        }

        for (int operationIndex = 0; operationIndex < current.Operations.Count; operationIndex++)
        {
            MarketTradeOperation candidate = current.Operations[operationIndex];
            if (candidate.PlayerId == playerId &&
                (candidate.State == MarketTradeOperationState.Proposed ||
                candidate.State == MarketTradeOperationState.PlayerApplied ||
                candidate.State == MarketTradeOperationState.ReviewRequired))
            {
                operation = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses the decoded stock text: a header line, then one line per entry holding a Base64 item
    /// id, a pipe and a quantity. The line count, blank lines included, is capped before parsing.
    /// Empty lines are skipped, so a header alone yields an empty list. The finished list still
    /// goes through IsValidStock for ranges and duplicates.
    /// </summary>
    private static bool TryLoadStock(string serialized, out List<MarketStockEntry> stock)
    {
        stock = new List<MarketStockEntry>();
        string[] lines = serialized.Split('\n');
        if (lines.Length == 0 ||
            !string.Equals(lines[0], StockHeader, StringComparison.Ordinal) ||
            lines.Length - 1 > MarketStoreState.MaximumStockEntries)
        {
            return false;
        }

        for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            if (string.IsNullOrEmpty(lines[lineIndex]))
            {
                continue;
            }

            string[] fields = lines[lineIndex].Split('|');
            string itemId;
            int quantity;
            if (fields.Length != 2 ||
                !TryDecode(fields[0], 128, out itemId) ||
                !int.TryParse(
                    fields[1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out quantity))
            {
                return false;
            }

            stock.Add(new MarketStockEntry(itemId, quantity));
        }

        return IsValidStock(stock);
    }

    /// <summary>
    /// Item ids are Base64-encoded so that a '|' or a newline inside an id cannot break the line
    /// layout. An entry of 5 units is written as a newline, the encoded id, a pipe and 5.
    /// </summary>
    private static string SaveStock(IList<MarketStockEntry> stock)
    {
        var builder = new StringBuilder(StockHeader);
        for (int stockIndex = 0; stockIndex < stock.Count; stockIndex++)
        {
            builder.Append('\n')
                .Append(Encode(stock[stockIndex].ItemId))
                .Append('|')
                .Append(stock[stockIndex].Quantity.ToString(CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Enforces the stock rules that creation, save and load all rely on: at most 128 entries,
    /// non-blank ids of at most 128 characters, quantities from 0 to 1000000, and no id twice under
    /// ordinal comparison. Zero is allowed, so an emptied entry or a newly added sale entry stays
    /// valid. The duplicate check compares each entry with all earlier ones, which the 128-entry
    /// cap keeps small.
    /// </summary>
    private static bool IsValidStock(IList<MarketStockEntry> stock)
    {
        if (stock == null ||
            stock.Count > MarketStoreState.MaximumStockEntries)
        {
            return false;
        }

        for (int stockIndex = 0; stockIndex < stock.Count; stockIndex++)
        {
            MarketStockEntry entry = stock[stockIndex];
            if (entry == null ||
                string.IsNullOrWhiteSpace(entry.ItemId) ||
                entry.ItemId.Length > 128 ||
                entry.Quantity < 0 ||
                entry.Quantity > MarketStoreState.MaximumStockPerItem)
            {
                return false;
            }

            for (int previousIndex = 0; previousIndex < stockIndex; previousIndex++)
            {
                if (string.Equals(
                        stock[previousIndex].ItemId,
                        entry.ItemId,
                        StringComparison.Ordinal))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Ordinal, case-sensitive match; returns -1 when absent.
    /// </summary>
    private static int FindStock(IList<MarketStockEntry> stock, string itemId)
    {
        for (int stockIndex = 0; stockIndex < stock.Count; stockIndex++)
        {
            if (string.Equals(stock[stockIndex].ItemId, itemId, StringComparison.Ordinal))
            {
                return stockIndex;
            }
        }

        return -1;
    }

    private static int FindOperation(
        IList<MarketTradeOperation> operations,
        string operationId)
    {
        for (int operationIndex = 0; operationIndex < operations.Count; operationIndex++)
        {
            if (string.Equals(
                    operations[operationIndex].OperationId,
                    operationId,
                    StringComparison.Ordinal))
            {
                return operationIndex;
            }
        }
        return -1;
    }

    /// <summary>
    /// Sums the quantities of active operations for one item in one direction; these units count as
    /// already held.
    /// </summary>
    private static int GetReservedQuantity(
        MarketStoreState current,
        string itemId,
        MarketTradeDirection direction)
    {
        int reserved = 0;
        for (int operationIndex = 0; operationIndex < current.Operations.Count; operationIndex++)
        {
            MarketTradeOperation operation = current.Operations[operationIndex];
            if (operation.Direction == direction &&
                IsActive(operation.State) &&
                string.Equals(operation.ItemId, itemId, StringComparison.Ordinal))
            {
                reserved += operation.Quantity;
            }
        }
        return reserved;
    }

    /// <summary>
    /// Sums the agreed totals of every active operation in one direction, across all items, in long
    /// so that many pending totals cannot overflow.
    /// </summary>
    private static long GetReservedCash(
        MarketStoreState current,
        MarketTradeDirection direction)
    {
        long reserved = 0;
        for (int operationIndex = 0; operationIndex < current.Operations.Count; operationIndex++)
        {
            MarketTradeOperation operation = current.Operations[operationIndex];
            if (operation.Direction == direction && IsActive(operation.State))
            {
                reserved += operation.AgreedTotal;
            }
        }
        return reserved;
    }

    /// <summary>
    /// The three states treated as still pending; operations in any other state hold no
    /// reservation.
    /// </summary>
    private static bool IsActive(MarketTradeOperationState state)
    {
        return state == MarketTradeOperationState.Proposed ||
            state == MarketTradeOperationState.PlayerApplied ||
            state == MarketTradeOperationState.ReviewRequired;
    }

    /// <summary>
    /// A null value is written as an empty string.
    /// </summary>
    private static string Encode(string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    /// <summary>
    /// Decodes Base64 to UTF-8 text of at most maximumLength characters. A byte array larger than
    /// four times the limit is refused before decoding, and the character count is checked
    /// afterward; for example, the item id limit of 128 allows at most 512 bytes. Malformed Base64
    /// makes FromBase64String throw FormatException, which becomes false.
    /// </summary>
    private static bool TryDecode(string value, int maximumLength, out string decoded)
    {
        decoded = string.Empty;
        try
        {
            byte[] bytes = Convert.FromBase64String(value);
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
}
