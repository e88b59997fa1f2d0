/*
 * Immutable pairing of an item id with a quantity; a null id becomes empty.
 */
namespace PRIRONOR.Trade.Market;

internal sealed class MarketStockEntry
{
    public string ItemId { get; }
    public int Quantity { get; }

    public MarketStockEntry(string itemId, int quantity)
    {
        ItemId = itemId ?? string.Empty;
        Quantity = quantity;
    }
}
