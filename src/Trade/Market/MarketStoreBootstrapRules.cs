/*
 * Builds a new store's starting stock and cash from vendor seed offers. Available offers are
 * validated, merged by item id under ordinal comparison, and each adds unit price times quantity
 * to the starting cash; unavailable offers are skipped without any checks. A null offer, an
 * out-of-range field or an exceeded cap fails the whole build.
 */
using System.Collections.Generic;

namespace PRIRONOR.Trade.Market;

internal static class MarketStoreBootstrapRules
{
    public static bool TryBuild(
        IList<MarketVendorSeedOffer> offers,
        out int initialCash,
        out List<MarketStockEntry> stock)
    {
        initialCash = 0;
        stock = new List<MarketStockEntry>();
        if (offers == null)
        {
            return false;
        }

        long cash = 0;
        for (int offerIndex = 0; offerIndex < offers.Count; offerIndex++)
        {
            MarketVendorSeedOffer offer = offers[offerIndex];
            if (offer == null)
            {
                return false;
            }

            if (!offer.IsAvailable)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(offer.ItemId) ||
                offer.ItemId.Length > 128 ||
                offer.Quantity <= 0 ||
                offer.Quantity > 1000000 ||
                offer.UnitPrice <= 0)
            {
                return false;
            }

            // Repeated item ids add up into one entry: offers of 3 and then 4 units of the same id
            // give a single entry of 7.
            int existingIndex = FindStock(stock, offer.ItemId);
            long totalQuantity = offer.Quantity +
                (existingIndex >= 0 ? stock[existingIndex].Quantity : 0);
            if (totalQuantity > 1000000)
            {
                return false;
            }

            if (existingIndex >= 0)
            {
                stock[existingIndex] = new MarketStockEntry(offer.ItemId, (int)totalQuantity);
            }
            else
            {
                if (stock.Count >= 128)
                {
                    return false;
                }

                stock.Add(new MarketStockEntry(offer.ItemId, offer.Quantity));
            }

            // The product is taken in long so it cannot overflow int; for example, 10 units at 5
            // add 50. The running total is checked after each offer against the 2000000000 cap,
            // which also keeps the int cast at the end in range.
            cash += (long)offer.UnitPrice * offer.Quantity;
            if (cash > 2000000000)
            {
                return false;
            }
        }

        // At least one stocked item is required.
        if (stock.Count == 0)
        {
            return false;
        }

        initialCash = (int)cash;
        return true;
    }

    private static int FindStock(IList<MarketStockEntry> stock, string itemId)
    {
        for (int stockIndex = 0; stockIndex < stock.Count; stockIndex++)
        {
            if (string.Equals(stock[stockIndex].ItemId, itemId, System.StringComparison.Ordinal))
            {
                return stockIndex;
            }
        }

        return -1;
    }
}
