/*
 * Shows the scout expedition part of the guild journal. Refresh precomputes strings and flags and
 * must run before Render, which only draws from them. Board-derived text is rebuilt when the board
 * object or text revision changes. Order text is rebuilt when the current order changes, and the
 * days text only when the remaining tenths of a day change. Render returns true only when a new
 * scout order can be placed.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Guild.Expeditions.Runtime;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Guild.UI;

namespace PRIRONOR.Guild.Journal
{
    internal sealed class GuildScoutSection
    {
        private readonly GuildExpeditionDetails _details = new GuildExpeditionDetails();
        private GuildOfferContext _prepared;
        private int _revision = -1;
        private string _feedback = string.Empty;
        private string _season;
        private string _destination;
        private string _company;
        private string _days;
        private string _snow = string.Empty;
        private GuildScoutOrder _order;
        /// <summary>
        /// The -1 sentinel forces the days text to be formatted for each new order.
        /// </summary>
        private int _remainingTenths = -1;
        private bool _any;
        private bool _camp;
        private bool _resting;

        /// <summary>
        /// Null is stored as empty. Feedback is also cleared whenever the board preparation
        /// changes.
        /// </summary>
        internal string Feedback { set { _feedback = value ?? string.Empty; } }

        internal void Refresh(Player player, GuildOfferContext board)
        {
            if (player == null || board == null) return;
            // Board change is detected by reference, so a new context object with the same data
            // still triggers a rebuild.
            bool preparationChanged = !ReferenceEquals(_prepared, board) || _revision != GuildUiText.Revision;
            if (preparationChanged)
            {
                GuildScoutLocations.Request();
                _prepared = board; _revision = GuildUiText.Revision; _feedback = string.Empty;
                _season = GuildUiText.Get("scout_season_" + GuildMissionStoryRules.SeasonName(board.Season));
                _camp = GuildScoutRules.ScoutsInCamp(board.WorldId, board.BoardId, board.WorldDay);
                _any = false;
                string snowed = string.Empty;
                // Collects a comma-separated list of snowed-in destinations and notes whether at
                // least one destination has no block at all.
                for (int i = 0; i < GuildScoutRules.Destinations.Length; i++)
                {
                    GuildScoutDestination destination = GuildScoutRules.Destinations[i];
                    GuildScoutBlock block = GuildScoutRules.Availability(destination,
                        board.WorldId, board.BoardId, board.WorldDay, board.WorldProgress);
                    if (block == GuildScoutBlock.SnowedIn)
                        snowed += (snowed.Length > 0 ? ", " : string.Empty) + GuildScoutService.Name(destination.Id);
                    if (block == GuildScoutBlock.None) _any = true;
                }
                _snow = snowed.Length > 0
                    ? string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("scout_snowed_in"), snowed)
                    : string.Empty;
            }
            _details.Refresh(player);
            GuildScoutOrder order = GuildScoutService.Current(player);
            if (!ReferenceEquals(_order, order) || preparationChanged)
            {
                _order = order; _remainingTenths = -1;
                if (order != null)
                {
                    _destination = GuildScoutService.Name(order.Destination);
                    _company = GuildScoutService.CompanyName(order.Company);
                }
            }
            if (order != null)
            {
                // Days are compared in tenths, so 2.46 days becomes 25 and shows "2.5", and the
                // string is reformatted only when that number changes.
                int tenths = (int)Math.Round(GuildScoutService.DaysLeft(order) * 10f);
                if (tenths != _remainingTenths)
                {
                    _remainingTenths = tenths;
                    _days = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("scout_days"),
                        (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture));
                }
            }
            // Resting is recomputed on every call because it depends on the board's current day.
            _resting = GuildScoutRules.Resting(
                GuildScoutService.LastReturnDay(player), board.WorldDay);
        }

        internal bool Render(IJournalContext context, Player player, GuildOfferContext board)
        {
            if (context == null || player == null || board == null) return false;
            context.DrawSpace(18f);
            context.DrawSubtitle(GuildUiText.Get("scout_title"));
            context.DrawParagraph(GuildUiText.Get("scout_intro"));
            context.DrawParagraph(_season);
            // An active contract replaces the whole scouting view, and no new order can be placed
            // while it lasts.
            if (_details.HasContract)
            {
                _details.Render(context, player);
                DrawFeedback(context);
                return false;
            }
            // Precedence: a pending order, then resting, then no scouts in camp, then the
            // destination summary.
            if (_order != null)
            {
                context.DrawStat(GuildUiText.Get("scout_destination"), _destination);
                context.DrawStat(GuildUiText.Get("scout_company"), _company);
                context.DrawStat(GuildUiText.Get("scout_back_in"), _days);
                context.DrawParagraph(GuildUiText.Get("scout_waiting"));
            }
            else if (_resting) context.DrawParagraph(GuildUiText.Get("scout_resting"));
            else if (!_camp) context.DrawParagraph(GuildUiText.Get("scout_all_away"));
            else
            {
                if (!_any) context.DrawParagraph(GuildUiText.Get("scout_none_today"));
                if (!string.IsNullOrEmpty(_snow)) context.DrawParagraph(_snow);
                context.DrawParagraph(GuildUiText.Get("scout_unknown_hint"));
            }
            DrawFeedback(context);
            // True only with no order, no rest period, scouts in camp and at least one unblocked
            // destination.
            return _order == null && !_resting && _camp && _any;
        }

        private void DrawFeedback(IJournalContext context)
        {
            if (!string.IsNullOrEmpty(_feedback)) context.DrawParagraph(_feedback);
            string settlement = ExpeditionSettlement.Feedback;
            // Settlement feedback is skipped when it matches this section's own message, so the
            // text is not drawn twice.
            if (!string.IsNullOrEmpty(settlement) && settlement != _feedback)
                context.DrawParagraph(settlement);
        }

        /// <summary>
        /// Risk tiers 0 to 2 map to their own keys, and any other tier reads as grim.
        /// </summary>
        internal static string OddsKey(int chance)
        {
            switch (GuildScoutRules.RiskTier(chance))
            {
                case 0: return "scout_odds_good";
                case 1: return "scout_odds_fair";
                case 2: return "scout_odds_risky";
                default: return "scout_odds_grim";
            }
        }
        /// <summary>
        /// Ranks 1 to 6 map to E through S; 0, negatives and anything above 6 give F.
        /// </summary>
        internal static string RankLetter(int rank) { switch (rank) { case 1: return "E"; case 2: return "D"; case 3: return "C"; case 4: return "B"; case 5: return "A"; case 6: return "S"; default: return "F"; } }
    }
}
