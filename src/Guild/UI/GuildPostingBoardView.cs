/*
 * Builds and draws the guild posting board: Prepare caches localized labels and turns
 * GuildPostingBoard's postings into preformatted rows, and Draw lays out those rows beside or
 * above an optional form for publishing a new posting. Prepare must run before Draw, because Draw
 * returns early until labels have been loaded once. Prepare rebuilds whenever the text revision,
 * world, player or snapshot identity changes, and otherwise at most once a second. The form
 * choices (kind, trade, price step, days) persist between frames and are passed to Publish, and
 * replies from Accept and Publish are kept in one feedback string shown under the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Guild.Postings;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    internal sealed class GuildPostingBoardView
    {
        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
        private readonly List<View> _views = new List<View>();
        /// <summary>
        /// Six trade names, loaded from the keys "post_trade_0" to "post_trade_5". Both the form's
        /// _trade and each posting's Trade index into this array.
        /// </summary>
        private readonly string[] _trades = new string[6];
        /// <summary>
        /// Starting at -1 makes the first Prepare load all labels, and makes Draw skip drawing
        /// until that has happened.
        /// </summary>
        private int _revision = -1;
        private int _trade;
        /// <summary>
        /// An index into Prices, not a coin amount: 2 selects 20 per day.
        /// </summary>
        private int _price = 2;
        /// <summary>
        /// Kept within 1 to 7 by Stepper.
        /// </summary>
        private int _days = 2;
        private Vector2 _listScroll;
        private Vector2 _formScroll;
        /// <summary>
        /// Content height measured during the previous DrawForm and used to size this frame's
        /// scroll view, so the height takes effect one frame late.
        /// </summary>
        private float _formHeight;
        private GuildPostingKind _kind = GuildPostingKind.Hiring;
        private string _priceText;
        private string _daysText;
        private string _totalText;
        /// <summary>
        /// Filled through the out parameters of Accept and Publish, and shown as a warning at the
        /// bottom of the form.
        /// </summary>
        private string _feedback = string.Empty;
        private string _rep;
        private long _player;
        private long _world;
        private float _nextRefresh;
        private bool _ready;
        private bool _formOpen;
        /// <summary>
        /// Compared by reference, so any new snapshot object triggers a rebuild even within the
        /// one-second window.
        /// </summary>
        private object _snapshotIdentity;
        /// <summary>
        /// The allowed per-day prices, stepped through one at a time by the price stepper.
        /// </summary>
        private static readonly int[] Prices =
        {
            5, 10, 20, 30, 50, 80, 120, 200, 300, 500, 1000
        };
        /// <summary>
        /// Label keys copied into _labels whenever the text revision changes, so L can read them
        /// without calling GuildUiText every frame.
        /// </summary>
        private static readonly string[] Labels =
        {
            "post_title", "post_intro", "post_none", "post_new", "post_kind_0", "post_kind_1", "post_trade",
            "post_price", "post_days", "post_total", "post_publish", "post_note_pay", "post_note_paid",
            "post_withdraw", "post_take", "post_finish", "post_complain", "post_kept", "post_broke", "post_loading",
            "post_your_rep", "post_open_form", "post_close_form"
        };

        /// <summary>
        /// Closes the form and rewinds both scroll views, but keeps the cached rows and the form's
        /// chosen values.
        /// </summary>
        internal void Reset()
        {
            _listScroll = Vector2.zero;
            _formScroll = Vector2.zero;
            _formOpen = false;
        }

        internal void Prepare(Player player)
        {
            if (player == null)
            {
                return;
            }
            bool changed = _revision != GuildUiText.Revision;
            long id = player.GetPlayerID();
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            object snapshot = GuildPostingBoard.SnapshotIdentity;
            // Skips the rebuild only when nothing it depends on has changed and the one-second
            // refresh time has not yet passed.
            if (!changed && world == _world && id == _player && snapshot == _snapshotIdentity && Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            _snapshotIdentity = snapshot;
            _player = id;
            _world = world;
            _nextRefresh = Time.unscaledTime + 1f;
            if (changed)
            {
                _revision = GuildUiText.Revision;
                for (int i = 0; i < Labels.Length; i++)
                {
                    _labels[Labels[i]] = GuildUiText.Get(Labels[i]);
                }
                for (int i = 0; i < _trades.Length; i++)
                {
                    _trades[i] = GuildUiText.Get("post_trade_" + i);
                }
                // On the first Prepare this also fills the stepper strings, which are null until
                // Values runs.
                Values();
            }
            _ready = GuildPostingBoard.Ready;
            // While the board is not ready, the rows and reputation line are cleared so DrawList
            // shows the loading text instead of stale postings.
            if (!_ready)
            {
                _views.Clear();
                _rep = string.Empty;
                return;
            }
            long me = player.GetPlayerID();
            int local = GuildPostingBoard.Reputation(me);
            var list = GuildPostingBoard.List();
            // The local reputation line falls back to "post_no_rep" when the player has no
            // recorded jobs; otherwise it shows jobs and kept counts.
            _rep = GuildPostingRules.Jobs(local) == 0 ? GuildUiText.Get("post_no_rep") : string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_rep"), GuildPostingRules.Jobs(local), GuildPostingRules.Kept(local));
            _views.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                GuildPosting posting = list[i];
                int author = GuildPostingBoard.Reputation(posting.Author);
                string name = posting.AuthorName;
                // An author's reputation is appended to their name only when they have at least
                // one recorded job.
                if (GuildPostingRules.Jobs(author) > 0)
                {
                    name += " · " + string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_rep"), GuildPostingRules.Jobs(author), GuildPostingRules.Kept(author));
                }
                // Each row's strings are formatted here once per rebuild, so drawing does no
                // formatting. An in-progress posting names the other party from the viewer's side:
                // the author sees OtherName and everyone else sees AuthorName. Days left is shown
                // with one decimal, for example "2.5".
                _views.Add(new View
                {
                    Posting = posting,
                    Title = GuildUiText.Get("post_kind_" + (int)posting.Kind) + " · " + _trades[posting.Trade],
                    Author = name,
                    Terms = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_price_days"), posting.PricePerDay, posting.Days, posting.Total),
                    Accept = posting.Kind == GuildPostingKind.Hiring ? string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_hire"), posting.Total) : L("post_take"),
                    State = posting.State == GuildPostingState.Open
                        ? GuildUiText.Get(posting.Kind == GuildPostingKind.Hiring ? "post_open_paid" : "post_open")
                        : posting.State == GuildPostingState.InProgress
                            ? string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_running"), posting.Author == me ? posting.OtherName : posting.AuthorName, GuildPostingBoard.DaysLeft(posting).ToString("0.0", CultureInfo.InvariantCulture))
                            : GuildUiText.Get("post_closed")
                });
            }
        }

        /// <summary>
        /// Returns an empty string for a key that is not in Labels or before the first load.
        /// </summary>
        private string L(string key)
        {
            string text;
            return _labels.TryGetValue(key, out text) ? text : string.Empty;
        }

        /// <summary>
        /// Refreshes the price, days and total strings from the current steps; with _price 2 and
        /// _days 2 this gives "20", "2" and "40".
        /// </summary>
        private void Values()
        {
            _priceText = Prices[_price].ToString(CultureInfo.InvariantCulture);
            _daysText = _days.ToString(CultureInfo.InvariantCulture);
            _totalText = (Prices[_price] * _days).ToString(CultureInfo.InvariantCulture);
        }

        internal void Draw(Rect panel, float s, long playerId, GuildMissionPresentation presentation)
        {
            if (_revision < 0)
            {
                return;
            }
            Rect sheet = ParchmentUi.Sheet(panel, s);
            float y = sheet.y;
            ParchmentUi.SheetTitle(ref y, sheet, L("post_title"), null, s);
            ParchmentUi.Paragraph(ref y, sheet, L("post_intro"), ParchmentText.Soft, s);
            string formLabel = L(_formOpen ? "post_close_form" : "post_open_form");
            float formButtonWidth = ParchmentUi.ButtonWidth(formLabel, s, CommonUiIcon.Mail);
            ParchmentUi.Write(new Rect(sheet.x, y, sheet.width - formButtonWidth - ParchmentUi.Px(8f, s), ParchmentUi.Px(26f, s)), _rep, ParchmentText.Soft, s, TextAnchor.MiddleLeft, false);
            if (ParchmentUi.Button(new Rect(sheet.xMax - formButtonWidth, y, formButtonWidth, ParchmentUi.Px(26f, s)), formLabel, s, CommonUiIcon.Mail))
            {
                _formOpen = !_formOpen;
            }
            // Moves below the reputation line and form toggle, which are 26 high, leaving a 6 gap.
            y += ParchmentUi.Px(32f, s);
            // The content area is never shorter than Px(40), even when the header fills the sheet.
            Rect area = new Rect(sheet.x, y, sheet.width, Mathf.Max(ParchmentUi.Px(40f, s), sheet.yMax - y));
            bool wide = area.width >= ParchmentUi.Px(650f, s);
            float gap = ParchmentUi.Px(14f, s);
            // With the form open on a wide sheet, the form takes 42% of the width and the list the
            // rest minus the gap. For example, with an area 1000 wide and a gap of 14, the form is
            // 420 and the list 566. On a narrow sheet the list takes 42% of the height and the
            // form sits below it.
            float formWidth = !_formOpen ? 0f : wide ? area.width * 0.42f : area.width;
            Rect list = !_formOpen ? area : wide
                ? new Rect(area.x, area.y, area.width - formWidth - gap, area.height)
                : new Rect(area.x, area.y, area.width, area.height * 0.42f);
            // Computed even when the form is closed, but used only when _formOpen is set.
            Rect form = wide
                ? new Rect(list.xMax + gap, area.y, formWidth, area.height)
                : new Rect(area.x, list.yMax + gap, area.width, area.height - list.height - gap);
            // Posting actions and publishing are enabled only while the presentation reports the
            // player at the issuing board.
            bool atBoard = presentation.BoardAtIssuing;
            Player player = presentation.BoardPlayer;
            DrawList(list, s, playerId, player, atBoard);
            if (_formOpen)
            {
                DrawForm(form, s, player, atBoard);
            }
        }

        /// <summary>
        /// Cards have a fixed height, so the scroll content is the number of rows times the card
        /// height, and at least the visible area.
        /// </summary>
        private void DrawList(Rect area, float s, long me, Player player, bool atBoard)
        {
            float cardHeight = ParchmentUi.Px(180f, s);
            float width = area.width - ParchmentUi.Px(14f, s);
            _listScroll = GuildBoardScroll.Begin(area, _listScroll, new Rect(0f, 0f, width, Mathf.Max(area.height, _views.Count * cardHeight)), s);
            if (!_ready)
            {
                ParchmentUi.Write(new Rect(0f, 0f, width, ParchmentUi.Px(60f, s)), L("post_loading"), ParchmentText.Soft, s);
            }
            else if (_views.Count == 0)
            {
                ParchmentUi.Write(new Rect(0f, 0f, width, ParchmentUi.Px(80f, s)), L("post_none"), ParchmentText.Soft, s);
            }
            for (int i = 0; i < _views.Count; i++)
            {
                View view = _views[i];
                GuildPosting posting = view.Posting;
                Rect card = ParchmentUi.Paper(new Rect(0f, i * cardHeight, width, cardHeight - ParchmentUi.Px(8f, s)), s, false);
                float y = card.y;
                GuildServiceArt.Draw(new Rect(card.x, y, ParchmentUi.Px(26f, s), ParchmentUi.Px(26f, s)), (GuildServiceIcon)(posting.Trade == 0 ? 6 : 5));
                ParchmentUi.Write(new Rect(card.x + ParchmentUi.Px(32f, s), y, card.width - ParchmentUi.Px(32f, s), ParchmentUi.Px(34f, s)), view.Title, ParchmentText.Sheet, s);
                y += ParchmentUi.Px(38f, s);
                ParchmentUi.Write(new Rect(card.x, y, card.width, ParchmentUi.Px(22f, s)), view.Author, ParchmentText.Soft, s, TextAnchor.MiddleLeft, false);
                y += ParchmentUi.Px(24f, s);
                CommonUiIcons.Draw(new Rect(card.x, y, ParchmentUi.Px(18f, s), ParchmentUi.Px(18f, s)), CommonUiIcon.Coins);
                ParchmentUi.Write(new Rect(card.x + ParchmentUi.Px(24f, s), y, card.width - ParchmentUi.Px(24f, s), ParchmentUi.Px(22f, s)), view.Terms, ParchmentText.SheetSmall, s, TextAnchor.MiddleLeft, false);
                y += ParchmentUi.Px(25f, s);
                ParchmentUi.Write(new Rect(card.x, y, card.width, ParchmentUi.Px(34f, s)), view.State, ParchmentText.Soft, s);
                y += ParchmentUi.Px(36f, s);
                float x = card.x;
                // Which buttons appear depends on state. For an open posting, its author can
                // withdraw it and anyone else can accept it. For one in progress, only the payer
                // can finish it or complain, and the complain button disappears once a complaint
                // exists. For a closed posting, each side can rate it once.
                if (posting.State == GuildPostingState.Open)
                {
                    if (posting.Author == me)
                    {
                        if (Action(ref x, y, card, L("post_withdraw"), s, atBoard))
                        {
                            GuildPostingBoard.Action(player, "withdraw", posting);
                        }
                    }
                    else if (Action(ref x, y, card, view.Accept, s, atBoard))
                    {
                        GuildPostingBoard.Accept(player, posting, out _feedback);
                    }
                }
                else if (posting.State == GuildPostingState.InProgress && posting.Payer == me)
                {
                    if (Action(ref x, y, card, L("post_finish"), s, atBoard))
                    {
                        GuildPostingBoard.Action(player, "finish", posting);
                    }
                    if (!posting.Complaint && Action(ref x, y, card, L("post_complain"), s, atBoard))
                    {
                        GuildPostingBoard.Action(player, "complain", posting);
                    }
                }
                else if (posting.State == GuildPostingState.Closed)
                {
                    // && binds tighter than ||, so this reads as (author who has not rated) or
                    // (other party who has not rated).
                    if (posting.Author == me && !posting.AuthorRated || posting.Other == me && !posting.OtherRated)
                    {
                        if (Action(ref x, y, card, L("post_kept"), s, atBoard))
                        {
                            GuildPostingBoard.Action(player, "rate", posting, "1");
                        }
                        if (Action(ref x, y, card, L("post_broke"), s, atBoard))
                        {
                            GuildPostingBoard.Action(player, "rate", posting, "0");
                        }
                    }
                }
            }
            GuildBoardScroll.End();
        }

        /// <summary>
        /// Draws one button at x and moves x right for the next one. The width is the label's
        /// width, capped at just under half the card. GUI.enabled is restored afterwards, so a
        /// disabled button does not disable the rest of the card.
        /// </summary>
        private static bool Action(ref float x, float y, Rect bounds, string label, float s, bool enabled)
        {
            float width = Mathf.Min(bounds.width / 2f - ParchmentUi.Px(4f, s), ParchmentUi.ButtonWidth(label, s));
            bool old = GUI.enabled;
            GUI.enabled = old && enabled;
            bool changed = ParchmentUi.Button(new Rect(x, y, width, ParchmentUi.Px(28f, s)), label, s);
            GUI.enabled = old;
            x += width + ParchmentUi.Px(6f, s);
            return changed;
        }

        /// <summary>
        /// Drawn inside its own scroll view, whose height comes from _formHeight measured on the
        /// previous frame.
        /// </summary>
        private void DrawForm(Rect area, float s, Player player, bool atBoard)
        {
            float width = area.width - ParchmentUi.Px(14f, s);
            _formScroll = GuildBoardScroll.Begin(area, _formScroll, new Rect(0f, 0f, width, Mathf.Max(area.height, _formHeight)), s);
            // Has zero height and is used only to give the title and paragraphs their x position
            // and width.
            Rect all = new Rect(0f, 0f, width, 0f);
            float y = 0f;
            ParchmentUi.SheetTitle(ref y, all, L("post_new"), null, s);
            float half = (width - ParchmentUi.Px(6f, s)) / 2f;
            // Two buttons pick the posting kind by casting the loop index to GuildPostingKind; the
            // selected one gets a highlight line along its bottom edge.
            for (int i = 0; i < 2; i++)
            {
                Rect kind = new Rect(i * (half + ParchmentUi.Px(6f, s)), y, half, ParchmentUi.Px(38f, s));
                if (GuildServiceArt.Button(kind, L("post_kind_" + i), s, (GuildServiceIcon)(i == 0 ? 5 : 6)))
                {
                    _kind = (GuildPostingKind)i;
                }
                if ((int)_kind == i)
                {
                    ParchmentUi.Fill(new Rect(kind.x, kind.yMax - ParchmentUi.Px(2f, s), kind.width, ParchmentUi.Px(2f, s)), ParchmentPalette.Highlight);
                }
            }
            y += ParchmentUi.Px(46f, s);
            ParchmentUi.Write(new Rect(0f, y, width, ParchmentUi.Px(20f, s)), L("post_trade"), ParchmentText.Soft, s, TextAnchor.MiddleLeft, false);
            y += ParchmentUi.Px(23f, s);
            for (int i = 0; i < _trades.Length; i++)
            {
                // Lays the trades out in two columns: index 3 goes to column 1, row 1.
                Rect option = new Rect((i % 2) * (half + ParchmentUi.Px(6f, s)), y + (i / 2) * ParchmentUi.Px(34f, s), half, ParchmentUi.Px(30f, s));
                ParchmentUi.Box(option, _trade == i ? ParchmentPalette.Highlight : ParchmentPalette.BarBack, ParchmentPalette.SheetBorder, s, ParchmentUi.Px(2f, s));
                ParchmentUi.Write(option, _trades[i], ParchmentText.SheetSmall, s, TextAnchor.MiddleCenter, false);
                // An invisible button covering the drawn box, so clicking anywhere on the option
                // selects that trade.
                if (GUI.Button(option, GUIContent.none, GUIStyle.none))
                {
                    _trade = i;
                }
            }
            // Advances past the grid's rows, which is 3 for six trades, since (6 + 1) / 2 rounds
            // down to 3.
            y += ((_trades.Length + 1) / 2) * ParchmentUi.Px(34f, s) + ParchmentUi.Px(8f, s);
            Stepper(ref y, width, L("post_price"), _priceText, s, true);
            Stepper(ref y, width, L("post_days"), _daysText, s, false);
            CommonUiIcons.Draw(new Rect(0f, y, ParchmentUi.Px(22f, s), ParchmentUi.Px(22f, s)), CommonUiIcon.Coins);
            ParchmentUi.Write(new Rect(ParchmentUi.Px(28f, s), y, width - ParchmentUi.Px(28f, s), ParchmentUi.Px(24f, s)), L("post_total"), ParchmentText.SheetSmall, s, TextAnchor.MiddleLeft, false);
            ParchmentUi.Write(new Rect(ParchmentUi.Px(28f, s), y, width - ParchmentUi.Px(28f, s), ParchmentUi.Px(24f, s)), _totalText, ParchmentText.Sheet, s, TextAnchor.MiddleRight, false);
            y += ParchmentUi.Px(30f, s);
            ParchmentUi.Paragraph(ref y, all, L(_kind == GuildPostingKind.Hiring ? "post_note_pay" : "post_note_paid"), ParchmentText.Soft, s);
            bool old = GUI.enabled;
            // Publishing also requires the board to be ready, on top of being at the board.
            GUI.enabled = old && atBoard && _ready;
            if (GuildServiceArt.Button(new Rect(0f, y, Mathf.Min(width, ParchmentUi.Px(160f, s)), ParchmentUi.Px(30f, s)), L("post_publish"), s, GuildServiceIcon.Postings))
            {
                // Passes the actual per-day price from Prices, not the step index.
                GuildPostingBoard.Publish(player, _kind, _trade, Prices[_price], _days, out _feedback);
            }
            GUI.enabled = old;
            y += ParchmentUi.Px(36f, s);
            if (!string.IsNullOrEmpty(_feedback))
            {
                ParchmentUi.Paragraph(ref y, all, _feedback, ParchmentText.Warning, s);
            }
            // Stores the measured content height plus padding for the next frame's scroll view.
            _formHeight = y + ParchmentUi.Px(8f, s);
            GuildBoardScroll.End();
        }

        /// <summary>
        /// Draws a label with minus and plus buttons around the value. A click moves the price one
        /// step through Prices (clamped to its ends, so plus at the last step stays there) or moves
        /// days within 1 to 7, then refreshes the display strings.
        /// </summary>
        private void Stepper(ref float y, float width, string label, string value, float s, bool price)
        {
            ParchmentUi.Write(new Rect(0f, y, width, ParchmentUi.Px(20f, s)), label, ParchmentText.Soft, s, TextAnchor.MiddleLeft, false);
            y += ParchmentUi.Px(22f, s);
            bool minus = ParchmentUi.Button(new Rect(0f, y, ParchmentUi.Px(30f, s), ParchmentUi.Px(28f, s)), "−", s);
            bool plus = ParchmentUi.Button(new Rect(width - ParchmentUi.Px(30f, s), y, ParchmentUi.Px(30f, s), ParchmentUi.Px(28f, s)), "+", s);
            ParchmentUi.Write(new Rect(ParchmentUi.Px(34f, s), y, width - ParchmentUi.Px(68f, s), ParchmentUi.Px(28f, s)), value, ParchmentText.Sheet, s, TextAnchor.MiddleCenter, false);
            if (minus || plus)
            {
                if (price)
                {
                    _price = Mathf.Clamp(_price + (plus ? 1 : -1), 0, Prices.Length - 1);
                }
                else
                {
                    _days = Mathf.Clamp(_days + (plus ? 1 : -1), 1, 7);
                }
                Values();
            }
            y += ParchmentUi.Px(36f, s);
        }

        /// <summary>
        /// One precomputed row per posting, rebuilt by Prepare and only read by DrawList.
        /// </summary>
        private sealed class View
        {
            internal GuildPosting Posting;
            internal string Title;
            internal string Author;
            internal string Terms;
            internal string State;
            internal string Accept;
        }
    }
}
