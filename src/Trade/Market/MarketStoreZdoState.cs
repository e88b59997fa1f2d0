/*
 * Keeps a store's state as one encoded string on its ZDO and guards writes with a revision check.
 * Only the ZDO owner may write, and only when the new state's revision is exactly one above the
 * stored revision. A missing value counts as revision 0, so TryInitialize writes the first state
 * through TryCompareExchange with expected revision 0, which requires TryCreate to produce
 * revision 1.
 */
using System.Collections.Generic;

namespace PRIRONOR.Trade.Market;

internal static class MarketStoreZdoState
{
    private const string StateKey = "mt_trade_store_state_v1";

    public static bool TryRead(ZNetView view, out MarketStoreState state)
    {
        state = null;
        if (view == null || !view.IsValid())
            return false;
        var zdo = view.GetZDO();
        return zdo != null &&
               MarketStoreStatePersistence.TryLoad(zdo.GetString(StateKey), out state);
    }

    public static bool TryInitialize(ZNetView view, int initialCash,
        IList<MarketStockEntry> stock)
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
            return false;
        var zdo = view.GetZDO();
        if (zdo == null)
            return false;
        var encoded = zdo.GetString(StateKey);
        // A store that is already initialized is never overwritten; success only means the
        // existing value parses.
        if (!string.IsNullOrEmpty(encoded))
            return MarketStoreStatePersistence.TryLoad(encoded, out _);
        if (!MarketStoreStatePersistence.TryCreate(initialCash, stock, out var initial))
            return false;
        return TryCompareExchange(view, 0, initial);
    }

    public static bool TryCompareExchange(ZNetView view, long expectedRevision,
        MarketStoreState updated)
    {
        // For example, expected 4 requires updated.Revision 5. Excluding long.MaxValue keeps
        // expectedRevision + 1 from overflowing.
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            expectedRevision < 0 || expectedRevision == long.MaxValue ||
            updated == null || updated.Revision != expectedRevision + 1 ||
            !MarketStoreStatePersistence.TrySave(updated, out var encoded))
            return false;
        var zdo = view.GetZDO();
        if (zdo == null)
            return false;
        var current = zdo.GetString(StateKey);
        var currentRevision = 0L;
        if (!string.IsNullOrEmpty(current))
        {
            // A stored value that cannot be parsed blocks every write instead of being
            // overwritten.
            if (!MarketStoreStatePersistence.TryLoad(current, out var parsed))
                return false;
            currentRevision = parsed.Revision;
        }
        if (currentRevision != expectedRevision)
            return false;
        zdo.Set(StateKey, encoded);
        return true;
    }
}
