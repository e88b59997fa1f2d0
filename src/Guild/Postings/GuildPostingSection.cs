/*
 * Draws the guild journal's posting board and its publishing form, turning button clicks into
 * calls on GuildPostingBoard. Render shows nothing past the intro until the board reports Ready,
 * then lists each posting through DrawPosting, which picks buttons by state and by whether the
 * viewer is author, payer or counterpart. The form's kind, trade, price step and day count live in
 * fields, so choices persist between calls, and the last message from the board stays in _feedback
 * until replaced. Buttons that change the board are enabled only when atBoard is true; form
 * adjustments work anywhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Guild.UI;
using PRIRONOR.Foundation.Public.Journal;
using UnityEngine;

namespace PRIRONOR.Guild.Postings
{
    /// <summary>The posting board drawn in the guild journal tab: lists postings and publishes new ones.</summary>
    internal sealed class GuildPostingSection
    {
        /// <summary>
        /// Form defaults: a hiring at step 2 of PriceSteps (20 a day) for 2 days, a total of 40.
        /// </summary>
        private GuildPostingKind _kind = GuildPostingKind.Hiring;
        private int _priceStep = 2;
        private int _days = 2;
        private string _feedback = string.Empty;

        internal void Render(IJournalContext context, Player player, bool atBoard)
        {
            // Nothing at all is drawn without both a context and a player.
            if (context == null || player == null)
            {
                return;
            }
            context.DrawSubtitle(GuildUiText.Get("post_title"));
            context.DrawParagraph(GuildUiText.Get("post_intro"));
            // Returns after the loading note, so neither the list nor the form appears before the
            // board is ready.
            if (!GuildPostingBoard.Ready) { context.DrawParagraph(GuildUiText.Get("post_loading")); return; }
            long me = player.GetPlayerID();
            int rep = GuildPostingBoard.Reputation(me);
            context.DrawStat(GuildUiText.Get("post_your_rep"), RepText(rep));
            if (!string.IsNullOrEmpty(_feedback)) { context.DrawParagraph(_feedback); }

            List<GuildPosting> list = GuildPostingBoard.List();
            if (list.Count == 0) { context.DrawParagraph(GuildUiText.Get("post_none")); }
            for (int i = 0; i < list.Count; i++) { DrawPosting(context, player, me, list[i], atBoard); }

            // Publish area
            context.DrawSpace(14.0f);
            context.DrawSubtitle(GuildUiText.Get("post_new"));
            if (context.DrawButton(GuildUiText.Get("post_kind_" + ((int)_kind).ToString()), true))
            {
                // Toggles between the two kinds, the only ones Valid accepts.
                _kind = _kind == GuildPostingKind.Hiring ? GuildPostingKind.SeekingWork : GuildPostingKind.Hiring;
            }
            // Cycles trade through 0..5 and wraps back to 0.
            if (context.DrawButton(GuildUiText.Get("post_trade") + ": " + GuildUiText.Get("post_trade_" + _trade.ToString(CultureInfo.InvariantCulture)), true)) { _trade = (_trade + 1) % GuildPostingRules.Trades; }
            int price = PriceSteps[_priceStep];
            context.DrawStat(GuildUiText.Get("post_price"), price.ToString(CultureInfo.InvariantCulture));
            // The minus and plus buttons are disabled at either end, which keeps _priceStep inside
            // PriceSteps.
            if (context.DrawButton("−", _priceStep > 0)) { _priceStep--; }
            if (context.DrawButton("+", _priceStep < PriceSteps.Length - 1)) { _priceStep++; }
            context.DrawStat(GuildUiText.Get("post_days"), _days.ToString(CultureInfo.InvariantCulture));
            // Days stay within 1..MaxDays the same way.
            if (context.DrawButton("− " + GuildUiText.Get("post_day"), _days > 1)) { _days--; }
            if (context.DrawButton("+ " + GuildUiText.Get("post_day"), _days < GuildPostingRules.MaxDays)) { _days++; }
            int total = price * _days;
            context.DrawStat(GuildUiText.Get("post_total"), total.ToString(CultureInfo.InvariantCulture));
            context.DrawParagraph(GuildUiText.Get(_kind == GuildPostingKind.Hiring ? "post_note_pay" : "post_note_paid"));
            if (context.DrawButton(GuildUiText.Get("post_publish"), atBoard))
            {
                // The board's result message lands in _feedback and shows above the list on the
                // next render.
                GuildPostingBoard.Publish(player, _kind, _trade, price, _days, out _feedback);
            }
        }

        /// <summary>
        /// Open postings offer withdraw to their author and hire or take to everyone else; running
        /// ones show the counterpart and days left, with finish and one complaint for the payer;
        /// any other state offers only a rating, and only to a party who has not rated yet.
        /// </summary>
        private void DrawPosting(IJournalContext context, Player player, long me, GuildPosting p, bool atBoard)
        {
            context.DrawSpace(10.0f);
            context.DrawSubtitle(GuildUiText.Get("post_kind_" + ((int)p.Kind).ToString())
                + ": " + GuildUiText.Get("post_trade_" + p.Trade.ToString(CultureInfo.InvariantCulture)));
            context.DrawStat(GuildUiText.Get("post_by"), p.AuthorName + " · " + RepText(GuildPostingBoard.Reputation(p.Author)));
            context.DrawStat(GuildUiText.Get("post_price"), string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_price_days"), p.PricePerDay, p.Days, p.Total));
            if (p.State == GuildPostingState.Open)
            {
                context.DrawParagraph(GuildUiText.Get(p.Kind == GuildPostingKind.Hiring ? "post_open_paid" : "post_open"));
                if (p.Author == me)
                {
                    if (context.DrawButton(GuildUiText.Get("post_withdraw"), atBoard)) { GuildPostingBoard.Action(player, "withdraw", p, null); _feedback = GuildUiText.Get("post_withdrawn"); }
                }
                else if (context.DrawButton(p.Kind == GuildPostingKind.SeekingWork ? string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_hire"), p.Total) : GuildUiText.Get("post_take"), atBoard))
                {
                    GuildPostingBoard.Accept(player, p, out _feedback);
                }
            }
            else if (p.State == GuildPostingState.InProgress)
            {
                // Shows whichever party is not the viewer; a viewer who is neither sees the
                // author's name.
                string other = p.Author == me ? p.OtherName : p.AuthorName;
                context.DrawParagraph(string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_running"), other, GuildPostingBoard.DaysLeft(p).ToString("0.0", CultureInfo.InvariantCulture)) + (p.Complaint ? " " + GuildUiText.Get("post_with_complaint") : string.Empty));
                if (p.Payer == me && context.DrawButton(GuildUiText.Get("post_finish"), atBoard))
                {
                    GuildPostingBoard.Action(player, "finish", p, null);
                }
                // The complain button disappears once a complaint is set, so it can be raised only
                // once.
                if (p.Payer == me && !p.Complaint && context.DrawButton(GuildUiText.Get("post_complain"), atBoard))
                {
                    GuildPostingBoard.Action(player, "complain", p, null); _feedback = GuildUiText.Get("post_complained");
                }
            }
            else if ((p.Author == me && !p.AuthorRated) || (p.Other == me && !p.OtherRated))
            {
                context.DrawParagraph(GuildUiText.Get("post_closed"));
                // The kept button sends "1" and the broke button sends "0" as the rating argument.
                if (context.DrawButton(GuildUiText.Get("post_kept"), atBoard)) { GuildPostingBoard.Action(player, "rate", p, "1"); }
                if (context.DrawButton(GuildUiText.Get("post_broke"), atBoard)) { GuildPostingBoard.Action(player, "rate", p, "0"); }
            }
        }

        private static string RepText(int rep)
        {
            // Anyone with no finished jobs gets the no-reputation text; otherwise e.g. 12009 shows
            // 12 jobs and 9 kept.
            if (GuildPostingRules.Jobs(rep) == 0) { return GuildUiText.Get("post_no_rep"); }
            return string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("post_rep"), GuildPostingRules.Jobs(rep), GuildPostingRules.Kept(rep));
        }

        private int _trade;
        /// <summary>
        /// Eleven steps ending at MaxPrice, each inside Valid's price range of 1 to 1000.
        /// </summary>
        private static readonly int[] PriceSteps = { 5, 10, 20, 30, 50, 80, 120, 200, 300, 500, GuildPostingRules.MaxPrice };
    }
}
