/*
 * Shows the local player's dialogue with one villager as an IMGUI parchment panel. Open takes
 * focus from the foundation plugin, fixes the villager's name, title and greeting, and records the
 * meeting in the player's custom data. Close releases the focus token and forgets the villager.
 * Update closes the window when the player dies or changes, or when the villager's body dies or is
 * beyond 5 m. It also switches the line to the danger text once danger starts. OnGUI draws the
 * line and numbered options, which answer to clicks or digit keys, and hands trade to the
 * registered bridge.
 */
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using PRIRONOR.Villages.Localization;
using PRIRONOR.Villages.Villagers;
using UnityEngine;

namespace PRIRONOR.Villages.Dialogue
{
    internal sealed class VillagerDialogueWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Set by the latest component to wake; OnDestroy clears it only while it still points at
        /// this object.
        /// </summary>
        internal static VillagerDialogueWindow Instance { get; private set; }

        /// <summary>
        /// Panel size in unscaled pixels; OnGUI passes it through ParchmentUi.Px and Scale before
        /// drawing.
        /// </summary>
        private const float MockWidth = 720f;
        private const float MockHeight = 330f;
        /// <summary>
        /// Update compares squared distances, so the effective threshold is 25.
        /// </summary>
        private const float CloseDistance = 5f;
        /// <summary>
        /// This window's own news counter, kept apart from VillagerConversation's, so each path
        /// remembers only its own last pick.
        /// </summary>
        private int _lastNews = -1;

        private IFocusToken _focusToken;
        private VillagerBrain _villager;
        private long _playerId;
        private bool _isOpen;
        /// <summary>
        /// Captured at Open and only ever set to true afterwards, so once danger starts the line
        /// and disabled options stay that way until the next Open.
        /// </summary>
        private bool _inDanger;
        private string _name, _title, _line;
        private string _askWork, _askNews, _askFavor, _askTrade, _goodbye, _hint;

        private void Awake()
        {
            CommonUiIcons.Preload();
            Instance = this;
            // Option labels are translated once when the component wakes and reused for every
            // window it shows.
            _askWork = Tr.Get("ask_work");
            _askNews = Tr.Get("ask_news");
            _askFavor = Tr.Get("favor_offer");
            _askTrade = Tr.Get("ask_trade");
            _goodbye = Tr.Get("goodbye");
            _hint = Tr.Get("hint");
        }

