/*
 * Stores at most one trade receipt as a single pipe-separated string in the character's custom
 * data. Text fields are base64, which cannot contain '|', so ids never break the split. Reading
 * returns true with no receipt when none is stored, and false when one is stored but cannot be
 * parsed or validated. Writing refuses to replace an unreadable receipt, or one of a different
 * operation, unless the caller says the previous operation is settled. Clearing removes a receipt
 * only for its own settled operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Trade.Market;

/// <summary>The character's proof of a trade it applied (or could not apply) to its inventory.</summary>
internal sealed class MarketPlayerReceipt
{
    public MarketTradeOperation Operation { get; }
    public MarketPlayerReceiptState State { get; }

    public MarketPlayerReceipt(MarketTradeOperation operation, MarketPlayerReceiptState state)
    {
        Operation = operation;
        State = state;
    }
}

/// <summary>
/// One receipt at most, in the character's custom data under "mt_trade_receipt_v1":
/// "MTR1|state|base64 id|player|base64 item|direction|quantity|total|revision". It is written with
/// the inventory change and cleared once the store has settled that operation.
/// </summary>
internal static class MarketPlayerReceiptPersistence
{
    internal const string Key = "mt_trade_receipt_v1";
    /// <summary>
    /// The length limit applies both when writing and when reading, so an oversized stored value
    /// counts as unreadable.
    /// </summary>
    internal const int MaximumLength = 512;
    private const string Header = "MTR1";

    /// <summary>True with a null receipt when there is none; false when one is stored but unreadable.</summary>
    public static bool TryRead(IDictionary<string, string> customData, out MarketPlayerReceipt receipt)
    {
        receipt = null;
        // A null dictionary counts as unreadable, while a missing or empty entry counts as no
        // receipt.
        if (customData == null)
            return false;
        return !customData.TryGetValue(Key, out var serialized) || string.IsNullOrEmpty(serialized) ||
               TryReadSerialized(serialized, out receipt);
    }

    public static bool TryReadSerialized(string serialized, out MarketPlayerReceipt receipt)
    {
        receipt = null;
        if (string.IsNullOrEmpty(serialized) || serialized.Length > MaximumLength)
            return false;
        var parts = serialized.Split('|');
        // Exactly nine fields are required, with the header first and a defined state. Any failed
        // parse or base64 decode rejects the whole receipt.
        if (parts.Length != 9 || parts[0] != Header ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var state) ||
            !Enum.IsDefined(typeof(MarketPlayerReceiptState), state) ||
            !TryDecode(parts[2], out var operationId) ||
            !long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerId) ||
            !TryDecode(parts[4], out var itemId) ||
            !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var direction) ||
            !int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity) ||
            !int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total) ||
            !long.TryParse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var revision))
            return false;
        // The receipt keeps no store state, so Prepared is given only so the operation can pass
        // the shared rules.
        var operation = new MarketTradeOperation(operationId, playerId, itemId, (MarketTradeDirection)direction,
            quantity, total, revision, MarketTradeOperationState.Prepared);
        // The decoded terms must pass the same rules a new operation must, so an invalid quantity
        // or total is refused.
        if (!MarketTradeOperationRules.IsValid(operation))
            return false;
        receipt = new MarketPlayerReceipt(operation, (MarketPlayerReceiptState)state);
        return true;
    }

    /// <summary>Same operation id, player and terms; the store's state of the operation does not matter.</summary>
    public static bool Matches(MarketPlayerReceipt receipt, MarketTradeOperation operation)
    {
        if (receipt == null || operation == null)
            return false;
        var own = receipt.Operation;
        // Item ids compare ordinally. Every term must be equal: direction, quantity, agreed total
        // and quote revision.
        return MarketTradeOperationRules.ReceiptMatches(operation, own.OperationId, own.PlayerId) &&
               string.Equals(own.ItemId, operation.ItemId, StringComparison.Ordinal) &&
               own.Direction == operation.Direction && own.Quantity == operation.Quantity &&
               own.AgreedTotal == operation.AgreedTotal && own.QuoteRevision == operation.QuoteRevision;
    }

    public static bool TryRecord(IDictionary<string, string> customData, MarketTradeOperation operation,
        bool previousOperationSettled)
        => Write(customData, operation, MarketPlayerReceiptState.Applied, previousOperationSettled);

    public static bool TryRecordReviewRequired(IDictionary<string, string> customData,
        MarketTradeOperation operation, bool previousOperationSettled)
        => Write(customData, operation, MarketPlayerReceiptState.ReviewRequired, previousOperationSettled);

    /// <summary>Removes the receipt of a settled operation; a receipt of any other operation stays.</summary>
    public static bool TryClear(IDictionary<string, string> customData, string operationId, bool operationSettled)
    {
        // The receipt is kept, and false is returned, when the operation is not settled, no
        // readable receipt exists, or the stored id differs.
        if (!operationSettled || !TryRead(customData, out var receipt) || receipt == null ||
            !string.Equals(receipt.Operation.OperationId, operationId, StringComparison.Ordinal))
            return false;
        customData.Remove(Key);
        return true;
    }

    /// <summary>A receipt of another operation is replaced only when the caller knows that one is settled.</summary>
    private static bool Write(IDictionary<string, string> customData, MarketTradeOperation operation,
        MarketPlayerReceiptState state, bool previousOperationSettled)
    {
        if (customData == null || !MarketTradeOperationRules.IsValid(operation))
            return false;
        var readable = TryRead(customData, out var existing);
        // With previousOperationSettled, anything stored is replaced, even an unreadable value.
        // Otherwise writing is allowed only when nothing is stored or the stored receipt matches
        // this operation, for example when changing Applied to ReviewRequired.
        if (!previousOperationSettled && (!readable || existing != null && !Matches(existing, operation)))
            return false;
        var serialized = Header + "|" + ((int)state).ToString(CultureInfo.InvariantCulture) + "|" +
            Encode(operation.OperationId) + "|" + operation.PlayerId.ToString(CultureInfo.InvariantCulture) + "|" +
            Encode(operation.ItemId) + "|" + ((int)operation.Direction).ToString(CultureInfo.InvariantCulture) + "|" +
            operation.Quantity.ToString(CultureInfo.InvariantCulture) + "|" +
            operation.AgreedTotal.ToString(CultureInfo.InvariantCulture) + "|" +
            operation.QuoteRevision.ToString(CultureInfo.InvariantCulture);
        // Too long a result is refused and leaves the stored value unchanged.
        if (serialized.Length > MaximumLength)
            return false;
        customData[Key] = serialized;
        return true;
    }

    /// <summary>
    /// A null value is encoded like an empty string.
    /// </summary>
    private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

    private static bool TryDecode(string value, out string decoded)
    {
        decoded = string.Empty;
        try
        {
            // Invalid base64 throws FormatException and is reported as false. Invalid UTF-8 bytes
            // are replaced during decoding instead of throwing.
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
