namespace PRIRONOR.Trade.Market;

/// <summary>
/// One vendor line as bootstrap sees it: item, stack, unit price, and whether the vendor may sell it
/// now (positive stack and price, no buy key, global key met).
/// </summary>
internal sealed class MarketVendorSeedOffer
{
    public string ItemId { get; }
    public int Quantity { get; }
    public int UnitPrice { get; }
    public bool IsAvailable { get; }

    public MarketVendorSeedOffer(string itemId, int quantity, int unitPrice, bool isAvailable)
    {
        ItemId = itemId ?? string.Empty;
        Quantity = quantity;
        UnitPrice = unitPrice;
        IsAvailable = isAvailable;
    }
}