        private void OnDisable()
        {
            // Stopping the component releases the focus token, as if the plugin were shut down.
            Close(FocusCloseReason.PluginDisabled);
        }

        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }

        internal bool Open(VillagerBrain villager, Player player)
        {
            // Only the living local player may open, and only while the foundation focus service
            // is available; on refusal nothing is changed.
            if (villager == null || player == null || player != Player.m_localPlayer || player.IsDead()
                || !PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetFocus(out var focus))
            {
                return false;
            }
            // Any dialogue already showing is closed first, releasing its token before a new one
            // is taken.
            Close(FocusCloseReason.UserDismissed);
            var role = VillagerRoutineRules.RoleKey(villager.Role);
            _villager = villager;
            _playerId = player.GetPlayerID();
            _name = Tr.Get("name_" + role);
            _title = Tr.Get("title_" + role);
            _inDanger = villager.InDanger;
            // RememberMeeting also writes: the first Open with a villager greets as a first
            // meeting and stores the id, and later ones greet as again. Danger outranks thanks,
            // which outranks both.
            _line = Tr.Get(VillagerDialogueRules.GreetingKey(villager.Role, RememberMeeting(player, villager), _inDanger, VillagerFavorService.RecentlyHelped(villager, player)));
            _focusToken = focus.Acquire(this);
            // A refused or inactive token is rolled back through Close, so _isOpen stays false and
            // the caller gets false.
            if (_focusToken == null || !_focusToken.IsActive)
            {
                Close(FocusCloseReason.PluginDisabled);
                return false;
            }
            _isOpen = true;
            return true;
        }

        /// <summary>
        /// Returns whether this player had met the villager before this call, and records the id
        /// when not. A villager without an id is never stored and always counts as new.
        /// </summary>
        internal static bool RememberMeeting(Player player, VillagerBrain villager)
        {
            var id = villager.VillagerId;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            string stored;
            // When the key is absent, stored stays null, which Contains and Remember treat as an
            // empty list.
            player.m_customData.TryGetValue(VillagerMemoryRules.CustomDataKey, out stored);
            if (VillagerMemoryRules.Contains(stored, id))
            {
                return true;
            }
            player.m_customData[VillagerMemoryRules.CustomDataKey] = VillagerMemoryRules.Remember(stored, id);
            return false;
        }

        public void Close(FocusCloseReason reason)
        {
            _isOpen = false;
            _villager = null;
            if (_focusToken != null)
            {
                _focusToken.Dispose();
                _focusToken = null;
            }
        }

        private void Update()
        {
            if (!_isOpen)
            {
                return;
            }
            var player = Player.m_localPlayer;
            // The player ID check closes the window when the local player is no longer the one who
            // opened it.
            if (player == null || player.IsDead() || player.GetPlayerID() != _playerId)
            {
                Close(FocusCloseReason.PlayerDeath);
                return;
            }
            var body = _villager != null ? _villager.Body : null;
            // Example: at 4 m the squared distance is 16 ≤ 25 and the window stays open; at 6 m it
            // is 36 and it closes.
            if (body == null || body.IsDead()
                || (body.transform.position - player.transform.position).sqrMagnitude > CloseDistance * CloseDistance)
            {
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            // Danger that starts mid-talk replaces whatever line was showing and, through
            // _inDanger, disables the options on the next draw.
            if (!_inDanger && _villager.InDanger)
            {
                _inDanger = true;
                _line = Tr.Get("talk_danger");
            }
        }

        private void OnGUI()
        {
            if (!_isOpen || Player.m_localPlayer == null)
            {
                return;
            }
            var e = Event.current;
            // Escape is handled before drawing: the foundation plugin is told it was consumed, and
            // the event is used so nothing else reacts to it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                PRIRONOR.Foundation.Kernel.MTFoundationPlugin.NotifyEscapeConsumed();
                Close(FocusCloseReason.Escape);
                e.Use();
                return;
            }
            // Colour and depth are restored in finally, even when an option closes the window and
            // returns early.
            var prevColor = GUI.color;
            var prevDepth = GUI.depth;
            try
            {
                GUI.depth = -50;
                var width = ParchmentUi.Px(MockWidth, 1f);
                var height = ParchmentUi.Px(MockHeight, 1f);
                var scale = ParchmentUi.Scale(width, height);
                var frame = ParchmentUi.Window(ParchmentUi.Centered(width, height, scale), scale);
                var y = frame.y + ParchmentUi.Header(frame, scale, null, _name, _title);
                var rowHeight = ParchmentUi.Px(30f, scale);
                var gap = ParchmentUi.Px(6f, scale);
                // The footer holds three option rows, two gaps and a 26 px band for the hint; the
                // sheet gets the space between the header and the footer.
                var footer = rowHeight * 3f + gap * 2f + ParchmentUi.Px(26f, scale);
                var sheet = ParchmentUi.Sheet(new Rect(frame.x, y, frame.width, frame.yMax - footer - y), scale);
                var textY = sheet.y;
                ParchmentUi.Paragraph(ref textY, sheet, _line, ParchmentText.Sheet, scale, icon: CommonUiIcon.Talk);

                var rowY = frame.yMax - footer + ParchmentUi.Px(8f, scale);
                var half = (frame.width - gap) / 2f;
                // The incoming GUI.enabled is kept so danger disables only news, work, favour and
                // trade, and is restored before the goodbye button.
                var belowSpace = GUI.enabled;
                GUI.enabled = belowSpace && !_inDanger;
                var bridge = PRIRONOR.Villages.Public.VillagesApi.Trade;
                var market = _villager != null ? _villager.Market : null;
                var barter = bridge != null && market != null;
                // Digits reach 4 only when trade is offered; without a bridge or market, pressing
                // 4 yields 0 and picks nothing.
                var digit = PickedNumber(barter ? 4 : 3);
                if (Option(new Rect(frame.x, rowY, half, rowHeight), "1", CommonUiIcon.News, _askNews, scale) || digit == 1) { AskNews(); }
                if (Option(new Rect(frame.x + half + gap, rowY, half, rowHeight), "2", CommonUiIcon.Contract, _askWork, scale) || digit == 2) { AskWork(); }
                if (Option(new Rect(frame.x, rowY + rowHeight + gap, half, rowHeight), "3", CommonUiIcon.Hire, _askFavor, scale) || digit == 3)
                {
                    if (_villager != null)
                    {
                        // The favour reply replaces the current line with whatever
                        // VillagerFavorService.Interact returns for this player.
                        _line = VillagerFavorService.Interact(_villager, Player.m_localPlayer);
                    }
                }
                if (barter)
                {
                    if (Option(new Rect(frame.x + half + gap, rowY + rowHeight + gap, half, rowHeight), "4", CommonUiIcon.Trade, _askTrade, scale) || digit == 4)
                    {
                        var player = Player.m_localPlayer;
                        // Enabled is restored here because this path returns early, and the
                        // finally block restores only colour and depth.
                        GUI.enabled = belowSpace;
                        Close(FocusCloseReason.UserDismissed);
                        // The dialogue closes before trade opens; if the bridge refuses, the
                        // player sees trade_closed as a centre message.
                        if (!bridge.Open(market, player))
                        {
                            player?.Message(MessageHud.MessageType.Center, Tr.Get("trade_closed"));
                        }
                        return;
                    }
                }
                GUI.enabled = belowSpace;
                // Goodbye stays enabled in danger and answers only to clicks; the Escape key is
                // handled at the top of OnGUI.
                if (Option(new Rect(frame.x, rowY + (rowHeight + gap) * 2f, half, rowHeight), "Esc", CommonUiIcon.Leave, _goodbye, scale))
                {
                    Close(FocusCloseReason.UserDismissed);
                    return;
                }
                ParchmentUi.Write(new Rect(frame.x, frame.yMax - ParchmentUi.Px(16f, scale), frame.width, ParchmentUi.Px(16f, scale)), _hint, ParchmentText.Footer, scale, TextAnchor.MiddleLeft);
            }
            finally
            {
                GUI.color = prevColor;
                GUI.depth = prevDepth;
            }
        }

        private static bool Option(Rect r, string key, CommonUiIcon icon, string text, float s)
        {
            // The button is drawn with an empty label, then the key disc, icon and text are drawn
            // over it; the click result is returned after all drawing.
            var clicked = ParchmentUi.Button(r, string.Empty, s);
            var disc = ParchmentUi.Px(20f, s);
            var pad = ParchmentUi.Px(6f, s);
            // The disc widens to fit longer keys such as Esc but is never narrower than the scaled
            // 20 px.
            var discWidth = Mathf.Max(disc, ParchmentUi.Width(key, ParchmentText.SheetSmall, s) + ParchmentUi.Px(8f, s));
            var discRect = new Rect(r.x + pad, r.center.y - disc / 2f, discWidth, disc);
            ParchmentUi.Box(discRect, ParchmentPalette.Sheet, ParchmentPalette.ButtonBorder, ParchmentUi.Line(s), ParchmentUi.Px(3f, s));
            ParchmentUi.Write(discRect, key, ParchmentText.SheetSmall, s, TextAnchor.MiddleCenter);
            var glyph = ParchmentUi.Px(18f, s);
            var iconX = discRect.xMax + pad;
            CommonUiIcons.Draw(new Rect(iconX, r.center.y - glyph / 2f, glyph, glyph), icon);
            ParchmentUi.Write(new Rect(iconX + glyph + pad, r.y, r.xMax - iconX - glyph - pad * 2f, r.height), text, ParchmentText.Button, s, TextAnchor.MiddleLeft);
            return clicked;
        }

        private int PickedNumber(int max)
        {
            var e = Event.current;
            // Keys are ignored in danger and for anything other than 1 through 9 on the top row.
            if (_inDanger || e.type != EventType.KeyDown || e.keyCode < KeyCode.Alpha1 || e.keyCode > KeyCode.Alpha9)
            {
                return 0;
            }
            // Alpha key codes are consecutive, so Alpha3 minus Alpha0 gives 3.
            var picked = (int)e.keyCode - (int)KeyCode.Alpha0;
            if (picked > max)
            {
                return 0;
            }
            // The event is consumed only for an accepted pick, so out-of-range digits pass on to
            // other handlers.
            e.Use();
            return picked;
        }

        private void AskWork()
        {
            if (_villager == null)
            {
                return;
            }
            _line = Tr.Get(VillagerDialogueRules.WorkKey(_villager.Role, VillagerBrain.CurrentActivity));
        }

        private void AskNews()
        {
            // Same seed scheme as VillagerConversation.News: day*7 plus role value, plus last pick
            // + 1, then NextNews avoids repeating the previous index.
            var seed = EnvMan.instance != null ? (int)(EnvMan.instance.GetDay() * 7 + (int)_villager.Role) : 0;
            seed += _lastNews + 1;
            _lastNews = VillagerDialogueRules.NextNews(seed, _lastNews);
            _line = Tr.Get(VillagerDialogueRules.NewsKey(_lastNews));
        }
    }
}
