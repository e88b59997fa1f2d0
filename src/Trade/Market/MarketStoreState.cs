/*
 * Holds one immutable snapshot of a merchant store: revision, cash, stock entries and trade
 * operations, plus limit constants the persistence code shares. Changes are made by building new
 * snapshots from CopyStock and CopyOperations rather than by editing this one.
 */
using System.Collections.Generic;

namespace PRIRONOR.Trade.Market;

internal sealed class MarketStoreState
{
    public const int MaximumStockEntries = 128;
    public const int MaximumStockPerItem = 1000000;
    public const int MaximumCash = 2000000000;
    public const int MaximumPayloadLength = 32768;

    private readonly List<MarketStockEntry> stock;
    private readonly List<MarketTradeOperation> operations;

    public long Revision { get; }
    public int Cash { get; }
    public IList<MarketStockEntry> Stock => stock.AsReadOnly();
    public IList<MarketTradeOperation> Operations => operations.AsReadOnly();

    internal MarketStoreState(
        long revision,
        int cash,
        IList<MarketStockEntry> stock,
        IList<MarketTradeOperation> operations)
    {
        Revision = revision;
        Cash = cash;
        // The lists are copied in and exposed only read-only, so later edits to the caller's lists
        // cannot alter the snapshot.
        this.stock = new List<MarketStockEntry>(stock);
        this.operations = new List<MarketTradeOperation>(operations);
    }

    internal List<MarketStockEntry> CopyStock()
    {
        return new List<MarketStockEntry>(stock);
    }

    internal List<MarketTradeOperation> CopyOperations()
    {
        return new List<MarketTradeOperation>(operations);
    }
}
