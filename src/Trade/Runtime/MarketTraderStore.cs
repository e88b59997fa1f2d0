/*
 * Keeps a persistent market for one trader object in its networked ZDO: cash, stock, a bulk order
 * per cycle, player trust and the last circulation day. The server seeds the state once through
 * InitializeOnServer, from either a merchant profile or the attached Trader's item list. After
 * that, EnsureOrderOnServer, CirculateOnServer and OnSaleSettled update the order, stock and trust
 * while the server owns the object. Writes to stock and cash go through a revision
 * compare-exchange, and all ZDO writes need ownership. Price queries combine a base price with a
 * demand factor taken from item category, biome and world day, and MarketTradeSnapshot holds a
 * fixed copy of one state for a player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Market;
using UnityEngine;

namespace PRIRONOR.Trade.Runtime
{
    internal sealed class MarketTraderStore : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled stores: OnEnable adds an instance only if it is absent, and
        /// OnDisable removes it again.
        /// </summary>
        internal static readonly List<MarketTraderStore> Loaded = new List<MarketTraderStore>();
        private Trader _trader;
        private bool _initialized;
        private Public.MerchantProfile _profile;
        /// <summary>
        /// Reused buffer for bulk-order candidates, cleared on each EnsureOrderOnServer call rather
        /// than reallocated.
        /// </summary>
        private readonly List<string> _orderCandidates = new List<string>(32);
        private const string NpcLedgerKey = "MT_Trade_NpcPurchaseLedger";
        /// <summary>
        /// Limit handed to TryDirectPurchase for every NPC purchase.
        /// </summary>
        private const int NpcPurchaseCashCap = 2000000000;
        /// <summary>
        /// Target stock per prefab id, rebuilt by TryBuildTargets and read by order selection,
        /// circulation and OnSaleSettled's lot lookups.
        /// </summary>
        private readonly Dictionary<string, int> _targets = new Dictionary<string, int>();
        /// <summary>
        /// Cached once a WorldGenerator exists; the store is not expected to move between biomes.
        /// </summary>
        private string _biomeTag;
        internal string ProfileId => _profile?.Id;
        private void OnEnable() { if (!Loaded.Contains(this)) Loaded.Add(this); }
        private void OnDisable() => Loaded.Remove(this);
        /// <summary>
        /// With no request id the ledger is skipped, so repeating a call can sell twice.
        /// </summary>
        internal bool TryNpcPurchase(string itemId, int maxUnits, int budget, out int bought, out int spent) => TryNpcPurchase(null, itemId, maxUnits, budget, out bought, out spent);
        /// <summary>
        /// Only the ZDO owner may sell. With a request id, the ledger stored in the ZDO makes the
        /// call idempotent: a repeated id returns the counts recorded the first time, and the sale
        /// is not run again.
        /// </summary>
        internal bool TryNpcPurchase(string requestId, string itemId, int maxUnits, int budget, out int bought, out int spent)
        {
            bought = spent = 0;
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            NpcPurchaseLedger ledger = null;
            if (requestId != null)
            {
                if (!NpcPurchaseLedger.IsValidRequestId(requestId)) return false;
                ledger = NpcPurchaseLedger.Read(view.GetZDO().GetString(NpcLedgerKey, string.Empty));
                if (ledger.TryGet(requestId, out bought, out spent)) return true;
            }
            bool successful = TrySell(view, itemId, maxUnits, budget, out bought, out spent);
            // The outcome is recorded whether the sale succeeded or not, so a retried request
            // cannot buy on a second attempt.
            if (ledger != null) { ledger.Record(requestId, bought, spent); view.GetZDO().Set(NpcLedgerKey, ledger.Serialize()); }
            return successful;
        }
        /// <summary>
        /// Sells to an NPC at the current demand-adjusted price, using up to three optimistic
        /// attempts against concurrent writers.
        /// </summary>
        private bool TrySell(ZNetView view, string itemId, int maxUnits, int budget, out int bought, out int spent)
        {
            bought = spent = 0;
            if (maxUnits <= 0 || budget <= 0 || string.IsNullOrEmpty(itemId)) return false;
            int unitPrice = GetBuyUnitPrice(itemId);
            if (unitPrice <= 0) return false;
            // Integer division rounds down: with budget 250, price 60 and maxUnits 10, the order
            // is min(10, 4) = 4 units, and 240 is spent.
            int requested = Math.Min(maxUnits, budget / unitPrice);
            if (requested <= 0) return false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!MarketStoreZdoState.TryRead(view, out var current)) return false;
                if (!MarketStoreStatePersistence.TryDirectPurchase(current, itemId, requested, unitPrice, NpcPurchaseCashCap, out var updated)) return false;
                // A changed revision means another write landed after the read, so the loop
                // re-reads and retries; a rejection from TryDirectPurchase ends the loop instead.
                if (!MarketStoreZdoState.TryCompareExchange(view, current.Revision, updated)) continue;
                bought = requested; spent = requested * unitPrice; return true;
            }
            return false;
        }
        /// <summary>
        /// Clearing _initialized makes the next InitializeOnServer call seed the state from the new
        /// profile.
        /// </summary>
        internal void Configure(Public.MerchantProfile profile) { _profile = profile; _initialized = false; }

        /// <summary>
        /// A profile without an Available delegate is open to every living player. An exception
        /// from the delegate is logged by type name only and counts as unavailable.
        /// </summary>
        internal bool IsAvailable(Player player)
        {
            if (player == null || player.IsDead()) return false;
            try { return _profile?.Available == null || _profile.Available(gameObject, player); }
            catch (Exception exception) { MTTradePlugin.Log?.LogWarning("Merchant availability failed: " + exception.GetType().Name); return false; }
        }

        /// <summary>
        /// Without a profile, any item with a positive shared value is accepted. With a profile,
        /// the AcceptsSale delegate must exist and approve the item.
        /// </summary>
        internal bool AcceptsSale(ItemDrop.ItemData item)
            => item != null && (_profile != null
                ? _profile.AcceptsSale != null && _profile.AcceptsSale(item)
                : item.m_shared.m_value > 0);

        /// <summary>
        /// With a profile, value is scaled by condition and floored, so a value of 100 at condition
        /// 0.75 gives 75.
        /// </summary>
        internal int SaleBaseValue(ItemDrop.ItemData item)
            => _profile != null
                ? Mathf.FloorToInt(Valuation.TradeItemValue.Value(item)
                    * Valuation.TradeItemValue.Condition(item))
                : item.m_shared.m_value;

        /// <summary>
        /// Neutral 1 without a profile; otherwise the profile weights the item's valuation
        /// category.
        /// </summary>
        internal float SaleAffinity(string itemId)
            => _profile == null ? 1f
                : _profile.SaleAffinity(Valuation.TradeItemValue.CategoryOf(itemId));
        /// <summary>
        /// Returns true at once after a successful run. On failure _initialized stays false, so a
        /// later call retries. The profile path skips the Trader list entirely.
        /// </summary>
        internal bool InitializeOnServer()
        {
            if (_initialized) return true;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (_trader == null) _trader = GetComponent<Trader>();
            var view = GetComponent<ZNetView>();
            if ((_trader == null && _profile == null)
                || view == null || !view.IsValid()) return false;
            // Ownership is claimed before any ZDO write; if the claim does not take effect,
            // initialization waits for a later call.
            view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            if (_profile != null) return InitializeProfile(view);
            var offers = new List<MarketVendorSeedOffer>(_trader.m_items.Count);
            for (var index = 0; index < _trader.m_items.Count; index += 1)
            {
                var item = _trader.m_items[index];
                if (item == null || item.m_prefab == null) continue;
                // An item counts as vendor stock only with positive stack and price, no buy key,
                // and its required global key either empty or set. Other items are still passed
                // along with the flag false.
                var vendorStock = item.m_stack > 0 && item.m_price > 0
                    && string.IsNullOrEmpty(item.m_buyKey)
                    && (string.IsNullOrEmpty(item.m_requiredGlobalKey)
                        || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));
                var prefabId = Utils.GetPrefabName(item.m_prefab.gameObject);
                offers.Add(new MarketVendorSeedOffer(prefabId, item.m_stack,
                    item.m_price, vendorStock));
            }
            if (!MarketStoreBootstrapRules.TryBuild(offers, out var baseCash, out var stock))
                return false;
            _initialized = MarketStoreZdoState.TryInitialize(view, baseCash, stock);
            if (!_initialized)
                MTTradePlugin.Log?.LogWarning("Could not initialize the persistent market state for " + _trader.name + ".");
            return _initialized;
        }

        internal double DemandFactor(string prefabId)
            => MarketDemandRules.Factor(DemandCategory(prefabId), BiomeTag(), CurrentWorldDay());

        internal string DemandReason(string prefabId)
            => MarketDemandRules.Resolve(DemandCategory(prefabId), BiomeTag(), CurrentWorldDay()).ReasonKey;

        /// <summary>
        /// Maps valuation categories onto demand category names; every other category gets an empty
        /// string.
        /// </summary>
        private static string DemandCategory(string prefabId)
        {
            switch (Valuation.TradeItemValue.CategoryOf(prefabId))
            {
                case Valuation.TradeItemCategory.Food: return "Food";
                case Valuation.TradeItemCategory.Potion: return "Medicine";
                case Valuation.TradeItemCategory.Material: return "Building";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// A missing WorldGenerator returns an empty tag without caching it, so a later call can
        /// still resolve the biome.
        /// </summary>
        private string BiomeTag()
        {
            if (_biomeTag != null) return _biomeTag;
            var generator = WorldGenerator.instance;
            if (generator == null) return string.Empty;
            var position = transform.position;
            _biomeTag = generator.GetBiome(position).ToString();
            return _biomeTag;
        }

        /// <summary>
        /// Keeps one bulk order per cycle of world days. If the stored order already belongs to the
        /// current cycle, nothing changes. Candidates are target items the store accepts for sale
        /// with target stock below 30.
        /// </summary>
        internal void EnsureOrderOnServer()
        {
            var view = GetComponent<ZNetView>();
            if (!_initialized || ZNet.instance == null || !ZNet.instance.IsServer()
                || view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return;
            var cycle = MarketBulkOrderRules.Cycle(CurrentWorldDay());
            if (TryGetOrder(out var existing) && existing.Cycle == cycle) return;
            if (!TryBuildTargets(out _)) return;
            _orderCandidates.Clear();
            foreach (var target in _targets)
            {
                var itemDrop = ObjectDB.instance?.GetItemPrefab(target.Key)?.GetComponent<ItemDrop>();
                if (itemDrop != null && AcceptsSale(itemDrop.m_itemData) && target.Value < 30) _orderCandidates.Add(target.Key);
            }
            // Ordinal sorting makes the list independent of dictionary order, so PickIndex with
            // the same ZDO id and cycle picks the same item each time.
            _orderCandidates.Sort(string.CompareOrdinal);
            var zdo = view.GetZDO();
            var id = zdo.m_uid.ToString();
            var pick = MarketBulkOrderRules.PickIndex(id, cycle, _orderCandidates.Count);
            // An empty string overwrites any stale order from an earlier cycle.
            if (pick < 0) { zdo.Set(BulkOrderKey, string.Empty); return; }
            var itemId = _orderCandidates[pick];
            // The lot size comes from the chosen item's target stock, and delivered amount and
            // contributors start empty.
            zdo.Set(BulkOrderKey, MarketBulkOrderRules.Serialize(new MarketBulkOrder(cycle, itemId, MarketBulkOrderRules.Lot(_targets[itemId]), 0, null)));
        }

        /// <summary>
        /// Stored orders from an earlier cycle parse but are reported as absent.
        /// </summary>
        internal bool TryGetOrder(out MarketBulkOrder order)
        {
            order = null;
            var view = GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && MarketBulkOrderRules.TryParse(zdo.GetString(BulkOrderKey, string.Empty), out order) && order.Cycle == MarketBulkOrderRules.Cycle(CurrentWorldDay());
        }

        internal int Trust(long playerId)
        {
            var view = GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? 0 : MarketBulkOrderRules.Trust(zdo.GetString(TrustKey, string.Empty), playerId);
        }

        /// <summary>
        /// The demand factor is multiplied by a trust-based premium only when the current order
        /// qualifies for this item and quantity.
        /// </summary>
        internal double SaleFactor(string itemId, int quantity, long playerId)
        {
            var factor = DemandFactor(itemId);
            return TryGetOrder(out var order) && MarketBulkOrderRules.QualifiesForPremium(order, itemId, quantity) ? factor * MarketBulkOrderRules.Premium(Trust(playerId)) : factor;
        }

        /// <summary>
        /// ApplyDelivery returns the same instance when a delivery changes nothing, so the
        /// reference check skips the ZDO write. Trust is granted to the contributors only on the
        /// call that completes the order.
        /// </summary>
        internal void OnSaleSettled(string itemId, int quantity, long playerId)
        {
            var view = GetComponent<ZNetView>();
            if (ZNet.instance == null || !ZNet.instance.IsServer() || view == null || !view.IsValid() || !view.IsOwner() || !TryGetOrder(out var order)) return;
            var updated = MarketBulkOrderRules.ApplyDelivery(order, itemId, quantity, playerId, out var completedNow);
            if (updated == order) return;
            var zdo = view.GetZDO();
            zdo.Set(BulkOrderKey, MarketBulkOrderRules.Serialize(updated));
            if (completedNow) zdo.Set(TrustKey, MarketBulkOrderRules.AddTrust(zdo.GetString(TrustKey, string.Empty), updated.Contributors));
        }

        /// <summary>
        /// Moves stock and cash toward their targets once per elapsed world day. Circulation is
        /// skipped while a trade is pending, so it does not clash with an in-flight purchase.
        /// </summary>
        internal void CirculateOnServer()
        {
            var view = GetComponent<ZNetView>();
            if (!_initialized || ZNet.instance == null || !ZNet.instance.IsServer()
                || view == null || !view.IsValid() || !view.IsOwner()
                || view.GetZDO() == null) return;
            var day = CurrentWorldDay();
            var zdo = view.GetZDO();
            var last = zdo.GetLong(CirculationDayKey, -1L);
            // On the first call only the current day is recorded, so no stock change happens.
            if (last < 0L) { zdo.Set(CirculationDayKey, day); return; }
            var elapsed = MarketCirculationRules.ElapsedDays(last, day);
            if (elapsed <= 0 || !MarketStoreZdoState.TryRead(view, out var current)
                || MarketCirculationRules.HasPendingTrade(current)
                || !TryBuildTargets(out var baseCash)) return;
            if (MarketCirculationRules.TryAdvance(current.Stock,
                _targets, current.Cash, baseCash, elapsed, out var stock,
                out var cash))
            {
                // The revision is bumped by one so other readers' compare-exchange attempts
                // against the old revision fail and re-read.
                var updated = new MarketStoreState(current.Revision + 1L,
                    cash, stock, current.Operations);
                // On a conflict the day is left unchanged, so the next call retries with the same
                // elapsed count.
                if (!MarketStoreZdoState.TryCompareExchange(view, current.Revision,
                    updated)) return;
            }
            // Also stamped when TryAdvance reports nothing to change, so those days are not
            // counted again.
            zdo.Set(CirculationDayKey, day);
        }

        /// <summary>
        /// The profile path keeps unlocked offers with positive stock whose prefab exists, takes
        /// base cash from InitialCash, and always succeeds. The Trader path applies the same
        /// vendor-stock filter as InitializeOnServer, and its bootstrap stock is discarded. A
        /// repeated prefab id keeps the later entry.
        /// </summary>
        private bool TryBuildTargets(out int baseCash)
        {
            _targets.Clear(); baseCash = 0;
            if (_profile != null)
            {
                for (var index = 0; index < _profile.Offers.Count; index += 1)
                {
                    var offer = _profile.Offers[index];
                    if (offer.Stock <= 0 || !IsUnlocked(offer)) continue;
                    if (ObjectDB.instance?.GetItemPrefab(offer.PrefabId) != null)
                        _targets[offer.PrefabId] = offer.Stock;
                }
                baseCash = _profile.InitialCash;
                return true;
            }
            if (_trader == null || _trader.m_items == null) return false;
            var offers = new List<MarketVendorSeedOffer>(_trader.m_items.Count);
            for (var index = 0; index < _trader.m_items.Count; index += 1)
            {
                var item = _trader.m_items[index];
                if (item == null || item.m_prefab == null) continue;
                var vendorStock = item.m_stack > 0 && item.m_price > 0 && string.IsNullOrEmpty(item.m_buyKey)
                    && (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));
                var prefabId = Utils.GetPrefabName(item.m_prefab.gameObject);
                offers.Add(new MarketVendorSeedOffer(prefabId, item.m_stack,
                    item.m_price, vendorStock));
                if (vendorStock) _targets[prefabId] = item.m_stack;
            }
            return MarketStoreBootstrapRules.TryBuild(offers, out baseCash,
                out _);
        }

        /// <summary>
        /// Negative time is clamped to zero, and a missing or invalid day length falls back to 1800
        /// seconds. For example, 5400 seconds gives day 3.
        /// </summary>
        internal static long CurrentWorldDay()
        {
            var seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            var dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            if (float.IsNaN(dayLength) || dayLength < 1f) dayLength = 1800f;
            return (long)Math.Floor(Math.Max(0d, seconds) / dayLength);
        }

        internal bool RequestSnapshot(Player player) => MarketTradeSnapshotRpc.RequestSnapshot(this, player);
        /// <summary>
        /// The base price is adjusted by the same demand factor that sales use.
        /// </summary>
        internal int GetBuyUnitPrice(string itemId)
            => MarketDemandRules.ApplyToPrice(BaseBuyUnitPrice(itemId),
                DemandFactor(itemId));

        /// <summary>
        /// A profile offer without its own price, or an accepted item not offered, costs ceil(value
        /// × 1.15) with a minimum of 1, so a value of 20 gives 23. A locked offer falls through to
        /// that accepted-item rule. For a Trader, the first stocked, unlocked entry with an
        /// ordinally equal id supplies the price. A result of 0 makes TrySell refuse.
        /// </summary>
        private int BaseBuyUnitPrice(string itemId)
        {
            if (_profile != null)
            {
                for (var index = 0; index < _profile.Offers.Count; index += 1)
                {
                    var offer = _profile.Offers[index];
                    if (offer.PrefabId != itemId || !IsUnlocked(offer)) continue;
                    return offer.UnitPrice > 0 ? offer.UnitPrice : Mathf.Max(1,
                        Mathf.CeilToInt(Valuation.TradeItemValue.PrefabValue(itemId) * 1.15f));
                }
                var itemDrop = ObjectDB.instance?.GetItemPrefab(itemId)?.GetComponent<ItemDrop>();
                return itemDrop != null && AcceptsSale(itemDrop.m_itemData)
                    ? Mathf.Max(1, Mathf.CeilToInt(Valuation.TradeItemValue.PrefabValue(itemId) * 1.15f)) : 0;
            }
            if (string.IsNullOrWhiteSpace(itemId) || _trader == null || _trader.m_items == null) return 0;
            for (var index = 0; index < _trader.m_items.Count; index += 1)
            {
                var item = _trader.m_items[index];
                if (item == null || item.m_prefab == null || item.m_stack <= 0 || item.m_price <= 0 || !string.IsNullOrEmpty(item.m_buyKey)) continue;
                if (!string.IsNullOrEmpty(item.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))) continue;
                var prefabId = Utils.GetPrefabName(item.m_prefab.gameObject);
                if (string.Equals(prefabId, itemId, StringComparison.Ordinal)) return item.m_price;
            }
            return 0;
        }

        /// <summary>
        /// An offer with no required global key is always unlocked; otherwise the key must be set
        /// in the current world.
        /// </summary>
        private static bool IsUnlocked(Public.MerchantOffer offer)
            => string.IsNullOrEmpty(offer.RequiredGlobalKey)
                || ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(offer.RequiredGlobalKey);

        /// <summary>
        /// Seeds stock from unlocked offers with positive stock and an existing prefab. When none
        /// qualify, nothing is written and the result is false.
        /// </summary>
        private bool InitializeProfile(ZNetView view)
        {
            var stock = new List<MarketStockEntry>(_profile.Offers.Count);
            for (var index = 0; index < _profile.Offers.Count; index += 1)
            {
                var offer = _profile.Offers[index];
                if (offer.Stock <= 0 || !IsUnlocked(offer)
                    || ObjectDB.instance?.GetItemPrefab(offer.PrefabId) == null) continue;
                stock.Add(new MarketStockEntry(offer.PrefabId, offer.Stock));
            }
            if (stock.Count == 0) return false;
            _initialized = MarketStoreZdoState.TryInitialize(view,
                _profile.InitialCash, stock);
            return _initialized;
        }
        /// <summary>
        /// ZDO keys for the bulk order, the per-player trust string and the last circulation day.
        /// </summary>
        private const string BulkOrderKey = "mt_trade_bulk_v1";
        private const string TrustKey = "mt_trade_trust_v1";
        private const string CirculationDayKey = "mt_trade_circulation_day_v1";
    }

    /// <summary>
    /// The constructor copies both lists into read-only wrappers, so later changes to the caller's
    /// lists do not reach the snapshot.
    /// </summary>
    internal sealed class MarketTradeSnapshot
    {
        public ZDOID StoreId { get; }
        public long PlayerId { get; }
        public long Revision { get; }
        public int Cash { get; }
        public IList<MarketStockEntry> Stock { get; }
        public IList<MarketTradeQuote> Quotes { get; }

        internal MarketTradeSnapshot(ZDOID storeId, long playerId, long revision,
            int cash, IList<MarketStockEntry> stock,
            IList<MarketTradeQuote> quotes)
        {
            StoreId = storeId; PlayerId = playerId; Revision = revision; Cash = cash;
            Stock = new List<MarketStockEntry>(stock).AsReadOnly();
            Quotes = new List<MarketTradeQuote>(quotes).AsReadOnly();
        }
    }
}
