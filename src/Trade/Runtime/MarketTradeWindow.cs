/*
 * Runs the in-game market trader window. Opening it takes a focus token from the foundation
 * plugin, subscribes to snapshot broadcasts, replays any pending recovery operation and requests a
 * store snapshot. Each accepted snapshot rebuilds two row lists: the store's stock for buying and
 * the local player's sellable inventory. It also refreshes the cash, coin and order text that
 * OnGUI draws every GUI event. Update closes the window when the player dies, walks away or
 * another game menu opens, and marks the load as failed after a timeout. The footer sends a
 * prepared purchase or sale request, and the operation callbacks then set a status line and
 * re-request a snapshot so the rows follow the store's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared;
using PRIRONOR.Shared.UI;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Localization;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Public;
using UnityEngine;

namespace PRIRONOR.Trade.Runtime
{
    /// <summary>
    /// A single window bound to one store and one player at a time. Awake sets the static Instance
    /// and OnDestroy clears it, so other code can route operation results to the live window.
    /// </summary>
    internal sealed class MarketTradeWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Pre-sizes both row lists and caps the sale list built from the inventory. Sellable items
        /// beyond this count are not offered.
        /// </summary>
        private const int MaximumSaleEntries = 128;

        /// <summary>
        /// Unscaled design size of the window. ParchmentUi.Px and Scale convert it to screen
        /// pixels.
        /// </summary>
        private const float MockWidth = 720f, MockHeight = 420f;
        /// <summary>
        /// Design width of the left-hand item list. The detail sheet takes the rest of the panel
        /// after a gap.
        /// </summary>
        private const float ListWidth  = 200f;

        /// <summary>
        /// Buy-tab rows, one per stock entry of the last accepted snapshot, in snapshot order.
        /// </summary>
        private readonly List<DisplayStockEntry> _entries = new List<DisplayStockEntry>(MaximumSaleEntries);
        /// <summary>
        /// Sell-tab rows, one per distinct sellable prefab found in the player's inventory.
        /// </summary>
        private readonly List<DisplayStockEntry> _saleEntries = new List<DisplayStockEntry>(MaximumSaleEntries);
        /// <summary>
        /// Held only while the window is open. Close disposes it and sets it to null.
        /// </summary>
        private IFocusToken _focusToken;
        private MarketTraderStore _store;
        /// <summary>
        /// ZDO id of the open store, or ZDOID.None while closed. Close uses it to decide whether
        /// pending operations need discarding, and incoming snapshots must match it.
        /// </summary>
        private ZDOID _storeId;
        private long _playerId;
        /// <summary>
        /// Revision of the last accepted snapshot. Older snapshots are ignored, and this value goes
        /// into every trade request.
        /// </summary>
        private long _snapshotRevision;
        /// <summary>
        /// Uses unscaled time, so the snapshot timeout in Update still runs while game time is
        /// slowed or paused.
        /// </summary>
        private float _openedAt;
        private float _scroll;
        /// <summary>
        /// Index into CurrentEntries. An out-of-range value means nothing is selected.
        /// </summary>
        private int _selected;
        /// <summary>
        /// Quantity chosen on the sheet. It resets to 1 when the tab or the selected row changes.
        /// </summary>
        private int _quantity = 1;
        /// <summary>
        /// 0 is the buy tab and 1 the sell tab. CurrentEntries, TryGetTotal, SubmitTrade and the
        /// drawing code all branch on it.
        /// </summary>
        private int _tradeMode;
        private int _storeCash;
        private int _playerCoins;
        private bool _hasSnapshot;
        private Texture2D _icon;
        /// <summary>
        /// Status line. Several checks compare it by reference with cached fields such as
        /// _loadingText or _loadedText, so it has to hold one of those field values and not an
        /// equal copy.
        /// </summary>
        private string _stateText;
        private string _titleText;
        private string _loadingText;
        private string _failedText;
        private string _emptyText;
        private string _emptySaleText;
        private string _loadedText;
        private string _tradeCompletedText;
        private string _tradeFailedText;
        private string _tradeReviewText;
        private string _buyText;
        private string _sellText;
        private string _quantityText;
        private string _totalText;
        private string _buyTabText;
        private string _sellTabText;
        private string _haggleAvailableText;
        private string _haggleUsedText;
        private string _yourCoinsText;
        private string _storeFundsText;
        private string _unitPriceText;
        private string _salePriceText;
        private string _orderText;
        private string _haggleText;
        private string _hintText;
        /// <summary>
        /// Item ids already haggled in this window session. Close clears the set, so each item can
        /// be haggled once per opening.
        /// </summary>
        private readonly HashSet<string> _haggledItems = new HashSet<string>(StringComparer.Ordinal);

        internal static MarketTradeWindow Instance { get; private set; }
        internal bool IsOpen { get; private set; }

        private void Awake()
        {
            // Icons are preloaded and every localized string is cached here, so the per-frame
            // drawing does no lookups.
            CommonUiIcons.Preload();
            Instance = this;
            _titleText = Tr.Get("market_title");
            _loadingText = Tr.Get("market_loading");
            _failedText = Tr.Get("market_snapshot_failed");
            _emptyText = Tr.Get("market_empty_stock");
            _emptySaleText = Tr.Get("market_empty_sell");
            _loadedText = Tr.Get("market_stock_loaded");
            _tradeCompletedText = Tr.Get("market_trade_completed");
            _tradeFailedText = Tr.Get("market_trade_failed");
            _tradeReviewText = Tr.Get("market_trade_review");
            _buyText = Tr.Get("market_buy");
            _sellText = Tr.Get("market_sell");
            _quantityText = Tr.Get("market_quantity");
            _totalText = Tr.Get("market_total");
            // The tab labels reuse the buy and sell button texts.
            _buyTabText = _buyText;
            _sellTabText = _sellText;
            _haggleAvailableText = Tr.Get("market_window_haggle_available");
            _haggleUsedText = Tr.Get("market_window_haggle_used");
            _yourCoinsText = Tr.Get("market_window_your_gold");
            _storeFundsText = Tr.Get("market_window_merchant_gold");
            _unitPriceText = Tr.Get("market_unit_price");
            _salePriceText = Tr.Get("market_sale_price");
            _hintText = Tr.Get("market_hint");
            _haggleText = Tr.Get("market_haggle");
            // The status starts as the loading text until the first snapshot arrives or the
            // timeout in Update fires.
            _stateText = _loadingText;
            // May be null if the resource is missing or cannot be decoded; the header is then
            // drawn with a null icon.
            _icon = LoadIcon("UI/ventana_mercader.png");
        }

        /// <summary>
        /// Reads an embedded resource fully into memory and decodes it as an image. Returns null
        /// when the resource is absent, decoding fails, or any exception is thrown; only the
        /// exception type is logged.
        /// </summary>
        private static Texture2D LoadIcon(string resource)
        {
            try
            {
                using (Stream input = ModuleResources.Open(typeof(MarketTradeWindow).Assembly, resource))
                {
                    if (input == null)
                    {
                        return null;
                    }
                    // Stream.Read may return fewer bytes than requested, so this loop keeps
                    // reading until the buffer is full or the stream reports no more data.
                    byte[] bytes = new byte[input.Length];
                    int count = 0;
                    while (count < bytes.Length)
                    {
                        int read = input.Read(bytes, count, bytes.Length - count);
                        if (read <= 0)
                        {
                            break;
                        }
                        count += read;
                    }
                    // LoadImage resizes the texture to the decoded image, so the initial 2x2 size
                    // does not matter. HideAndDontSave keeps the texture out of the hierarchy and
                    // out of saved scenes.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        { hideFlags = HideFlags.HideAndDontSave };
                    return ImageConversion.LoadImage(texture, bytes) ? texture : null;
                }
            }
            catch (Exception exception)
            {
                MTTradePlugin.Log?.LogWarning("Market window icon unavailable: " + exception.GetType().Name);
                return null;
            }
        }

        private void OnDestroy()
        {
            // Clears Instance only if it still points here, so destroying an older window does not
            // unregister a newer one.
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
            Close(FocusCloseReason.PluginDisabled);
        }

        /// <summary>
        /// Disabling the component ends the session the same way as destroying it.
        /// </summary>
        private void OnDisable()
        {
            Close(FocusCloseReason.PluginDisabled);
        }

        /// <summary>
        /// Returns true once the window is open, even if the snapshot request could not be sent; in
        /// that case the status shows the failure text. Returns false without opening in several
        /// cases: the player is not the living local player, the store is unavailable to them, the
        /// trade plugin or focus service is missing, the store has no valid ZDO, or focus cannot be
        /// acquired.
        /// </summary>
        internal bool Open(MarketTraderStore store, Player player)
        {
            IFocusService focus;
            if (store == null || player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
                player.IsDead() || !store.IsAvailable(player) ||
                MTTradePlugin.Current == null || !MTFoundationPlugin.TryGetFocus(out focus))
            {
                return false;
            }

            // Ends any earlier session first, releasing its subscription, focus token and
            // unsubmitted operations for the old store before the fields are overwritten.
            Close(FocusCloseReason.UserDismissed);
            ZNetView view = store.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return false;
            }
            _store = store;
            // The ZDO id identifies this store in incoming snapshots and in discarding pending
            // operations.
            _storeId = view.GetZDO().m_uid;
            _playerId = player.GetPlayerID();
            _openedAt = Time.unscaledTime;
            _scroll = 0f;
            _selected = 0;
            _tradeMode = 0;
            _snapshotRevision = 0;
            _hasSnapshot = false;
            _entries.Clear();
            _saleEntries.Clear();
            _stateText = _loadingText;
            _storeCash = 0;
            _playerCoins = 0;
            // Close just removed this handler, so adding it here leaves exactly one subscription.
            // Subscribing before the request means an immediate reply still reaches the window.
            MarketTradeSnapshotRpc.SnapshotReceived += OnSnapshotReceived;

            try
            {
                _focusToken = focus.Acquire(this);
                // If focus is refused, Close also removes the subscription added above and clears
                // the store fields.
                if (_focusToken == null || !_focusToken.IsActive)
                {
                    Close(FocusCloseReason.PluginDisabled);
                    return false;
                }
                IsOpen = true;
                // Replay a durable pending operation before asking for state.
                string operationId;
                ZPackage recoveryRequest;
                if (MarketTradeOperationRpc.TryPrepareRecoveryRequest(_store, player,
                        out operationId, out recoveryRequest))
                {
                    MarketTradeOperationRpc.SendPreparedRequest(operationId, recoveryRequest);
                }
                // On a failed request the window stays open with the failure text, so the player
                // sees why the lists are empty.
                if (!_store.RequestSnapshot(player))
                {
                    _stateText = _failedText;
                    return true;
                }
                return true;
            }
            catch (Exception exception)
            {
                MTTradePlugin.Log?.LogError("Could not open the market window: " + exception.GetType().Name);
                Close(FocusCloseReason.PluginDisabled);
                return false;
            }
        }

        /// <summary>
        /// Can run when already closed: removing an unsubscribed handler has no effect, and the
        /// ZDOID check skips discarding. Unsubmitted operations for the store are dropped, so
        /// quotes prepared in this session do not outlive it.
        /// </summary>
        public void Close(FocusCloseReason reason)
        {
            MarketTradeSnapshotRpc.SnapshotReceived -= OnSnapshotReceived;
            IsOpen = false;
            if (!_storeId.Equals(ZDOID.None))
            {
                MarketTradeOperationRpc.DiscardUnsubmittedForStore(_storeId);
            }
            _store = null;
            _storeId = ZDOID.None;
            _entries.Clear();
            _haggledItems.Clear();
            _focusToken?.Dispose();
            _focusToken = null;
        }

        /// <summary>
        /// Receives the outcome of a submitted operation. It shows a completed or failed message
        /// and re-requests a snapshot so stock, prices and balances reflect the result. It does
        /// nothing while the window is closed.
        /// </summary>
        internal void OnOperationFinished(bool settled)
        {
            if (!IsOpen)
            {
                return;
            }
            _stateText = settled ? _tradeCompletedText : _tradeFailedText;
            if (_store != null && Player.m_localPlayer != null)
            {
                _store.RequestSnapshot(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Only changes the status line and does not refresh the snapshot.
        /// </summary>
        internal void OnOperationRequiresReview()
        {
            if (IsOpen)
            {
                _stateText = _tradeReviewText;
            }
        }

        /// <summary>
        /// Runs every frame while open and closes the window when the session can no longer
        /// continue.
        /// </summary>
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Close(FocusCloseReason.PlayerDeath);
                return;
            }
            // The 36 is a squared distance, so the window closes once the player is more than 6
            // units from the store. Opening the inventory, console or game menu also closes it.
            if (_store == null || !_store.IsAvailable(player) ||
                (player.transform.position - _store.transform.position).sqrMagnitude > 36f ||
                InventoryGui.IsVisible() || Console.IsVisible() || Menu.IsVisible())
            {
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            // After 4 unscaled seconds with no accepted snapshot, the status switches to the
            // failure text. A snapshot that arrives later still replaces it, because
            // OnSnapshotReceived treats the failure text like the loading text.
            if (!_hasSnapshot && _stateText != _failedText &&
                Time.unscaledTime - _openedAt > 4f)
            {
                _stateText = _failedText;
            }
        }

        /// <summary>
        /// Accepts only snapshots for this store and this local player whose revision is not older
        /// than the last accepted one. An equal revision is accepted again and rebuilds the same
        /// rows.
        /// </summary>
        private void OnSnapshotReceived(MarketTradeSnapshot snapshot)
        {
            Player player = Player.m_localPlayer;
            if (!IsOpen || snapshot == null || player == null ||
                player.GetPlayerID() != _playerId ||
                !snapshot.StoreId.Equals(_storeId) ||
                snapshot.PlayerId != _playerId ||
                snapshot.Revision < _snapshotRevision)
            {
                return;
            }
            _entries.Clear();
            _saleEntries.Clear();
            // Quotes captured before a handoff or logout must never submit.
            MarketTradeOperationRpc.DiscardUnsubmittedForStore(_storeId);
            // Stock and Quotes are read at the same index, so each quote must belong to the stock
            // entry at its position.
            _snapshotRevision = snapshot.Revision;
            for (int index = 0; index < snapshot.Stock.Count; index++)
            {
                MarketStockEntry stock = snapshot.Stock[index];
                MarketTradeQuote quote = snapshot.Quotes[index];
                // Falls back to the raw item id as the name, and to an empty description, when
                // ObjectDB or the prefab's item data is unavailable.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(stock.ItemId) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                string displayName = item != null && item.m_shared != null
                    ? Tr.ItemName(item.m_shared.m_name) : stock.ItemId;
                string description = item != null && item.m_shared != null
                    ? Tr.ItemName(item.m_shared.m_description) : string.Empty;
                // A row is buyable only with stock left and a positive unit price. Otherwise its
                // maximum is 0, which greys the row and disables the buy button. Example: 1500 in
                // stock at price 12 gives a maximum of 999.
                bool available = stock.Quantity > 0 && quote.UnitBuyPrice > 0;
                // Buy rows pass base value 0 and demand 1, because in buy mode TryGetTotal prices
                // only from the row's quote.
                _entries.Add(new DisplayStockEntry(
                    stock.ItemId,
                    displayName,
                    description,
                    SubText(Tr.Format("market_left", stock.Quantity), stock.ItemId),
                    quote.UnitBuyPrice,
                    item != null ? item.GetIcon() : null,
                    available ? Mathf.Min(stock.Quantity, 999) : 0,
                    0,
                    stock.Quantity,
                    1d));
            }
            // Built after the stock rows because it reads this snapshot's stock and cash when
            // pricing sales.
            BuildSaleEntries(player, snapshot);
            _hasSnapshot = true;
            _storeCash = snapshot.Cash;
            // The order text and coin count are computed once per snapshot, not every frame.
            _orderText = OrderSummary();
            _playerCoins = CountCoins(player);
            // Keeps the selection inside the current tab's rows. With no rows it becomes 0, which
            // the sheet and footer treat as no selection because the range check fails.
            _selected = Mathf.Clamp(_selected, 0, Mathf.Max(0, CurrentEntries.Count - 1));
            // Only the loading or failure text is replaced, so a trade result set by
            // OnOperationFinished stays visible after the refresh it triggered.
            if (_stateText == _loadingText || _stateText == _failedText)
            {
                _stateText = _entries.Count == 0 && _saleEntries.Count == 0 ? _emptyText : _loadedText;
            }
        }

        /// <summary>
        /// Describes the store's bulk order, with the player's trust, as an open or completed line.
        /// Returns null when there is no store or no order.
        /// </summary>
        private string OrderSummary()
        {
            MarketBulkOrder order;
            if (_store == null || !_store.TryGetOrder(out order))
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(order.ItemId) : null;
            string name = prefab != null
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            // Uses the localized item name when the prefab is known, and otherwise the order's raw
            // item id.
            string itemName = name != null ? Tr.ItemName(name) : order.ItemId;
            int trust = _store.Trust(_playerId);
            return order.Completed
                ? Tr.Format("market_order_done", itemName, trust)
                : Tr.Format("market_order_open", order.Delivered,
                    order.Quantity, itemName, trust);
        }

        /// <summary>
        /// Counts coins by the Coins prefab's shared item name across all qualities, with quality
        /// -1. Returns 0 when the inventory or the prefab data is unavailable.
        /// </summary>
        private static int CountCoins(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (inventory == null || drop == null || drop.m_itemData?.m_shared == null)
            {
                return 0;
            }
            return inventory.CountItems(drop.m_itemData.m_shared.m_name, quality: -1, matchWorldLevel: true);
        }

        /// <summary>
        /// Adds one sell row per distinct prefab the store will buy, up to MaximumSaleEntries.
        /// Empty or equipped stacks, refused items, coins and items the pricing rules cannot quote
        /// are skipped. The first qualifying stack of a prefab decides its row.
        /// </summary>
        private void BuildSaleEntries(Player player, MarketTradeSnapshot snapshot)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null || ObjectDB.instance == null)
            {
                return;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int itemIndex = 0; itemIndex < items.Count && _saleEntries.Count < MaximumSaleEntries; itemIndex++)
            {
                ItemDrop.ItemData item = items[itemIndex];
                if (item == null || item.m_dropPrefab == null || item.m_shared == null ||
                    item.m_stack <= 0 || item.m_equipped || !_store.AcceptsSale(item))
                {
                    continue;
                }
                string prefabName = Utils.GetPrefabName(item.m_dropPrefab);
                if (string.IsNullOrWhiteSpace(prefabName) ||
                    string.Equals(prefabName, "Coins", StringComparison.Ordinal) ||
                    ContainsSaleItem(prefabName))
                {
                    continue;
                }
                // The store's current stock of the same prefab, taken from this snapshot, feeds
                // the sale price.
                int storeStock = MarketStoreStatePersistence.GetStockQuantity(snapshot.Stock, prefabName);
                double demand = _store.SaleFactor(prefabName, 1, _playerId);
                int unitPrice;
                int lineTotal;
                // Prices a single unit. The row shows this one-unit total as its price, while
                // TryGetTotal re-prices for the chosen quantity.
                if (!MarketTradeQuoteRules.TryGetSaleTotal(_store.SaleBaseValue(item), 1,
                    storeStock, snapshot.Cash, demand, out unitPrice, out lineTotal, _store.SaleAffinity(prefabName)))
                {
                    continue;
                }

                // The bag count sums every stack with this item name. The sell maximum comes from
                // the first stack alone, capped at 999.
                int ownedQuantity = inventory.CountItems(item.m_shared.m_name, quality: -1, matchWorldLevel: true);
                _saleEntries.Add(new DisplayStockEntry(
                    prefabName,
                    Tr.ItemName(item.m_shared.m_name),
                    Tr.ItemName(item.m_shared.m_description),
                    SubText(Tr.Format("market_in_bag", ownedQuantity), prefabName),
                    lineTotal,
                    item.GetIcon(),
                    Mathf.Min(item.m_stack, 999),
                    _store.SaleBaseValue(item),
                    storeStock,
                    demand));
            }
        }

        /// <summary>
        /// A linear scan is enough, because the sale list holds at most MaximumSaleEntries rows.
        /// </summary>
        private bool ContainsSaleItem(string itemId)
        {
            for (int index = 0; index < _saleEntries.Count; index++)
            {
                if (string.Equals(_saleEntries[index].ItemId, itemId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rows for the active tab. Selection, scrolling and submission all index into this list.
        /// </summary>
        private List<DisplayStockEntry> CurrentEntries
        {
            get { return _tradeMode == 0 ? _entries : _saleEntries; }
        }

        /// <summary>
        /// Buy mode totals the row's stored quote. Sell mode re-prices from the row's base value,
        /// its store stock and the snapshot's store cash. It asks the store for a fresh factor for
        /// this quantity, or uses the row's saved demand when the store is gone. Example: a haggle
        /// bonus of 3 at quantity 5 adds 15 to the sale total.
        /// </summary>
        private bool TryGetTotal(DisplayStockEntry entry, int quantity, out int total)
        {
            if (_tradeMode == 0)
            {
                return MarketTradeQuoteRules.TryGetTotal(entry.Quote, quantity, out total);
            }
            double con = _store != null ? _store.SaleFactor(entry.ItemId, quantity, _playerId) : entry.Demand;
            int ignored;
            bool success = MarketTradeQuoteRules.TryGetSaleTotal(entry.BaseValue, quantity,
                entry.StoreStock, _storeCash, con, out ignored, out total,
                _store != null ? _store.SaleAffinity(entry.ItemId) : 1f);
            if (success && entry.HaggleBonus > 0)
            {
                // Count per-item bonus against the actual purchase quantity.
                total += entry.HaggleBonus * quantity;
            }
            return success;
        }

        /// <summary>
        /// Appends the store's demand reason and, when an open bulk order targets this item, the
        /// remaining count and the order premium as a whole percent. Example: a premium of 1.25
        /// shows as 25.
        /// </summary>
        private string SubText(string baseText, string itemId)
        {
            string demand = _store != null ? _store.DemandReason(itemId) : string.Empty;
            string text = string.IsNullOrEmpty(demand) ? baseText :
                baseText + " · " + Tr.Get(demand);
            MarketBulkOrder order;
            if (_store != null && _store.TryGetOrder(out order) && !order.Completed &&
                string.Equals(order.ItemId, itemId, StringComparison.Ordinal))
            {
                text += " · " + Tr.Format("market_order_line", order.Remaining,
                    Mathf.RoundToInt((float)((MarketBulkOrderRules.Premium(_store.Trust(_playerId)) - 1d) * 100d)));
            }
            return text;
        }

        /// <summary>
        /// Clamps the quantity to between 1 and the row maximum and prices it exactly as the sheet
        /// does, refusing non-positive totals. The total and the accepted snapshot revision go into
        /// the request. Returns true only when the request was both prepared and sent.
        /// </summary>
        private bool SubmitTrade(DisplayStockEntry entry)
        {
            Player player = Player.m_localPlayer;
            int quantity = Mathf.Clamp(_quantity, 1, entry.MaximumQuantity);
            int total;
            if (player == null || !TryGetTotal(entry, quantity, out total) || total <= 0)
            {
                return false;
            }
            string operationId;
            ZPackage request;
            bool prepared = _tradeMode == 0
                ? MarketTradeOperationRpc.TryPreparePurchaseRequest(_store, player, entry.ItemId,
                    quantity, total, _snapshotRevision, out operationId, out request)
                : MarketTradeOperationRpc.TryPrepareSaleRequest(_store, player, entry.ItemId,
                    quantity, total, _snapshotRevision, out operationId, out request);
            return prepared &&
                MarketTradeOperationRpc.SendPreparedRequest(operationId, request);
        }

        /// <summary>
        /// One attempt per item per session. The id is recorded before the loan check, so an
        /// overdue loan also uses up the attempt.
        /// </summary>
        private void PerformHaggle(DisplayStockEntry entry)
        {
            if (entry == null || _store == null || _haggledItems.Contains(entry.ItemId))
            {
                return;
            }

            _haggledItems.Add(entry.ItemId);

            if (Player.m_localPlayer != null && BankApi.IsOverdue(Player.m_localPlayer))
            {
                _stateText = Tr.Get("bank_loan_overdue");
                return;
            }

            // For sell rows UnitPrice is the one-unit sale total, so the haggle starts from the
            // price shown in the list.
            int baseOfferPrice = entry.UnitPrice;
            // Math.Max keeps the ask at least one coin above the base. Example: base 2 gives 2.3,
            // which rounds to 2, so the ask becomes 3.
            int initialAsk = Math.Max(baseOfferPrice + 1, (int)Math.Round(baseOfferPrice * 1.15f)); // Start with a 15% premium ask
            // The trust level is the store's trust value for this player divided by 5.
            float trustLevel = _store.Trust(_playerId) / 5f;
            int failedAttempts = 0;
            float randomSeed = 0f;
            HaggleEvaluation evaluation = MarketHagglingRules.Evaluate(baseOfferPrice, initialAsk, trustLevel, failedAttempts, randomSeed);

            if (evaluation.Outcome == HaggleOutcome.Accepted)
            {
                // The bonus is the agreed unit price above the base. TryGetTotal adds it per unit
                // to later sale totals, and it lasts until the next snapshot rebuilds the rows.
                entry.HaggleBonus = evaluation.AgreedPrice - baseOfferPrice;
                // The message shows the agreed price times the current quantity, clamped the same
                // way as SubmitTrade.
                int finalTotal = evaluation.AgreedPrice * Mathf.Clamp(_quantity, 1, entry.MaximumQuantity);
                _stateText = Tr.Format("market_haggle_accepted", finalTotal);
            }
            else if (evaluation.Outcome == HaggleOutcome.CounterOffer)
            {
                entry.HaggleBonus = evaluation.AgreedPrice - baseOfferPrice;
                int finalTotal = evaluation.AgreedPrice * Mathf.Clamp(_quantity, 1, entry.MaximumQuantity);
                _stateText = Tr.Format("market_haggle_counter", evaluation.AgreedPrice, finalTotal);
            }
            else
            {
                _stateText = Tr.Get("market_haggle_rejected");
            }
        }

        /// <summary>
        /// Lays out the header, balances, tabs, list, detail sheet and footer on each GUI event.
        /// GUI color and depth are restored in finally, so an exception while drawing does not leak
        /// them to other GUI code.
        /// </summary>
        private void OnGUI()
        {
            if (!IsOpen || Player.m_localPlayer == null)
            {
                return;
            }

            // The foundation plugin handles Escape for its windows. When it reports the event as
            // handled, this frame draws nothing.
            if (MTFoundationPlugin.HandleWindowEscapeEvent())
            {
                return;
            }
            Event current = Event.current;
            Color previousColor = GUI.color;
            int previousDepth = GUI.depth;
            try
            {
                // Lower GUI.depth values draw on top, so this window sits above GUI code at the
                // default depth.
                GUI.depth = -50;

                float w = ParchmentUi.Px(MockWidth, 1f);
                float h = ParchmentUi.Px(MockHeight, 1f);
                float ui = ParchmentUi.Scale(w, h);
                Rect window = ParchmentUi.Window(ParchmentUi.Centered(w, h, ui), ui);
                // The header subtitle shows the bulk order text once a snapshot exists, and the
                // status line before that.
                float y = window.y + ParchmentUi.Header(window, ui, _icon, _titleText,
                    _hasSnapshot ? _orderText : _stateText);

                DrawBalances(window, ref y, ui);

                float x = window.x + ParchmentUi.Px(6f, ui);
                // A tab switches mode only when it is not already active, so clicking the current
                // tab keeps the quantity and selection.
                if (ParchmentUi.Tab(ref x, y, _buyTabText, _tradeMode == 0, ui,
                    PRIRONOR.Foundation.Public.Icons.CommonUiIcon.Buy) && _tradeMode != 0) SetMode(0);
                if (ParchmentUi.Tab(ref x, y, _sellTabText, _tradeMode == 1, ui,
                    PRIRONOR.Foundation.Public.Icons.CommonUiIcon.Sell) && _tradeMode != 1) SetMode(1);
                y += ParchmentUi.Px(25f, ui) - ParchmentUi.Line(ui);

                // Space below the panel is reserved for the footer buttons and the hint line.
                float footerHeight = ParchmentUi.Px(56f, ui);
                Rect frame = new Rect(window.x, y, window.width,
                    window.yMax - footerHeight - y);
                Rect body = ParchmentUi.Panel(frame, ui);
                Rect listFrame = new Rect(body.x, body.y, ParchmentUi.Px(ListWidth, ui), body.height);
                float gap = ParchmentUi.Px(10f, ui);
                Rect sheetFrame = new Rect(listFrame.xMax + gap, body.y,
                    body.xMax - listFrame.xMax - gap, body.height);

                DrawList(listFrame, ui, current);
                DrawSheet(sheetFrame, ui);
                DrawFooter(new Rect(window.x, frame.yMax + gap, window.width,
                    window.yMax - frame.yMax - gap), ui);
            }
            finally
            {
                GUI.color = previousColor;
                GUI.depth = previousDepth;
            }
        }

        /// <summary>
        /// Resets quantity, scroll and selection, because indexes from one tab do not apply to the
        /// other.
        /// </summary>
        private void SetMode(int mode)
        {
            _quantity = 1;
            _tradeMode = mode;
            _scroll = 0f;
            _selected = 0;
        }

        /// <summary>
        /// Draws the scrollable row list inside a GUI group. A click on a row selects it.
        /// </summary>
        private void DrawList(Rect frame, float s, Event current)
        {
            Rect list = ParchmentUi.List(frame, s);
            List<DisplayStockEntry> entries = CurrentEntries;
            float row = ParchmentUi.Px(25f, s);
            float contentHeight = entries.Count * row;
            // The scroll stays between 0 and the amount by which the rows overflow the list
            // height.
            float maxScroll = Mathf.Max(0f, contentHeight - list.height);
            // Mouse wheel lives here, the only element in list space.
            if (current.type == EventType.ScrollWheel && list.Contains(current.mousePosition))
            {
                // Each wheel unit scrolls 20 design pixels, scaled with the window. The event is
                // consumed so nothing else reacts to it.
                _scroll += current.delta.y * 20f * s;
                current.Use();
            }
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);

            if (entries.Count == 0)
            {
                // Before the first snapshot the list shows the status line; afterwards it shows
                // the tab's empty text.
                string message = !_hasSnapshot ? _stateText :
                    _tradeMode == 0 ? _emptyText : _emptySaleText;
                ParchmentUi.Write(list, message, ParchmentText.WoodSoft, s, TextAnchor.MiddleCenter, true);
                return;
            }
            GUI.BeginGroup(list);
            for (int index = 0; index < entries.Count; index++)
            {
                // Offsets are relative to the flat list rect, not world space.
                Rect rowFrame = new Rect(0f, index * row - _scroll, list.width, row);
                // Rows fully above or below the visible area are skipped and not drawn.
                if (rowFrame.yMax < 0f || rowFrame.y > list.height)
                {
                    continue;
                }
                DisplayStockEntry entry = entries[index];
                bool sold = entry.MaximumQuantity <= 0;
                if (ParchmentUi.Row(rowFrame, s, entry.DisplayName, entry.PriceText, index == _selected, sold, entry.Icon))
                {
                    // Picking a different row resets the quantity, so a larger value from the
                    // previous item is not carried over.
                    if (_selected != index) _quantity = 1;
                    _selected = index;
                }
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Shows the selected row's title, description, unit price and, when it can be traded, a
        /// quantity picker with the computed total.
        /// </summary>
        private void DrawSheet(Rect frame, float s)
        {
            Rect sheet = ParchmentUi.Sheet(frame, s);
            List<DisplayStockEntry> entries = CurrentEntries;
            if (_selected < 0 || _selected >= entries.Count)
            {
                return;
            }
            DisplayStockEntry entry = entries[_selected];
            float buttonHeight = ParchmentUi.Px(26f, s);
            // 116 design pixels are kept below the text block for the price, quantity and total
            // lines.
            float detailHeight = Mathf.Max(0f, sheet.height - ParchmentUi.Px(116f, s));
            Rect details = new Rect(sheet.x, sheet.y, sheet.width, detailHeight);
            GUI.BeginGroup(details);
            Rect canvas = new Rect(0f, 0f, details.width, details.height);
            float innerY = 0f;
            ParchmentUi.SheetTitle(ref innerY, canvas, entry.DisplayName, entry.SubText, s);
            ParchmentUi.Paragraph(ref innerY, canvas, entry.Description, ParchmentText.Soft, s);
            GUI.EndGroup();
            float wideY = details.yMax;
            if (entry.UnitPrice > 0)
            {
                ParchmentUi.GoldField(ref wideY, sheet,
                    _tradeMode == 0 ? _unitPriceText : _salePriceText,
                    entry.UnitPrice, s);
            }
            // Rows with no tradable quantity show only their price.
            if (entry.MaximumQuantity <= 0)
            {
                return;
            }

            float quantityY = wideY;
            float quantityWidth = ParchmentUi.Width(_quantityText, ParchmentText.Sheet, s);
            ParchmentUi.Write(new Rect(sheet.x, quantityY, quantityWidth + 2f, buttonHeight),
                _quantityText, ParchmentText.Sheet, s, TextAnchor.MiddleLeft, false);
            // The widget returns the new quantity, which replaces the selected quantity.
            _quantity = ParchmentUi.Quantity(new Rect(sheet.x + quantityWidth + ParchmentUi.Px(8f, s), quantityY,
                ParchmentUi.Px(96f, s), buttonHeight), _quantity, entry.MaximumQuantity, s);
            quantityY += buttonHeight + ParchmentUi.Px(6f, s);
            int total;
            // The total box appears only when the pricing rules can price this quantity.
            if (TryGetTotal(entry, _quantity, out total))
            {
                Rect line = new Rect(sheet.x, quantityY, sheet.width, ParchmentUi.Px(38f, s));
                ParchmentUi.Fill(line, ParchmentPalette.RewardFill);
                float accent = ParchmentUi.Px(8f, s);
                line.xMin += accent;
                line.xMax -= accent;
                quantityY += ParchmentUi.Px(6f, s);
                ParchmentUi.GoldField(ref quantityY, line, _totalText, total, s, ParchmentText.Figure);
            }
        }

        /// <summary>
        /// Draws the haggle chip, the buy or sell button, the haggle button and the hint or status
        /// line.
        /// </summary>
        private void DrawFooter(Rect footer, float s)
        {
            float footerHeight = ParchmentUi.Px(26f, s);
            float right = footer.xMax;
            float y = footer.y;
            List<DisplayStockEntry> entries = CurrentEntries;
            DisplayStockEntry entry = _selected >= 0 && _selected < entries.Count ? entries[_selected] : null;
            
            // Haggle Indicator chip
            if (_tradeMode == 1 && entry != null)
            {
                bool used = _haggledItems.Contains(entry.ItemId);
                float chipWidth = ParchmentUi.Width(used ? _haggleUsedText : _haggleAvailableText, ParchmentText.SheetSmall, s) + ParchmentUi.Px(16f, s);
                ParchmentUi.Chip(footer.x + chipWidth / 2f, y, used ? _haggleUsedText : _haggleAvailableText,
                    used ? ParchmentPalette.ChipGrey : ParchmentPalette.ChipGold, used ? ParchmentPalette.ChipGreyRim : ParchmentPalette.ChipGoldRim, s);
            }

            bool enabled = GUI.enabled;
            // Both buttons are disabled without a selected row, when the row has no tradable
            // quantity, or once it was submitted. HasSubmitted lives on the row, so the lock lifts
            // when a snapshot rebuilds the rows.
            GUI.enabled = enabled && entry != null && entry.MaximumQuantity > 0 && !entry.HasSubmitted;
            bool submit = ParchmentUi.ButtonRight(ref right, y, _tradeMode == 0 ? _buyText : _sellText, s,
                _tradeMode == 0 ? PRIRONOR.Foundation.Public.Icons.CommonUiIcon.Buy : PRIRONOR.Foundation.Public.Icons.CommonUiIcon.Sell);
            // The haggle button appears only on the sell tab and only while the selected item has
            // not been haggled this session.
            if (_tradeMode == 1 && entry != null && entry.MaximumQuantity > 0 &&
                !_haggledItems.Contains(entry.ItemId) &&
                ParchmentUi.ButtonRight(ref right, y, _haggleText, s, PRIRONOR.Foundation.Public.Icons.CommonUiIcon.Hire))
            {
                PerformHaggle(entry);
            }
            GUI.enabled = enabled;

            // The submit result is handled after GUI.enabled is restored. A failed send leaves
            // HasSubmitted false, so the button can be clicked again.
            if (submit && entry != null)
            {
                entry.HasSubmitted = SubmitTrade(entry);
            }

            Rect hint = new Rect(footer.x, y + footerHeight + ParchmentUi.Px(6f, s), footer.width, ParchmentUi.Px(16f, s));
            // Reference checks: after a snapshot, any status other than the cached loaded or empty
            // text replaces the hint. Such statuses include trade results, review notices and
            // haggle messages.
            bool transient = _hasSnapshot && !ReferenceEquals(_stateText, _loadedText) && !ReferenceEquals(_stateText, _emptyText);
            ParchmentUi.Write(hint, transient ? _stateText : _hintText,
                transient ? ParchmentText.Wood : ParchmentText.Footer, s, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Writes a label followed by a gold figure, and returns the combined width.
        /// </summary>
        private static float GoldLabel(Rect r, float s, string label, int gold, ParchmentText style)
        {
            float w = ParchmentUi.Width(label, style, s);
            ParchmentUi.Write(new Rect(r.x, r.y, w + 2f, r.height), label, style, s, TextAnchor.MiddleLeft);
            float figW = ParchmentUi.Gold(new Rect(r.x + w + ParchmentUi.Px(4f, s), r.y, 0f, r.height),
                gold, style, s, TextAnchor.MiddleLeft);
            return w + ParchmentUi.Px(4f, s) + figW;
        }

        /// <summary>
        /// The store funds appear at the horizontal center only once a snapshot exists. y moves
        /// past the row for the tabs below.
        /// </summary>
        private void DrawBalances(Rect content, ref float y, float s)
        {
            float h = ParchmentUi.Px(26f, s);
            GoldLabel(new Rect(content.x, y, 0f, h), s, _yourCoinsText, _playerCoins, ParchmentText.Wood);
            if (_hasSnapshot)
            {
                GoldLabel(new Rect(content.center.x, y, 0f, h),
                    s, _storeFundsText, _storeCash, ParchmentText.WoodSoft);
            }
            y += h + ParchmentUi.Px(6f, s);
        }

        /// <summary>
        /// One list row for either tab. Only the haggle bonus and the submission flag change after
        /// construction, and rebuilding the rows resets both.
        /// </summary>
        private sealed class DisplayStockEntry
        {
            public string ItemId { get; }

            public string DisplayName { get; }

            public string Description { get; }

            public string SubText { get; }

            public string PriceText { get; }

            public MarketTradeQuote Quote { get; }

            public int UnitPrice { get; }

            public Sprite Icon { get; }

            public int MaximumQuantity { get; }

            /// Unscaled worth for this sale line (supply curve, not buy stock ask).
            public int BaseValue { get; }

            /// Market volume before this sale (buyback supply).
            public int StoreStock { get; }

            /// <summary>
            /// Sale factor captured when the row was built. TryGetTotal falls back to it when the
            /// store is gone.
            /// </summary>
            public double Demand { get; }

            /// <summary>
            /// Extra coins per unit agreed by haggling, added to sale totals. It stays 0 for buy
            /// rows.
            /// </summary>
            public int HaggleBonus { get; set; }

            /// <summary>
            /// Set after a request was sent for this row, which disables the buy and sell button.
            /// </summary>
            public bool HasSubmitted { get; set; }

            public DisplayStockEntry(string itemId, string displayName, string description,
                string subText, int unitPrice, Sprite icon, int maximumQuantity,
                int baseValue, int storeStock, double demand)
            {
                ItemId = itemId ?? string.Empty;
                DisplayName = displayName ?? string.Empty;
                Description = description ?? string.Empty;
                SubText = subText ?? string.Empty;
                UnitPrice = unitPrice;
                // The buy quote is built from the row's own item id and unit price.
                Quote = new MarketTradeQuote(ItemId, unitPrice);
                // Rows without a positive price show a dash in place of a number.
                PriceText = unitPrice > 0
                    ? unitPrice.ToString(CultureInfo.CurrentCulture)
                    : "—";
                Icon = icon;
                MaximumQuantity = maximumQuantity;
                BaseValue = baseValue;
                StoreStock = storeStock;
                Demand = demand;
            }
        }
    }
}
