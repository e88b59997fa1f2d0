/*
 * An IMGUI profile window for one companion at a time, reached through the static Instance. Open
 * checks the local living player, closes any earlier session, fills cached strings through Refresh
 * and then takes the kernel focus. Until something closes it, Update closes the window when the
 * player changes or dies, or when the NPC dies or moves away; otherwise it refreshes the text
 * every half second and renews RequestAttend every second. OnGUI draws a scrolling sheet over a
 * right-aligned button row, and most actions close the window before returning. Close releases the
 * attend request and the focus, and it is reached from many paths, so it tolerates repeated calls.
 */
using System;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Hiring;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Public;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Companions.UI
{
    /// <summary>
    /// The companion profile window under the game's own E: hire costs (the advance on the left, the weekly wage on the right),
    /// order buttons, explorer expedition, trade, dismissal and duel. It holds the kernel focus and closes on ESC, death,
    /// distance or destruction.
    /// </summary>
    internal sealed class CompanionWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Design-space size, scaled through ParchmentUi.Px and Scale.
        /// </summary>
        private const float MockWidth = 560f;
        private const float MockHeight = 360f;
        /// <summary>
        /// Compared squared: 6 becomes 36.
        /// </summary>
        private const float CloseDistance = 6f;

        internal static CompanionWindow Instance { get; private set; }

        private IFocusToken _focus;
        private CompanionNpc _npc;
        /// <summary>
        /// Captured at open so a different local player also closes the window.
        /// </summary>
        private long _playerId;
        private bool _open;
        /// <summary>
        /// The dismiss and fight buttons need two clicks; these flags hold the first click.
        /// </summary>
        private bool _confirmDismiss;
        private bool _confirmFight;
        private string _name;
        private string _title;
        private string _line;
        private string _bag;
        private string _progress;
        private string _contract;
        /// <summary>
        /// Next unscaled time at which Refresh re-reads the companion.
        /// </summary>
        private float _refreshAt;
        private float _progressFill;
        private Vector2 _scroll;
        /// <summary>
        /// Height measured while drawing the previous frame, used to size this frame's scroll
        /// content.
        /// </summary>
        private float _contentHeight;
        private string _upfrontLabel;
        private string _weeklyLabel;
        private string _upfrontValue;
        private string _weeklyValue;
        private string _exploreLabel;
        private string _hireLabel;
        /// <summary>
        /// A zero value makes the next Update send RequestAttend at once.
        /// </summary>
        private float _attendAt;

        private void Awake()
        {
            Instance = this;
            CommonUiIcons.Preload();
        }

        /// <summary>
        /// Disabling the component releases the attend request and the focus like any other close.
        /// </summary>
        private void OnDisable() => Close(FocusCloseReason.PluginDisabled);
        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            // Another window may already have replaced Instance, so only this one clears it.
            if (Instance == this) Instance = null;
        }

        internal bool Open(CompanionNpc npc, Player player)
        {
            if (npc == null || player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            // Without the kernel's focus service the window refuses to open.
            if (!MTFoundationPlugin.TryGetFocus(out IFocusService focus)) return false;
            // Closing first sends the previous companion RequestAttend false and disposes the old
            // focus token.
            Close(FocusCloseReason.UserDismissed);
            _npc = npc;
            _playerId = player.GetPlayerID();
            _confirmDismiss = false;
            _attendAt = 0f;
            _confirmFight = false;
            _scroll = Vector2.zero;
            _contentHeight = 0f;
            // A free companion starts with no line, a commandable one with the orders line, anyone
            // else's with a not-yours note.
            _line = npc.LeaderId == 0
                ? string.Empty
                : npc.CanBeCommandedBy(player) ? Tr.Get("talk_orders") : Tr.Get("companion_not_yours", npc.Body.GetHoverName());
            _upfrontLabel = Tr.Get("hire_upfront");
            _weeklyLabel = Tr.Get("hire_weekly");
            _exploreLabel = Tr.Get("order_explore");
            // A free explorer's intro replaces the empty line.
            if (npc.LeaderId == 0 && npc.IsAdventurer && npc.Role == AdventurerRole.Explorer)
                _line = Tr.Get("explorer_intro"); // a free explorer introduces itself
            // Text is cached before focus is taken so the first OnGUI has everything to draw.
            Refresh();
            _focus = focus.Acquire(this);
            // A failed or inactive token is cleaned up through Close, and the caller learns that
            // the window did not open.
            if (_focus == null || !_focus.IsActive)
            {
                Close(FocusCloseReason.PluginDisabled);
                return false;
            }
            _open = true;
            return true;
        }

        /// <summary>
        /// OnGUI runs several times per frame, so the strings are built here at most every half
        /// second rather than while drawing.
        /// </summary>
        private void Refresh()
        {
            _name = _npc.Body.GetHoverName();
            _title = CompanionText.Title(_npc);
            _bag = CompanionText.Bag(_npc);
            _progress = CompanionText.Progress(_npc);
            _contract = CompanionText.Contract(_npc);
            _upfrontValue = Tr.Get("gold_value", HireService.Price(_npc));
            // Without a backpack the weekly cost shows as 0.
            _weeklyValue = Tr.Get("gold_value", _npc.Backpack != null ? Backpack.BackpackRules.WeeklyWage(_npc.Backpack.DailyWage()) : 0);
            _hireLabel = Tr.Get("hire_with_price", _upfrontValue);
            int need = EvolutionRules.Needs(StrengthRules.ClampRank(_npc.Rank));
            // A zero need, meaning the top of the ladder or a worker, fills the bar completely.
            _progressFill = need <= 0 ? 1f : Mathf.Clamp01(_npc.Experience / (float)need);
            // Unscaled time keeps refreshing when the time scale changes.
            _refreshAt = Time.unscaledTime + 0.5f;
        }

        public void Close(FocusCloseReason reason)
        {
            // The attend request is released before _npc is cleared; this runs even when the
            // window was never fully opened.
            if (_npc != null && Player.m_localPlayer != null) _npc.RequestAttend(Player.m_localPlayer, false);
            _open = false;
            _npc = null;
            _focus?.Dispose();
            _focus = null;
        }

        private void Update()
        {
            if (!_open) return;
            Player p = Player.m_localPlayer;
            // Death and a change of local player both close with the PlayerDeath reason.
            if (p == null || p.IsDead() || p.GetPlayerID() != _playerId)
            {
                Close(FocusCloseReason.PlayerDeath);
                return;
            }

            // Example: a companion 7 units away gives 49 > 36, so the window closes.
            if (_npc == null || _npc.Body == null || _npc.Body.IsDead() ||
                (_npc.transform.position - p.transform.position).sqrMagnitude > CloseDistance * CloseDistance)
            {
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            if (Time.unscaledTime >= _refreshAt) Refresh();
            // RequestAttend is renewed every second while the window stays open.
            if (Time.unscaledTime >= _attendAt)
            {
                _attendAt = Time.unscaledTime + 1f;
                _npc.RequestAttend(p, true);
            }
        }

        private void OnGUI()
        {
            if (!_open || _npc == null) return;
            // When the shared escape handling consumes the event, nothing is drawn this pass.
            if (MTFoundationPlugin.HandleWindowEscapeEvent()) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // GUI.depth is set for this window and restored in the finally block even when a
            // button returns early.
            int savedDepth = GUI.depth;
            try
            {
                GUI.depth = -50;
                float w = ParchmentUi.Px(MockWidth, 1f);
                float h = ParchmentUi.Px(MockHeight, 1f);
                float s = ParchmentUi.Scale(w, h);
                Rect win = ParchmentUi.Window(ParchmentUi.Centered(w, h, s), s);
                float top = win.y + ParchmentUi.Header(win, s, PartyWindow.Icon, _name, _title);
                bool explorerWithOrders = _npc.IsAdventurer && _npc.Role == AdventurerRole.Explorer && _npc.LeaderId != 0;
                // Two design rows of buttons, or three for a hired explorer: 26*2+22 = 74, or
                // 26*3+22 = 100 design pixels.
                float buttonHeight = ParchmentUi.Px(26f * (explorerWithOrders ? 3 : 2) + 22f, s);
                Rect sheet = ParchmentUi.Sheet(new Rect(win.x, top, win.width, win.yMax - buttonHeight - top), s);
                Rect viewport = sheet;
                // 18 design pixels are left for the scrollbar, and the content is never shorter
                // than the viewport.
                Rect content = new Rect(0, 0, viewport.width - ParchmentUi.Px(18f, s), Mathf.Max(viewport.height, _contentHeight));
                _scroll = GUI.BeginScrollView(viewport, _scroll, content, false, false);
                float y = content.y;
                // The two cost cards appear only before hiring, when a backpack can price the
                // wage.
                if (_npc.LeaderId == 0 && _npc.Backpack != null)
                {
                    float half = content.width / 2f;
                    CompanionWindowVisuals.Cost(new Rect(content.x, y, half, ParchmentUi.Px(44f, s)), CommonUiIcon.Coins, _upfrontLabel, _upfrontValue, s);
                    CompanionWindowVisuals.Cost(new Rect(content.x + half, y, half, ParchmentUi.Px(44f, s)), CommonUiIcon.Calendar, _weeklyLabel, _weeklyValue, s);
                    y += ParchmentUi.Px(52f, s);
                }
                CompanionWindowVisuals.Row(ref y, content, CommonUiIcon.Contract, _line, s);
                CompanionWindowVisuals.Row(ref y, content, CommonUiIcon.Experience, _progress, s);
                if (!string.IsNullOrEmpty(_progress))
                {
                    // The bar is drawn into the bottom 5 pixels of the progress row just drawn.
                    ParchmentUi.Bar(new Rect(content.x + ParchmentUi.Px(34f, s), y - ParchmentUi.Px(5f, s), content.width - ParchmentUi.Px(34f, s), ParchmentUi.Px(5f, s)), _progressFill, s);
                    y += ParchmentUi.Px(8f, s);
                }
                CompanionWindowVisuals.Row(ref y, content, CommonUiIcon.Calendar, _contract, s);
                CompanionWindowVisuals.Row(ref y, content, CommonUiIcon.Backpack, _bag, s);
                // Stored for the next frame's content size.
                _contentHeight = y;
                GUI.EndScrollView();
                float rowY = win.yMax - buttonHeight + ParchmentUi.Px(8f, s);
                // Buttons are placed from the right edge, and Button advances rowX and rowY by
                // ref.
                float rowX = win.xMax;
                if (CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Close, Tr.Get("close"), s))
                {
                    Close(FocusCloseReason.UserDismissed);
                    return;
                }
                // Adventurers can be fought when free or when the player commands them; the first
                // click only arms the confirmation and warns.
                if (_npc.IsAdventurer && (_npc.LeaderId == 0 || _npc.CanBeCommandedBy(p)) &&
                    CompanionWindowVisuals.Danger(win.x, rowY, CommonUiIcon.Fight, Tr.Get(_confirmFight ? "fight_confirm" : "fight"), s))
                {
                    if (!_confirmFight) { _confirmFight = true; _line = Tr.Get("fight_warning"); }
                    else Fight(p);
                    // Returning after any fight click keeps the other buttons from reacting in the
                    // same pass.
                    return;
                }
                // A free companion offers only hiring besides close and fight.
                if (_npc.LeaderId == 0)
                {
                    if (CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Hire, _hireLabel, s, gold: true)) DoHire(p);
                    return;
                }
                if (!_npc.CanBeCommandedBy(p)) return;
                if (NpcTradeApi.Available && _npc.Backpack != null && TradeWindow.Instance != null &&
                    CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Trade, Tr.Get("trade_open"), s))
                {
                    // The backpack is read before Close clears _npc.
                    CompanionBackpack inventory = _npc.Backpack;
                    Close(FocusCloseReason.UserDismissed); // hand the focus back before the trade window opens
                    TradeWindow.Instance.Open(inventory, p);
                    return;
                }
                if (CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Leave,
                        Tr.Get(_confirmDismiss ? "order_dismiss_confirm" : "order_dismiss"), s))
                {
                    // A second click dismisses; the first only arms the confirmation, and drawing
                    // continues so the label changes.
                    if (_confirmDismiss)
                    {
                        Order(p, CompanionOrder.Dismiss);
                        return;
                    }
                    _confirmDismiss = true;
                }
                if (CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Rest, Tr.Get("order_rest"), s))
                {
                    Order(p, CompanionOrder.Rest);
                    return;
                }
                if (CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Guard, Tr.Get("order_guard"), s))
                {
                    Order(p, CompanionOrder.Guard);
                    return;
                }
                if (explorerWithOrders && !_npc.Scouting && CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Location, _exploreLabel, s))
                {
                    Order(p, CompanionOrder.Explore);
                    return;
                }
                // Follow is the last button, so it needs no early return.
                if (!_npc.Following || _npc.Scouting)
                    if (CompanionWindowVisuals.Button(ref rowX, ref rowY, win, CommonUiIcon.Follow, Tr.Get("order_follow"), s)) Order(p, CompanionOrder.Follow);
            }
            finally
            {
                GUI.depth = savedDepth;
            }
        }

        private void Fight(Player p)
        {
            // Kept in a local because Close clears _npc.
            CompanionNpc npc = _npc;
            // A hired companion is dismissed first, then challenged.
            if (npc.LeaderId != 0) CompanionCommands.Issue(npc, p, CompanionOrder.Dismiss, out _);
            npc.Challenge(p);
            CompanionText.Say(npc, Tr.Get("say_fight"));
            Close(FocusCloseReason.UserDismissed);
        }

        /// <summary>
        /// The window stays open and shows the hire reply; the next Refresh picks up the new state.
        /// </summary>
        private void DoHire(Player p)
        {
            HireService.Hire(p, _npc, out string reply);
            _line = reply;
            // The next Refresh() shows the new state.
        }

        private void Order(Player p, CompanionOrder order)
        {
            // Clears a pending dismiss confirmation and the attend timer before the window closes.
            _confirmDismiss = false;
            _attendAt = 0f;
            if (CompanionCommands.Issue(_npc, p, order, out string reply)) CompanionText.Say(_npc, reply);
            else _line = reply;
            Close(FocusCloseReason.UserDismissed);
            // The reply also goes to the top-left HUD, since the window has already closed.
            if (!string.IsNullOrEmpty(reply) && p != null) p.Message(MessageHud.MessageType.TopLeft, reply);
        }
    }
}
