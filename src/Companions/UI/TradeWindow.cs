/*
 * Runs an IMGUI barter window between the local player and a follower's backpack. Open checks that
 * trading is available and takes input focus, and Update closes the window when either side dies,
 * trading stops or the player moves more than 5 units away. Each Layout pass of OnGUI rebuilds the
 * candidate lists. The rows edit two selection maps and two gold amounts, which GiveValue and
 * ReceiveValue price through the trade valuation provider. Propose sends the trade through the
 * backpack only when the player's side is worth at least as much. Close clears the selections and
 * releases focus.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Public;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;
using Et = PRIRONOR.Shared.UI.ParchmentUi;
using Eq = PRIRONOR.Shared.UI.ParchmentPalette;
using Er = PRIRONOR.Shared.UI.ParchmentText;

namespace PRIRONOR.Companions.UI
{
    /// Barter with a follower: what you offer, what you want taken, both paid for with gold to
    /// balance.
    internal sealed class TradeWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Set in Awake and cleared on destroy only while it still points at this window.
        /// </summary>
        internal static TradeWindow Instance { get; private set; }

        /// <summary>
        /// Held while the window is open and disposed in Close.
        /// </summary>
        private IFocusToken _focus;
        private CompanionBackpack _backpack;
        private Player _player;
        private bool _open;
        /// <summary>
        /// Status text under the header: the hint, a refusal, or detail returned by the backpack.
        /// </summary>
        private string _line = string.Empty;

        /// Candidate lists, rebuilt each time the window is offered something.
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        /// <summary>
        /// The player's chosen items, keyed by item instance and mapped to a count. Only positive
        /// counts are stored.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, int> _offer = new Dictionary<ItemDrop.ItemData, int>();
        private readonly List<string> _theirs = new List<string>();
        /// <summary>
        /// Requested backpack items, keyed by prefab name and mapped to a positive count.
        /// </summary>
        private readonly Dictionary<string, int> _ask = new Dictionary<string, int>();
        private int _giveGold;
        private int _receiveGold;
        private Vector2 _leftScroll;
        private Vector2 _rightScroll;

        /// <summary>
        /// Unscaled window size, converted through Et.Px before layout.
        /// </summary>
        private const float MockWidth = 760f;
        private const float MockHeight = 520f;
        private const float CloseDistance = 5f;

        private void Awake() { Instance = this; }

        private void OnDisable() { Close(FocusCloseReason.PluginDisabled); }

        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            if (Instance == this) Instance = null;
        }

        internal bool Open(CompanionBackpack backpack, Player player)
        {
            if (!NpcTradeApi.Available || backpack == null || backpack.Body == null || player == null || player != Player.m_localPlayer) return false;
            if (!backpack.CanReceiveFrom(player) || !MTFoundationPlugin.TryGetFocus(out IFocusService focus)) return false;
            // Must run before the fields below are set, because Close clears _backpack and _player
            // and releases any earlier focus token.
            Close(FocusCloseReason.UserDismissed);
            _backpack = backpack;
            _player = player;
            // Only gold and selections are reset here. _mine and _theirs are rebuilt on the next
            // Layout pass.
            _giveGold = _receiveGold = 0;
            _offer.Clear();
            _ask.Clear();
            _line = Tr.Get("trade_hint");
            _focus = focus.Acquire(this);
            // If focus is not granted, the partial setup is undone and the open fails.
            if (_focus == null || !_focus.IsActive) { Close(FocusCloseReason.PluginDisabled); return false; }
            _open = true;
            return true;
        }

        public void Close(FocusCloseReason reason)
        {
            _open = false;
            _backpack = null;
            _player = null;
            _offer.Clear();
            _ask.Clear();
            _focus?.Dispose();
            _focus = null;
        }

        private void Update()
        {
            if (!_open) return;
            // Compares squared distances, 25 against sqrMagnitude, to avoid a square root.
            if (_player == null || _player.IsDead() || _backpack == null || _backpack.Body == null || _backpack.Body.IsDead() || !NpcTradeApi.Available
                || (_player.transform.position - _backpack.transform.position).sqrMagnitude > CloseDistance * CloseDistance) Close(FocusCloseReason.UserDismissed);
        }

        /// What an item is worth to the follower, from the standard economy vocabulary.
        private static float Value(string prefab, int quality, int count)
        {
            INpcTradeValuation provider = NpcTradeApi.Provider;
            // Negative valuations are clamped to 0 before multiplying. For example, value 3 at
            // count 4 gives 12. With no provider, every item is worth 0.
            return provider == null ? 0f : Mathf.Max(0f, provider.Value(prefab, quality)) * count;
        }

        /// Rebuild the player's tradeables: anything with a drop prefab that the backpack will
        /// take right now, unequipped so there is no ordering question.
        private void Collect()
        {
            _mine.Clear();
            foreach (ItemDrop.ItemData it in _player.GetInventory().GetAllItems())
            {
                // Leaves out the prefab named Coins, equipped items and items without a drop
                // prefab.
                if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name == "Coins" || it.m_equipped) continue;
                if (_backpack.Accepts(it) <= 0) continue;
                _mine.Add(it);
            }
            _theirs.Clear();
            foreach (KeyValuePair<string, int> kv in _backpack.Bag())
            {
                if (kv.Value > 0) _theirs.Add(kv.Key);
            }
            // Drop selections that vanished since last frame, so the offer never names a ghost.
            List<ItemDrop.ItemData> stale = new List<ItemDrop.ItemData>();
            // Stale keys are gathered into a separate list first, because removing from a
            // dictionary while enumerating its keys throws.
            foreach (ItemDrop.ItemData offered in _offer.Keys) if (!_mine.Contains(offered)) stale.Add(offered);
            for (int i = 0; i < stale.Count; i++) _offer.Remove(stale[i]);
        }

        private float GiveValue()
        {
            // Gold is counted at one per coin, alongside the item values.
            float sum = _giveGold;
            foreach (KeyValuePair<ItemDrop.ItemData, int> kv in _offer) sum += Value(kv.Key.m_dropPrefab.name, kv.Key.m_quality, kv.Value);
            return sum;
        }

        private float ReceiveValue()
        {
            float sum = _receiveGold;
            // Requested items are always priced at quality 1.
            foreach (KeyValuePair<string, int> kv in _ask) sum += Value(kv.Key, 1, kv.Value);
            return sum;
        }

        private static string Name(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Falls back to the raw prefab name when the prefab or its ItemDrop is not found.
            return drop == null ? prefab : Tr.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// One step of a per-item counter: left adds one, Shift fills, right removes one, Shift empties.
        private static int Step(int current, int maximum, bool add)
        {
            // The right button always removes, and Shift turns the step into the maximum. Example
            // with current 2 and maximum 5: left gives 3, Shift-left gives 5 (7 clamped to 5),
            // right gives 1, and Shift-right gives 0.
            if (Event.current.button == 1) add = false;
            int step = Event.current.shift ? maximum : 1;
            return Mathf.Clamp(current + (add ? step : -step), 0, maximum);
        }

        private void OnGUI()
        {
            if (!_open) return;
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { Close(FocusCloseReason.Escape); ev.Use(); return; }
            // Collecting only on Layout keeps the lists unchanged between the Layout and Repaint
            // passes of the same event cycle, as IMGUI needs the same controls in both.
            if (ev.type == EventType.Layout) Collect();

            // Depth -100 draws the window in front of other OnGUI layers. The finally block
            // restores the previous depth even if drawing throws.
            int prevDepth = GUI.depth;
            try
            {
                GUI.depth = -100;
                float ui = Et.Px(MockWidth, 1f), bh = Et.Px(MockHeight, 1f);
                float s = Et.Scale(ui, bh);
                Rect win = Et.Window(Et.Centered(ui, bh, s), s);
                float top = win.y + Et.Header(win, s, null, Tr.Get("trade_title", _backpack.Body.GetHoverName()), _line);

                float footH = Et.Px(86f, s), gap = Et.Px(10f, s), rowH = Et.Px(26f, s);
                float half = (win.width - gap) / 2f;
                // Leaves room below the lists for the gold row and the footer.
                float listTop = top, listHeight = win.yMax - footH - top - Et.Px(52f, s);

                // Left: the player's offer.
                Et.Write(new Rect(win.x, listTop, half, Et.Px(20f, s)), Tr.Get("trade_you_give"), Er.Wood, s);
                Rect left = Et.List(new Rect(win.x, listTop + Et.Px(20f, s), half, listHeight), s);
                // The content is at least as tall as the view, and 16 pixels are held back for the
                // scrollbar.
                _leftScroll = GUI.BeginScrollView(left, _leftScroll, new Rect(0f, 0f, left.width - 16f, Mathf.Max(left.height, _mine.Count * rowH)));
                for (int i = 0; i < _mine.Count; i++)
                {
                    ItemDrop.ItemData it = _mine[i];
                    // Caps the count at both the stack size and what the backpack will still take.
                    int available = Mathf.Min(it.m_stack, _backpack.Accepts(it));
                    _offer.TryGetValue(it, out int chosen);
                    if (Et.Row(new Rect(0f, i * rowH, left.width - 16f, rowH), s, Tr.Localize(it.m_shared.m_name), chosen + " / " + available, chosen > 0, false, it.GetIcon()))
                    {
                        int next = Step(chosen, available, true);
                        // A count of zero removes the key, so the map holds only positive counts.
                        if (next > 0) _offer[it] = next; else _offer.Remove(it);
                    }
                }
                GUI.EndScrollView();
                float goldY = left.yMax + Et.Px(8f, s);
                int wallet = _player.GetInventory().CountItems("$item_coins");
                Et.Write(new Rect(win.x, goldY, half * 0.45f, rowH), Tr.Get("trade_gold"), Er.Wood, s);
                // Given gold is capped at the coins the player carries; requested gold on the
                // right is capped at the backpack's Gold.
                _giveGold = Et.Quantity(new Rect(win.x + half * 0.5f, goldY, half * 0.5f, rowH), _giveGold, wallet, s);

                // Right: what they want in exchange.
                float rx = win.x + half + gap;
                Et.Write(new Rect(rx, listTop, half, Et.Px(20f, s)), Tr.Get("trade_they_give"), Er.Wood, s);
                Rect right = Et.List(new Rect(rx, listTop + Et.Px(20f, s), half, listHeight), s);
                _rightScroll = GUI.BeginScrollView(right, _rightScroll, new Rect(0f, 0f, right.width - 16f, Mathf.Max(right.height, _theirs.Count * rowH)));
                Dictionary<string, int> bag = _backpack.Bag();
                for (int i = 0; i < _theirs.Count; i++)
                {
                    string name = _theirs[i];
                    // Stock is read from the bag each frame, so the cap follows changes to its
                    // contents.
                    int stock = bag.TryGetValue(name, out int n) ? n : 0;
                    _ask.TryGetValue(name, out int want);
                    if (Et.Row(new Rect(0f, i * rowH, right.width - 16f, rowH), s, Name(name), want + " / " + stock, want > 0, false, null))
                    {
                        int next = Step(want, stock, true);
                        if (next > 0) _ask[name] = next; else _ask.Remove(name);
                    }
                }
                GUI.EndScrollView();
                Et.Write(new Rect(rx, goldY, half * 0.45f, rowH), Tr.Get("trade_gold"), Er.Wood, s);
                _receiveGold = Et.Quantity(new Rect(rx + half * 0.5f, goldY, half * 0.5f, rowH), _receiveGold, _backpack.Gold, s);

                // Values and the verdict, visible before committing.
                float giving = GiveValue(), receiving = ReceiveValue();
                // Example: giving 30 against 25 is fair, and so is giving 10 for nothing. Giving 0
                // for 0 is not fair, so an empty proposal is refused.
                bool fair = giving >= receiving && (giving > 0f || receiving > 0f);
                float footY = win.yMax - footH + Et.Px(4f, s);
                Et.Write(new Rect(win.x, footY, win.width * 0.6f, Et.Px(22f, s)), Tr.Get("trade_values", Mathf.RoundToInt(giving), Mathf.RoundToInt(receiving)), Er.Wood, s);
                string verdict = Tr.Get(fair ? "trade_fair" : "trade_unfair");
                float chw = Et.Width(verdict, Er.SheetSmall, s) + Et.Px(16f, s);
                Et.Chip(win.xMax - chw / 2f, footY + Et.Px(2f, s), verdict, fair ? Eq.ChipGreen : Eq.ChipRed, fair ? Eq.ChipGreenRim : Eq.ChipRedRim, s);

                float buttonY = win.yMax - Et.Px(32f, s);
                // ButtonRight places buttons from right to left by moving x, so Cancel ends up
                // rightmost.
                float x = win.xMax;
                if (Et.ButtonRight(ref x, buttonY, Tr.Get("gift_cancel"), s, CommonUiIcon.Close))
                {
                    Close(FocusCloseReason.UserDismissed);
                    // Returns right away because Close has cleared the backpack and player that
                    // the Propose button would use.
                    return;
                }
                if (Et.ButtonRight(ref x, buttonY, Tr.Get("trade_propose"), s, CommonUiIcon.Trade)) Propose(fair);
            }
            finally { GUI.depth = prevDepth; }
        }

        /// The follower refuses an unfair bargain; a fair one goes through the backpack.
        private void Propose(bool fair)
        {
            // A refusal only changes the status line. The window stays open and keeps its
            // selections.
            if (!fair) { _line = Tr.Get("trade_refused"); return; }
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            List<int> counts = new List<int>();
            // Parallel lists: counts[i] is the amount of items[i].
            foreach (KeyValuePair<ItemDrop.ItemData, int> kv in _offer) { items.Add(kv.Key); counts.Add(kv.Value); }
            List<TradeLine> want = new List<TradeLine>();
            foreach (KeyValuePair<string, int> kv in _ask) want.Add(new TradeLine { Prefab = kv.Key, Count = kv.Value, Quality = 1 });
            // The player is kept in a local because Close clears _player before the message is
            // shown.
            Player who = _player;
            if (_backpack.SendTrade(who, items, counts, _giveGold, want, _receiveGold, out string detail))
            {
                Close(FocusCloseReason.UserDismissed);
                if (!string.IsNullOrEmpty(detail)) who.Message(MessageHud.MessageType.Center, detail);
            }
            else if (!string.IsNullOrEmpty(detail)) _line = detail;
        }
    }
}
