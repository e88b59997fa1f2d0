/*
 * Prices market trades. MarketTradeQuote holds a unit buy price that TryGetTotal multiplies out
 * for purchases. TryGetSaleTotal computes what the merchant pays a selling player, from stock
 * level, demand and affinity, limited by the merchant's cash and a 30-unit shelf. The arithmetic
 * runs in long or double and is capped at 2,000,000,000 before any narrowing to int.
 */
using System;

namespace PRIRONOR.Trade.Market
{
    internal sealed class MarketTradeQuote
    {
        public string ItemId { get; }
        public int UnitBuyPrice { get; }

        public MarketTradeQuote(string itemId, int unitBuyPrice)
        {
            ItemId = itemId ?? String.Empty;
            UnitBuyPrice = unitBuyPrice;
        }
    }

    internal static class MarketTradeQuoteRules
    {
        public const int SaleReferenceStock = 10;
        public const int MaximumSaleStock = 30;
        public const double SaleMargin = 0.55;

        public static bool IsValid(MarketTradeQuote quote)
        {
            return quote != null && !String.IsNullOrWhiteSpace(quote.ItemId) &&
                quote.ItemId.Length <= MarketTradeOperationRules.MaximumItemIdLength &&
                quote.UnitBuyPrice >= 0 && quote.UnitBuyPrice <= 2000000000;
        }

        public static bool TryGetTotal(MarketTradeQuote quote, int quantity, out int total)
        {
            total = 0;
            // A zero unit price passes IsValid but cannot be purchased.
            if (!IsValid(quote) || quote.UnitBuyPrice <= 0 || quantity <= 0 ||
                quantity > MarketTradeOperationRules.MaximumQuantity)
            {
                return false;
            }

            // Multiplies in long, because 999 × 2,000,000,000 exceeds the int range.
            var exactTotal = (long)quote.UnitBuyPrice * quantity;
            if (exactTotal > 2000000000)
            {
                return false;
            }

            total = (int)exactTotal;
            return total > 0;
        }

        public static bool TryGetSaleTotal(
            int baseValue,
            int quantity,
            int currentStock,
            int availableCash,
            out int unitPrice,
            out int total)
        {
            // Uses neutral demand and affinity, both 1.0.
            return TryGetSaleTotal(baseValue, quantity, currentStock, availableCash,
                1.0, out unitPrice, out total, 1.0);
        }

        public static bool TryGetSaleTotal(
            int baseValue,
            int quantity,
            int currentStock,
            int availableCash,
            double demandFactor,
            out int unitPrice,
            out int total,
            double affinity = 1.0)
        {
            if (double.IsNaN(demandFactor) || double.IsInfinity(demandFactor)) demandFactor = 1.0;
            // A NaN or infinite demand becomes 1.0, then the value is clamped to 0.5–2.0.
            demandFactor = Math.Max(0.5, Math.Min(2.0, demandFactor));

            unitPrice = 0;
            total = 0;
            // Unlike demand, an affinity outside (0, 1] fails instead of being clamped.
            if (double.IsNaN(affinity) || double.IsInfinity(affinity) || affinity <= 0.0 || affinity > 1.0)
            {
                return false;
            }
            if (baseValue <= 0 || quantity <= 0 ||
                quantity > MarketTradeOperationRules.MaximumQuantity ||
                currentStock < 0 || currentStock >= MaximumSaleStock ||
                availableCash <= 0 || availableCash > 2000000000)
            {
                return false;
            }

            // Discount falls as the shelf fills toward the ten-unit reference
            var discount = Math.Min(1.0, (SaleReferenceStock + 1.0) / (currentStock + 1.0));
            // Stock of 10 or less gives a discount of 1. With base 100 and stock 21, the discount
            // is 11/22 = 0.5, so the unit price is floor(27.5) = 27.
            var exact = Math.Floor(baseValue * SaleMargin * discount * demandFactor * affinity);
            // Fails when the price floors to zero; a base value of 1 gives floor(0.55) = 0.
            if (exact < 1.0 || exact > 2000000000.0)
            {
                return false;
            }

            var exactTotal = (long)exact * quantity;
            // The total must fit the merchant's cash, and the quantity must fit the free shelf
            // space below 30.
            if (exactTotal <= 0 || exactTotal > availableCash || exactTotal > 2000000000 ||
                quantity > MaximumSaleStock - currentStock)
            {
                return false;
            }

            unitPrice = (int)exact;
            total = (int)exactTotal;
            return true;
        }
    }
}
