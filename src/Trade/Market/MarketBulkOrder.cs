using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Trade.Market;

/// <summary>
/// One wholesale order a store posts per cycle: an item and a lot the players deliver together.
/// Contributors are the players who delivered toward it.
/// </summary>
internal sealed class MarketBulkOrder
{
    public long Cycle { get; }
    public string ItemId { get; }
    public int Quantity { get; }
    public int Delivered { get; }
    public IList<long> Contributors { get; }
    public bool Completed => Delivered >= Quantity;
    public int Remaining => Math.Max(0, Quantity - Delivered);

    public MarketBulkOrder(long cycle, string itemId, int quantity, int delivered, IList<long> contributors)
    {
        Cycle = cycle;
        ItemId = itemId ?? string.Empty;
        Quantity = quantity;
        Delivered = delivered;
        Contributors = new List<long>(contributors ?? new long[0]).AsReadOnly();
    }
}

/// <summary>
/// Wholesale orders and the trust they earn. A cycle is three world days; trust runs 0..5 per
/// player and store, and raises the premium paid on deliveries into an open order.
/// </summary>
internal static class MarketBulkOrderRules
{
    public const int CycleDays = 3;
    public const int MinimumLot = 5;
    public const int MaximumTrust = 5;
    public const int MaximumContributors = 16;
    public const int MaximumTrustEntries = 64;
    private const string Header = "MTB1";

    public static long Cycle(long day) => Math.Max(0L, day) / CycleDays;

    /// <summary>The same store and cycle always pick the same candidate; -1 without candidates.</summary>
    public static int PickIndex(string storeId, long cycle, int count)
    {
        if (count <= 0)
            return -1;
        var hash = (storeId + ":" + cycle.ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
        return (int)((uint)hash % (uint)count);
    }

    /// <summary>The lot is the item's target stock, at least five.</summary>
    public static int Lot(int target) => Math.Max(MinimumLot, target);

    /// <summary>15 percent over the sale price, plus 3 percent per trust point: 1.15 to 1.30.</summary>
    public static double Premium(int trust) => 1.15 + 0.03 * Math.Max(0, Math.Min(MaximumTrust, trust));

    /// <summary>A sale of the ordered item that the open order can still take whole.</summary>
    public static bool QualifiesForPremium(MarketBulkOrder order, string itemId, int quantity)
    {
        return order != null && !order.Completed && quantity > 0 && quantity <= order.Remaining &&
               string.Equals(order.ItemId, itemId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts a settled sale toward the order. A sale that does not count returns the same
    /// instance; completedNow is true only for the delivery that fills the lot.
    /// </summary>
    public static MarketBulkOrder ApplyDelivery(MarketBulkOrder order, string itemId, int quantity, long playerId,
        out bool completedNow)
    {
        completedNow = false;
        if (order == null || order.Completed || quantity <= 0 ||
            !string.Equals(order.ItemId, itemId, StringComparison.Ordinal))
            return order;
        var contributors = new List<long>(order.Contributors);
        if (playerId > 0 && !contributors.Contains(playerId) && contributors.Count < MaximumContributors)
            contributors.Add(playerId);
        var updated = new MarketBulkOrder(order.Cycle, order.ItemId, order.Quantity,
            Math.Min(order.Quantity, order.Delivered + quantity), contributors);
        completedNow = updated.Completed;
        return updated;
    }

    // MTB1|cycle|base64 item|quantity|delivered|id,id
    public static string Serialize(MarketBulkOrder order)
    {
        if (order == null)
            return string.Empty;
        var ids = new string[order.Contributors.Count];
        for (var i = 0; i < ids.Length; i++)
            ids[i] = order.Contributors[i].ToString(CultureInfo.InvariantCulture);
        return Header + "|" + order.Cycle.ToString(CultureInfo.InvariantCulture) + "|" +
               Convert.ToBase64String(Encoding.UTF8.GetBytes(order.ItemId)) + "|" +
               order.Quantity.ToString(CultureInfo.InvariantCulture) + "|" +
               order.Delivered.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", ids);
    }

    public static bool TryParse(string text, out MarketBulkOrder order)
    {
        order = null;
        if (string.IsNullOrEmpty(text) || text.Length > 1024)
            return false;
        var parts = text.Split('|');
        if (parts.Length != 6 || parts[0] != Header ||
            !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cycle) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity) ||
            !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var delivered) ||
            quantity <= 0 || delivered < 0)
            return false;
        string itemId;
        try { itemId = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])); }
        catch (FormatException) { return false; }
        if (string.IsNullOrWhiteSpace(itemId))
            return false;
        var contributors = new List<long>();
        foreach (var id in parts[5].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerId))
                return false;
            contributors.Add(playerId);
        }
        order = new MarketBulkOrder(cycle, itemId, quantity, delivered, contributors);
        return true;
    }

    // playerId=trust;playerId=trust
    public static int Trust(string text, long playerId)
    {
        return ReadTrust(text).TryGetValue(playerId, out var trust) ? trust : 0;
    }

    /// <summary>One trust point to each contributor, up to five.</summary>
    public static string AddTrust(string text, IList<long> contributors)
    {
        var trust = ReadTrust(text);
        for (var i = 0; contributors != null && i < contributors.Count; i++)
        {
            trust.TryGetValue(contributors[i], out var current);
            if (trust.ContainsKey(contributors[i]) || trust.Count < MaximumTrustEntries)
                trust[contributors[i]] = Math.Min(MaximumTrust, current + 1);
        }
        var rows = new List<string>(trust.Count);
        foreach (var pair in trust)
            rows.Add(pair.Key.ToString(CultureInfo.InvariantCulture) + "=" +
                     pair.Value.ToString(CultureInfo.InvariantCulture));
        return string.Join(";", rows.ToArray());
    }

    private static Dictionary<long, int> ReadTrust(string text)
    {
        var trust = new Dictionary<long, int>();
        if (string.IsNullOrEmpty(text))
            return trust;
        foreach (var row in text.Split(';'))
        {
            var pair = row.Split('=');
            if (pair.Length == 2 &&
                long.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerId) &&
                int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                trust[playerId] = Math.Max(0, Math.Min(MaximumTrust, value));
        }
        return trust;
    }
}
