using System;
using System.Collections.Generic;

namespace PRIRONOR.Trade.Market;

/// <summary>
/// The market between visits. Each day every stocked item moves a quarter of the way (at least one
/// unit) toward its target; items without a target, bought from players, sell off toward zero. Cash
/// moves a quarter of the way toward the store's base cash. At most 30 days are caught up at once.
/// </summary>
internal static class MarketCirculationRules
{
    public const int MaximumCatchUpDays = 30;
    public const double DailyShare = 0.25;

    public static int ElapsedDays(long lastDay, long today)
    {
        return lastDay < 0L || today <= lastDay ? 0 : (int)Math.Min(MaximumCatchUpDays, today - lastDay);
    }

    /// <summary>A trade in flight holds stock and cash, so nothing circulates while one is open.</summary>
    public static bool HasPendingTrade(MarketStoreState state)
    {
        for (var i = 0; state != null && i < state.Operations.Count; i++)
        {
            var operationState = state.Operations[i].State;
            if (operationState == MarketTradeOperationState.Prepared ||
                operationState == MarketTradeOperationState.PlayerApplied)
                return true;
        }
        return false;
    }

    /// <summary>False when nothing moved; targets missing from stock are added and grow from zero.</summary>
    public static bool TryAdvance(IList<MarketStockEntry> stock, IDictionary<string, int> targets, int cash,
        int baseCash, int elapsedDays, out List<MarketStockEntry> updatedStock, out int updatedCash)
    {
        updatedStock = new List<MarketStockEntry>(stock ?? new MarketStockEntry[0]);
        updatedCash = cash;
        if (stock == null || targets == null || elapsedDays <= 0)
            return false;
        foreach (var target in targets)
        {
            if (updatedStock.Count >= MarketStoreState.MaximumStockEntries)
                break;
            if (!updatedStock.Exists(entry => entry.ItemId == target.Key))
                updatedStock.Add(new MarketStockEntry(target.Key, 0));
        }
        var changed = updatedStock.Count != stock.Count;
        for (var day = 0; day < Math.Min(elapsedDays, MaximumCatchUpDays); day++)
        {
            for (var i = 0; i < updatedStock.Count; i++)
            {
                var entry = updatedStock[i];
                targets.TryGetValue(entry.ItemId, out var goal);
                var next = Step(entry.Quantity, Math.Max(0, Math.Min(MarketStoreState.MaximumStockPerItem, goal)));
                if (next == entry.Quantity)
                    continue;
                updatedStock[i] = new MarketStockEntry(entry.ItemId, next);
                changed = true;
            }
            var nextCash = Step(updatedCash, Math.Max(0, Math.Min(MarketStoreState.MaximumCash, baseCash)));
            changed |= nextCash != updatedCash;
            updatedCash = nextCash;
        }
        return changed;
    }

    // Example: 10 toward 30 moves 5 to 15; 2 toward 0 moves 1 to 1.
    private static int Step(int current, int goal)
    {
        if (current == goal)
            return current;
        var move = (int)Math.Max(1.0, Math.Ceiling(Math.Abs((long)goal - current) * DailyShare));
        return current < goal ? Math.Min(goal, current + move) : Math.Max(goal, current - move);
    }
}
