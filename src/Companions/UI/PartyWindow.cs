/*
 * Shows the local player's companions as a grid of sheets and sends them orders, in a Unity window
 * that a configurable shortcut opens and closes. Update handles the shortcut and takes a focus
 * token from the foundation plugin on opening. While the window is open, Update calls Refresh
 * every half second, which rebuilds the member list and one precomputed Card per member. OnGUI
 * then draws the header, the name row, a two-column scroll view of sheets and the footer. Order
 * buttons and footer actions set _refreshAt to zero so the next Update refreshes at once, and
 * _confirm carries the two-click dismiss between frames.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Companions.UI
{
    /// <summary>
    /// Orders to every member of the party at once (B010) — one sheet per
    /// companion, read the way the companion window reads: a crest chip, a
    /// title, the state it is in, a bar, the pouch, a footer of common icons.
    /// </summary>
    internal sealed class PartyWindow : MonoBehaviour, IModWindow
    {
        // Taller for the name row above the cards.
        private const float MockWidth = 720f;
        private const float MockHeight = 516f;
        // Tall enough for a crest badge beside the title, a health bar, and four
        // — to seven — lines of status.
        private const float SheetHeight = 212f;
        private const float Gap = 10f;

        /// <summary>
        /// Set once in Awake, and null when the resource is missing or cannot be decoded.
        /// </summary>
        internal static Texture2D Icon { get; private set; }
        /// <summary>
        /// Static and assigned from outside this class; Update returns early while it is null, so
        /// the window cannot open until it is set.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// Parallel to _cards: Refresh clears both and appends to them together, so index i in each
        /// describes the same companion, and Sheet reads both with one index.
        /// </summary>
        private readonly List<CompanionNpc> _members = new List<CompanionNpc>(8);
        /// <summary>
        /// Ids of the absent members that PartyRoster.Absent fills; _farNames holds their display
        /// names in the same order.
        /// </summary>
        private readonly List<long> _far = new List<long>(8);
        private readonly List<string> _farNames = new List<string>(8);
        private readonly List<Card> _cards = new List<Card>(8);
        private IFocusToken _focus;
        private bool _open;
        private float _refreshAt;
        /// <summary>
        /// The member whose dismiss button has been pressed once, so the next press on it really
        /// dismisses. It is cleared on close, on any order, on regroup, and when that member drops
        /// out of the list.
        /// </summary>
        private CompanionNpc _confirm;
        private string _message;
        private string _header;
        /// <summary>
        /// The roster count minus the members that are following, which is at least zero; it gates
        /// the free-away button and the footer's away text.
        /// </summary>
        private int _away;
        private Vector2 _scroll;
        /// <summary>
        /// Edit buffer for the name field, loaded when the window opens and reloaded after each
        /// save.
        /// </summary>
        private string _partyName;

        private void Awake()
        {
            Icon = LoadIcon("UI/party_window.png");
        }

        private void OnDisable()
        {
            // Releases the focus token, so a disabled component never keeps input focus.
            Close(FocusCloseReason.PluginDisabled);
        }

        private static Texture2D LoadIcon(string resource)
        {
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // decoded image; a failed decode returns null instead of that blank texture.
            using (var stream = ModuleResources.Open(typeof(PartyWindow).Assembly, resource))
            {
                if (stream == null)
                {
                    return null;
                }
                var buffer = new System.IO.MemoryStream();
                stream.CopyTo(buffer);
                var texture = new Texture2D(2, 2);
                return ImageConversion.LoadImage(texture, buffer.ToArray()) ? texture : null;
            }
        }

        /// <summary>
        /// Can be called repeatedly: the token is disposed once and then nulled, so later calls
        /// only clear the flags again.
        /// </summary>
        public void Close(FocusCloseReason reason)
        {
            _open = false;
            _confirm = null;
            if (_focus != null)
            {
                _focus.Dispose();
                _focus = null;
            }
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            // Death or a lost player closes the window before the shortcut is even checked.
            if (_open && (player == null || player.IsDead()))
            {
                Close(FocusCloseReason.PlayerDeath);
                return;
            }
            if (player == null || Key == null) return;

            // The shortcut is ignored while the inventory, menu, map or console is open or chat
            // has focus, so typing the key into chat does not toggle the window.
            if (!(InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible() ||
                  (Chat.instance != null && Chat.instance.HasFocus())))
            {
                if (Key.Value.IsDown())
                {
                    if (_open)
                    {
                        Close(FocusCloseReason.UserDismissed);
                        return;
                    }
                    // Opening needs the focus service to be present and free; while another window
                    // holds focus, the press does nothing.
                    if (!MTFoundationPlugin.TryGetFocus(out var focus) || focus.HasFocus)
                    {
                        return;
                    }
                    _focus = focus.Acquire(this);
                    // A token that is missing or inactive leaves nothing open; Close clears
                    // whatever was half set.
                    if (_focus == null || !_focus.IsActive)
                    {
                        Close(FocusCloseReason.PluginDisabled);
                        return;
                    }
                    _open = true;
                    // Setting _refreshAt to zero makes the check below refresh in this same frame,
                    // so the first drawn frame already has members.
                    CommonUiIcons.Preload();
                    _message = null;
                    _partyName = PartyName.Get(player);
                    _refreshAt = 0f;
                }
            }

            // Throttled on unscaled time, so refreshes keep their half-second rhythm while game
            // time is paused or slowed.
            if (!_open || Time.unscaledTime < _refreshAt) return;
            _refreshAt = Time.unscaledTime + 0.5f;
            Refresh(player);
        }

        private void Refresh(Player p)
        {
            _members.Clear();
            _cards.Clear();
            var leader = p.GetPlayerID();
            PartyRoster.Instance.ReattachExternal(p);
            var all = PartyRoster.Instance.Loaded;
            var following = 0;
            for (var i = 0; i < all.Count; i++)
            {
                var m = all[i];
                // Only living bodies whose leader is this player become sheets; every other entry
                // in the loaded list is skipped.
                if (m == null || m.Body == null || m.Body.IsDead() || m.LeaderId != leader) continue;
                _members.Add(m);
                _cards.Add(CardOf(m));
                if (m.Following) following++;
                PartyRoster.Instance.RememberName(p, m.Id, m.Body.GetHoverName());
            }
            PartyRoster.Instance.Absent(p, _far);
            _farNames.Clear();
            for (var i = 0; i < _far.Count; i++)
            {
                // Absent ids whose name lookup returns null are shown with a translated
                // placeholder name.
                _farNames.Add(PartyRoster.Instance.NameOf(p, _far[i]) ?? Tr.Get("party_far_unknown"));
            }
            // A member that is no longer listed loses its pending confirmation, so an old first
            // click cannot dismiss later.
            if (!_members.Contains(_confirm)) _confirm = null;
            var total = PartyRoster.Instance.Count(p);
            // Waiting and absent members all count as away. For example, a roster count of 4 with
            // 1 following gives 3; the clamp keeps the count from going negative.
            _away = Mathf.Max(0, total - following);
            _header = Tr.Get("party_title", total, 4);
        }

        private void OnGUI()
        {
            if (!_open) return;
            var player = Player.m_localPlayer;
            if (player == null) return;

            var e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Close(FocusCloseReason.Escape);
                e.Use();
                return;
            }

            // The depth is restored in finally so later OnGUI code keeps its own layering even if
            // drawing throws.
            var previousDepth = GUI.depth;
            try
            {
                GUI.depth = -60;
                var width = ParchmentUi.Px(MockWidth, 1f);
                var height = ParchmentUi.Px(MockHeight, 1f);
                var s = ParchmentUi.Scale(width, height);
                var window = ParchmentUi.Window(ParchmentUi.Centered(width, height, s), s);
                // Header returns the height it used, so y now sits just below the title band.
                var y = window.y + ParchmentUi.Header(window, s, Icon, _header, Tr.Get("party_hint"));

                // The party's name comes first (B039).
                y = NameRow(player, new Rect(window.x, y, window.width, ParchmentUi.Px(26f, s)), s);

                var rowTop = y;
                var footerHeight = ParchmentUi.Px(52f, s);
                // The sheet zone runs from below the name row down to the top of the footer.
                var rows = new Rect(window.x, rowTop, window.width, window.yMax - footerHeight - rowTop);
                // With neither present nor absent members, a single placeholder sheet is drawn
                // instead of the grid.
                if (_members.Count + _far.Count == 0)
                {
                    var sheet = ParchmentUi.Sheet(rows, s);
                    var py = sheet.y;
                    ParchmentUi.Paragraph(ref py, sheet, Tr.Get("party_empty"), ParchmentText.Soft, s, 8f);
                }
                else
                {
                    Sheets(player, rows, s);
                }

                Footer(player, new Rect(window.x, window.yMax - footerHeight + ParchmentUi.Px(8f, s), window.width,
                    footerHeight), s);
            }
            finally
            {
                GUI.depth = previousDepth;
            }
        }

        // The party's name field (B039), a save button on the right.
        private float NameRow(Player p, Rect row, float s)
        {
            var right = row.xMax;
            // ButtonRight moves right leftward past the button it draws, and the text field below
            // uses what is left. Saving writes the buffer and then reads it back, so the field and
            // the message show the stored value rather than the typed one.
            if (ParchmentUi.ButtonRight(ref right, row.y, Tr.Get("party_name_save"), s))
            {
                PartyName.Set(p, _partyName);
                _partyName = PartyName.Get(p);
                _message = _partyName.Length > 0
                    ? Tr.Get("party_name_saved", _partyName)
                    : Tr.Get("party_name_cleared");
            }
            var labelWidth = ParchmentUi.Px(150f, s);
            var gap = ParchmentUi.Px(8f, s);
            ParchmentUi.Write(new Rect(row.x, row.y, labelWidth, row.height), Tr.Get("party_name"), ParchmentText.Footer, s,
                TextAnchor.MiddleLeft);
            // The field takes input up to 32 characters and stretches from the label to the save
            // button, less one gap.
            _partyName = ParchmentUi.WoodTextField(new Rect(row.x + labelWidth, row.y, right - row.x - labelWidth - gap,
                row.height), "mt_party_name", _partyName ?? string.Empty, 32, s);
            return row.yMax + ParchmentUi.Px(Gap, s);
        }

        private void Sheets(Player p, Rect zone, float s)
        {
            var gap = ParchmentUi.Px(Gap, s);
            var sheetHeight = ParchmentUi.Px(SheetHeight, s);

            // Two sheets per row.
            const int perRow = 2;
            var count = _members.Count + _far.Count;
            // Ceiling division: 5 sheets give (5 + 1) / 2 = 3 rows, so the content is three sheet
            // heights plus two gaps.
            var rows = (count + perRow - 1) / perRow;
            var contentHeight = rows * sheetHeight + (rows - 1) * gap;
            // Scrollbar width is reserved only when the content is taller than the zone, and each
            // sheet then gets half of what remains after one gap.
            var scrolls = contentHeight > zone.height;
            var scrollWidth = scrolls ? ParchmentUi.Px(14f, s) : 0f;
            var sheetWidth = (zone.width - scrollWidth - gap) / perRow;
            var content = new Rect(0f, 0f, zone.width - scrollWidth, Mathf.Max(zone.height, contentHeight));
            _scroll = GUI.BeginScrollView(zone, _scroll, content);
            // Member sheets come first and absent sheets after them, which is why FarSheet gets
            // its index minus the member count. The loop stops drawing once the window is closed.
            for (var i = 0; i < count && _open; i++)
            {
                // i % 2 picks the column and i / 2 picks the row; sheet 3, for example, lands in
                // row 1, column 1.
                var r = new Rect((i % perRow) * (sheetWidth + gap), (i / perRow) * (sheetHeight + gap),
                    sheetWidth, sheetHeight);
                if (i < _members.Count) Sheet(p, i, r, s);
                else FarSheet(i - _members.Count, r, s);
            }
            GUI.EndScrollView();
        }

        // What a sheet shows (B039 B040 B045) — made once per refresh, not per
        // frame: rank, body, quality, the kit that fits, contract, bench, gold,
        // health, potions, XP, days.
        private static Card CardOf(CompanionNpc c)
        {
            // Built once per refresh, so string formatting and translation lookups do not run
            // every frame.
            var card = new Card
            {
                Title = CompanionText.Title(c),
                Contract = CompanionText.Contract(c),
                Badge = CompanionBadges.Of(c.Body),
                Following = c.Following,
                State = Tr.Get(c.Following ? "party_state_following" : "party_state_waiting"),
            };
            var d = c.DaysTogether();
            // A negative day count means no days line, and Sheet then skips the calendar line.
            card.Days = d >= 0 ? Tr.Get("party_card_days", d) : null;
            if (c.Backpack != null)
            {
                card.Gold = c.Backpack.Gold;
                card.Potions = c.Backpack.Potions;
            }
            // Only adventurers get an XP line; for others Xp stays null and no XP bar is drawn.
            if (c.IsAdventurer)
            {
                var rank = StrengthRules.ClampRank(c.Rank);
                var need = EvolutionRules.Needs(rank);
                // Top when there is no threshold or no higher rank: the bar is full and the
                // max-rank text is shown. Otherwise, rank 2 with need 100 and 40 experience gives
                // a fill of 0.4, and the text names Ranks[3].
                var top = need <= 0 || rank + 1 >= StrengthRules.Ranks.Length;
                card.XpFill = top ? 1f : Mathf.Clamp01((float)c.Experience / need);
                card.Xp = top
                    ? Tr.Get("npc_rank_max", StrengthRules.Ranks[rank])
                    : Tr.Get("party_card_xp", c.Experience, need, StrengthRules.Ranks[rank + 1]);
            }
            return card;
        }

        // A line with a small common icon before it.
        private static void IconLine(ref float y, Rect sheet, CommonUiIcon icon, string text, float s)
        {
            var icons = ParchmentUi.Px(18f, s);
            var h = ParchmentUi.Px(20f, s);
            var gap = ParchmentUi.Px(6f, s);
            // The icon is centred in the line height: a 20-unit line and an 18-unit icon give an
            // offset of 1 unit.
            CommonUiIcons.Draw(new Rect(sheet.x, y + (h - icons) / 2f, icons, icons), icon);
            ParchmentUi.Write(new Rect(sheet.x + icons + gap, y, sheet.width - icons - gap, h), text, ParchmentText.Sheet, s,
                TextAnchor.MiddleLeft);
            y += h + ParchmentUi.Px(2f, s);
        }

        // One framed bar with its label — health, XP.
        private static void LabeledBar(ref float y, Rect sheet, string label, float fill, Color color, float s)
        {
            var barHeight = ParchmentUi.Px(14f, s);
            var bar = new Rect(sheet.x, y, sheet.width, barHeight);
            ParchmentUi.Box(bar, ParchmentPalette.BarBack, ParchmentPalette.SheetBorder, ParchmentUi.Line(s));
            // The fill is inset one pixel inside the border, and its width follows the fill
            // clamped to 0..1.
            ParchmentUi.Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * Mathf.Clamp01(fill), barHeight - 2f), color);
            ParchmentUi.Write(bar, label, ParchmentText.Soft, s, TextAnchor.MiddleCenter);
            y += barHeight + ParchmentUi.Px(4f, s);
        }

        private void Sheet(Player p, int i, Rect r, float s)
        {
            var m = _members[i];
            // The body can vanish between a refresh and a draw; such a sheet is skipped for this
            // frame.
            if (m == null || m.Body == null) return;
            var card = _cards[i];
            var sheet = ParchmentUi.Sheet(r, s);
            var y = sheet.y;

            // Two columns under the status — the body and the pouch (B040).
            const float columns = 2;

            // The body's own crest, on the right (B040).
            var badge = card.Badge != null ? ParchmentUi.Px(34f, s) : 0f;
            // Drawn only on Repaint. The sprite's textureRect is turned into normalized
            // coordinates because it may sit inside a larger texture: x 64 on a 256-wide texture
            // becomes 0.25.
            if (card.Badge != null && Event.current.type == EventType.Repaint)
            {
                var cr = card.Badge.textureRect;
                var tex = card.Badge.texture;
                GUI.DrawTextureWithTexCoords(new Rect(sheet.xMax - badge, sheet.y, badge, badge), tex,
                    new Rect(cr.x / tex.width, cr.y / tex.height, cr.width / tex.width, cr.height / tex.height), true);
            }
            ParchmentUi.SheetTitle(ref y, new Rect(sheet.x, sheet.y, sheet.width - badge, sheet.height),
                m.Body.GetHoverName(), card.Title, s);

            // Following / Waiting (B040), in a chip beside the badge.
            var chip = card.State;
            var chipWidth = ParchmentUi.Width(chip, ParchmentText.SheetSmall, s) + ParchmentUi.Px(16f, s);
            // The chip is green while following and gold while waiting.
            ParchmentUi.Chip(sheet.xMax - badge - chipWidth / 2f - ParchmentUi.Px(4f, s), sheet.y + ParchmentUi.Px(2f, s), chip,
                card.Following ? ParchmentPalette.ChipGreen : ParchmentPalette.ChipGold, card.Following ? ParchmentPalette.ChipGreenRim : ParchmentPalette.ChipGoldRim, s);

            // Two columns: the pouch on the left, the days on the right.
            var half = sheet.width / columns;

            // The body (B040): how full, how strong.
            var health = m.Body.GetHealthPercentage();
            // Above half health the bar is green, above a quarter amber, and red below that; 0.3,
            // for example, draws amber with the label 30.
            LabeledBar(ref y, sheet, Tr.Get("party_card_health", Mathf.RoundToInt(health * 100f)), health,
                health > 0.5f ? new Color(0.36f, 0.55f, 0.25f) : health > 0.25f ? new Color(0.78f, 0.6f, 0.2f)
                    : new Color(0.7f, 0.22f, 0.16f), s);
            if (card.Xp != null)
            {
                LabeledBar(ref y, sheet, card.Xp, card.XpFill, ParchmentPalette.Highlight, s);
            }

            // The pouch (B040): gold on top, then what it holds.
            var secondTop = y;
            var coins = ParchmentUi.Px(20f, s);
            var column = new Rect(sheet.x, y, half, coins);
            ParchmentUi.Gold(column, card.Gold, ParchmentText.Sheet, s, TextAnchor.MiddleLeft);
            y += ParchmentUi.Px(22f, s);
            column.y = y;
            IconLine(ref y, column, CommonUiIcon.Backpack, Tr.Get("party_card_potions", card.Potions), s);

            // Time together.
            if (card.Days != null)
            {
                var right = new Rect(sheet.x + half, secondTop, half, sheet.height);
                IconLine(ref secondTop, right, CommonUiIcon.Calendar, card.Days, s);
            }
            y = Mathf.Max(y, secondTop);

            // The contract, on one line.
            if (card.Contract != null)
            {
                IconLine(ref y, sheet, CommonUiIcon.Contract, card.Contract, s);
            }

            // Orders, pinned to the sheet's bottom edge, flush right.
            y = Mathf.Max(y, sheet.yMax - ParchmentUi.Px(26f, s));
            var order = sheet.xMax;
            // The first press only marks the member and changes the label, and the second press
            // dismisses. Pressing another member's dismiss moves the mark to that member.
            var dismiss = _confirm == m ? Tr.Get("order_dismiss_confirm") : Tr.Get("order_dismiss");
            if (ParchmentUi.ButtonRight(ref order, y, dismiss, s, CommonUiIcon.Leave))
            {
                if (_confirm == m)
                {
                    Order(m, p, CompanionOrder.Dismiss);
                }
                else
                {
                    _confirm = m;
                }
            }
            // Guard is sent at once, without a confirmation step.
            if (ParchmentUi.ButtonRight(ref order, y, Tr.Get("order_guard"), s, CommonUiIcon.Guard))
            {
                Order(m, p, CompanionOrder.Guard);
            }
        }

        // One straying companion: still a member, but not travelling with the
        // party.
        private void FarSheet(int i, Rect r, float s)
        {
            var sheet = ParchmentUi.Sheet(r, s);
            var y = sheet.y;
            var away = Tr.Get("party_state_far");
            var chipWidth = ParchmentUi.Width(away, ParchmentText.SheetSmall, s) + ParchmentUi.Px(16f, s);
            // Absent members get a grey chip and a fixed hint, with no order buttons.
            ParchmentUi.Chip(sheet.xMax - chipWidth / 2f, sheet.y + ParchmentUi.Px(2f, s), away, ParchmentPalette.ChipGrey, ParchmentPalette.ChipGreyRim, s);
            ParchmentUi.SheetTitle(ref y, new Rect(sheet.x, sheet.y, sheet.width - chipWidth, sheet.height),
                _farNames[i], null, s);
            ParchmentUi.Paragraph(ref y, sheet, Tr.Get("party_far_hint"), ParchmentText.Soft, s, 8f);
        }

        private void Order(CompanionNpc m, Player p, CompanionOrder order)
        {
            _confirm = null;
            // Issue always writes _message for the footer, but the companion speaks it only when
            // the order succeeds.
            if (CompanionCommands.Issue(m, p, order, out _message))
            {
                CompanionText.Say(m, _message);
            }
            // Forces a refresh on the next Update so the sheets show the order's effect.
            _refreshAt = 0f;
        }

        private void Footer(Player p, Rect footer, float s)
        {
            var right = footer.xMax;
            if (ParchmentUi.ButtonRight(ref right, footer.y, Tr.Get("close"), s))
            {
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            if (ParchmentUi.ButtonRight(ref right, footer.y, Tr.Get("order_regroup_all"), s, CommonUiIcon.Follow))
            {
                _confirm = null;
                // RegroupAll returns a count, which the footer message reports.
                var sent = CompanionCommands.RegroupAll(p);
                _message = Tr.Get("party_regroup_all_sent", sent);
                _refreshAt = 0f;
            }
            // Shown only while someone is away; the refresh then drops the freed members from the
            // grid.
            if (_away > 0 && ParchmentUi.ButtonRight(ref right, footer.y, Tr.Get("party_free_away"), s))
            {
                // Frees the members that are not with the party (B040).
                PartyRoster.Instance.FreeAbsent(p);
                _refreshAt = 0f;
            }

            // A pending message wins over the away count. The text fits the width left of the
            // buttons, since right has been moved past each of them.
            var text = !string.IsNullOrEmpty(_message) ? _message
                : _away > 0 ? Tr.Get("party_away", _away) : null;
            if (text != null)
            {
                ParchmentUi.Write(new Rect(footer.x, footer.y, right - footer.x, ParchmentUi.Px(26f, s)), text, ParchmentText.Footer, s,
                    TextAnchor.MiddleLeft);
            }
        }

        private sealed class Card
        {
            internal string Title;
            internal string Days;
            internal string Contract;
            internal string Xp;
            /// <summary>
            /// Read only when Xp is set, and CardOf sets both together.
            /// </summary>
            internal float XpFill = -1f;
            internal string State;
            internal bool Following;
            internal int Gold;
            internal int Potions;
            internal Sprite Badge;
        }
    }
}
