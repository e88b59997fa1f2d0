/*
 * Lays out the scout destinations available on a board as a grid of parchment cards in Unity's
 * immediate-mode GUI. On each card the player picks a company and then hires it to accompany or
 * dispatch. Measure gives the grid height for a given width, and Draw places the cards using the
 * same column rule. Prepare fills a per-destination text cache keyed on the board object and the
 * UI text revision; cards whose cache is still empty are not drawn. Company choices live in
 * _company across frames, and hiring goes through Hire, which settles the expedition and refreshes
 * the owning section.
 */
using System;
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Expeditions;
using PRIRONOR.Guild.Expeditions.Runtime;
using PRIRONOR.Guild.Journal;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    internal sealed class GuildScoutBoardGrid
    {
        /// <summary>
        /// Base sizes before scaling by ParchmentUi.Px; RiskSize is the height of one stat row on a
        /// card.
        /// </summary>
        private const float MinimumCardWidth = 240f, CardHeight = 470f, Gap = 8f, RiskSize = 22f;
        /// <summary>
        /// Enum.GetValues returns the companies in order of their underlying values, and
        /// per-company arrays and row indices follow this order.
        /// </summary>
        private static readonly GuildScoutCompany[] CompanyOptions = (GuildScoutCompany[])Enum.GetValues(typeof(GuildScoutCompany));
        private static int Companies => CompanyOptions.Length;
        private sealed class CardText
        {
            internal string Title, Motive, Advice, Accompany, Dispatch;
            /// <summary>
            /// Each array holds one entry per company, indexed like CompanyOptions.
            /// </summary>
            internal readonly string[] Company = new string[Companies], Cost = new string[Companies], Days = new string[Companies],
                    Odds = new string[Companies], Requirement = new string[Companies], Send = new string[Companies];
        }
        /// <summary>
        /// Indexed like GuildScoutRules.Destinations; entries stay null until Prepare runs.
        /// </summary>
        private readonly CardText[] _text = new CardText[GuildScoutRules.Destinations.Length];
        /// <summary>
        /// Cache key for Prepare: the board reference and the text revision it was built against.
        /// The value -1 forces the first call to rebuild.
        /// </summary>
        private GuildOfferContext _prepared; private int _revision = -1;
        /// <summary>
        /// Company row chosen per destination; -1 means the player has not clicked one yet, so
        /// Selected picks a default.
        /// </summary>
        private readonly int[] _company = new int[GuildScoutRules.Destinations.Length];
        private readonly GUIContent _riskTip = new GUIContent(string.Empty);
        internal GuildScoutBoardGrid() { for (int i = 0; i < _company.Length; i++) _company[i] = -1; }

        internal static int Columns(float width, float s)
        {
            // The minimum card width is scaled by at least 0.85, so very small UI scales give
            // fewer columns instead of narrower cards. Example: with gap 8 and minimum 240 after
            // scaling, a width of 800 gives floor(808 / 248) = 3.
            float gap = ParchmentUi.Px(Gap, s), minimum = ParchmentUi.Px(MinimumCardWidth, Mathf.Max(s, 0.85f));
            return Mathf.Clamp(Mathf.FloorToInt((width + gap) / (minimum + gap)), 1, 3);
        }
        internal static float Measure(float width, float s, GuildOfferContext board)
        {
            // Counts visible cards with the same availability test Draw uses, so the measured
            // height matches the drawn rows.
            int count = VisibleCount(board);
            if (count == 0) return 0f;
            // Ceiling division: 5 cards in 2 columns gives (5 + 1) / 2 = 3 rows.
            int columns = Columns(width, s), rows = (count + columns - 1) / columns;
            // Each row includes one trailing gap, including the last row.
            return rows * (ParchmentUi.Px(CardHeight, s) + ParchmentUi.Px(Gap, s));
        }
        private static int VisibleCount(GuildOfferContext board)
        {
            if (board == null) return 0;
            int count = 0;
            foreach (GuildScoutDestination destination in GuildScoutRules.Destinations)
                if (GuildScoutRules.Availability(destination, board.WorldId, board.BoardId, board.WorldDay, board.WorldProgress)
                        == GuildScoutBlock.None)
                    count++;
            return count;
        }

        internal void Prepare(GuildOfferContext board)
        {
            // Rebuilds only when a different context object arrives or the language revision
            // changed. The test compares references, so a new context with equal values still
            // rebuilds.
            if (board == null || (ReferenceEquals(_prepared, board) && _revision == GuildUiText.Revision)) return;
            _prepared = board;
            _revision = GuildUiText.Revision;
            _riskTip.tooltip = GuildUiText.Get("scout_risk_tip");
            for (int i = 0; i < _text.Length; i++)
            {
                GuildScoutDestination destination = GuildScoutRules.Destinations[i];
                // Card text objects are allocated on first use and reused on later rebuilds.
                CardText text = _text[i] ?? (_text[i] = new CardText());
                text.Title = GuildScoutService.Name(destination.Id);
                text.Motive = GuildUiText.Get("scout_motive_" + destination.Id);
                // Advice is computed with no expedition knowledge, so it depends only on
                // destination and season.
                text.Advice = AdviceText(ExpeditionPreparation.Advise(destination, board.Season, ExpeditionKnowledge.None));
                text.Accompany = Tr.Get("guild_expedition_accompany");
                text.Dispatch = Tr.Get("guild_expedition_dispatch");
                for (int j = 0; j < Companies; j++)
                {
                    GuildScoutCompany company = CompanyOptions[j];
                    int cost = GuildScoutRules.Cost(destination, company);
                    text.Company[j] = GuildScoutService.CompanyName(company);
                    text.Cost[j] = cost.ToString(CultureInfo.InvariantCulture);
                    // Days are shown with one decimal in invariant culture, for example 2.5 days
                    // becomes "2.5" inside the localized template.
                    text.Days[j] = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("scout_days"),
                        GuildScoutRules.Days(destination, company, board.Season).ToString("0.0", CultureInfo.InvariantCulture));
                    text.Odds[j] = GuildUiText.Get(GuildScoutSection.OddsKey(GuildScoutRules.SuccessChance(destination, company, board.Season)));
                    text.Requirement[j] = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("scout_rank_needed"),
                        GuildScoutSection.RankLetter(GuildScoutRules.CompanyMinimumRank(company)));
                    text.Send[j] = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("scout_send_short"), text.Company[j]);
                }
            }
        }

        internal void Draw(float x, float y, float width, float s, Player player, GuildOfferContext board, bool atBoard, GuildScoutSection section)
        {
            if (player == null || board == null) return;
            int columns = Columns(width, s), visible = 0;
            // Cards share the width left after the gaps. Example: width 800, 3 columns and gap 8
            // give (800 - 16) / 3 ≈ 261.3 per card.
            float gap = ParchmentUi.Px(Gap, s), cardHeight = ParchmentUi.Px(CardHeight, s), cardWidth = (width - (columns - 1) * gap) / columns;
            for (int i = 0; i < GuildScoutRules.Destinations.Length; i++)
            {
                GuildScoutDestination destination = GuildScoutRules.Destinations[i];
                if (GuildScoutRules.Availability(destination, board.WorldId, board.BoardId, board.WorldDay, board.WorldProgress)
                        != GuildScoutBlock.None)
                    continue;
                // Position comes from the count of cards already placed, not the destination
                // index, so unavailable destinations leave no holes. With 3 columns the fourth
                // visible card starts row 1 at column 0.
                Rect r = new Rect(x + (visible % columns) * (cardWidth + gap), y + (visible / columns) * (cardHeight + gap), cardWidth, cardHeight);
                // The destination index i is passed so the card reads its own cached text and
                // company choice.
                DrawCard(r, i, destination, s, player, board, atBoard, section);
                visible++;
            }
        }

        private void DrawCard(Rect r, int index, GuildScoutDestination d, float s, Player player, GuildOfferContext board,
            bool atBoard, GuildScoutSection section)
        {
            WorldSeason season = board.Season;
            CardText text = _text[index];
            // Skips the card if Prepare has not built its text yet.
            if (text == null) return;
            Rect c = ParchmentUi.Paper(r, s, false);
            float pad = ParchmentUi.Px(6f, s), width = c.width - 2f * pad, x = c.x + pad, y = c.y + pad;
            GuildServiceArt.DrawDestination(new Rect(x, y, 58f * s, 58f * s), d.Id);
            ParchmentUi.Write(new Rect(x + 64f * s, y, width - 64f * s, 38f * s), text.Title, ParchmentText.Sheet, s, TextAnchor.UpperLeft, true);
            y += 60f * s;
            ParchmentUi.Write(new Rect(x, y, width - 64f * s, 26f * s), GuildUiText.Get("guild_danger_rank"), ParchmentText.Soft, s, TextAnchor.MiddleLeft, false);
            // Danger is mapped to a rank index clamped to 0–6. For example, danger 3 shows rank 2,
            // which DrawRank labels "D".
            GuildServiceArt.DrawRank(new Rect(x + width - 60f * s, y, 60f * s, 26f * s), Mathf.Clamp(d.Danger - 1, 0, 6), s);
            y += ParchmentUi.Px(20f, s);
            float motiveHeight = ParchmentUi.Px(64f, s);
            ParchmentUi.Write(new Rect(x, y, width, motiveHeight), text.Motive, ParchmentText.Soft, s, TextAnchor.UpperLeft, true);
            y += motiveHeight;
            // The flood warning only appears in flooded seasons, but the following advance is
            // unconditional, so the company rows stay at the same height either way.
            if (GuildScoutRules.IsFlooded(d, season))
                ParchmentUi.Write(new Rect(x, y, width, ParchmentUi.Px(15f, s)), GuildUiText.Get("scout_flooded"), ParchmentText.Warning, s, TextAnchor.MiddleLeft, false);
            y += ParchmentUi.Px(17f, s);
            // Resolved before the rows are drawn so the highlight reflects a saved choice or the
            // default.
            int chosen = Selected(index, board.PlayerRank);
            float row = ParchmentUi.Px(25f, s);
            for (int i = 0; i < Companies; i++)
            {
                GuildScoutCompany company = CompanyOptions[i];
                GuildScoutRules.CompanyAllowed(company, board.PlayerRank);
                Rect rowRect = new Rect(x, y, width, row);
                // The selected row is highlighted and the others use the plain bar colour.
                ParchmentUi.Box(rowRect, i == chosen ? ParchmentPalette.Highlight : ParchmentPalette.BarBack, ParchmentPalette.SheetBorder, ParchmentUi.Line(s), ParchmentUi.Px(3f, s));
                float labelWidth = width * 0.51f;
                ParchmentUi.Write(new Rect(x + pad, y, labelWidth - pad, row), text.Company[i], ParchmentText.SheetSmall, s, TextAnchor.MiddleLeft, false);
                GuildServiceArt.DrawRank(new Rect(x + width - 56f * s, y, 52f * s, row), GuildScoutRules.CompanyMinimumRank(company), s);
                // An invisible button covering the whole row makes the row clickable. Updating
                // chosen as well as _company lets the rest of this card use the new choice in the
                // same frame.
                if (GUI.Button(rowRect, GUIContent.none, GUIStyle.none))
                {
                    _company[index] = i;
                    chosen = i;
                }
                y += row + ParchmentUi.Px(3f, s);
            }
            y += ParchmentUi.Px(3f, s);
            GuildScoutCompany selected = (GuildScoutCompany)chosen;
            // Rank eligibility for the chosen company decides the colour of the requirement text
            // and whether the hire buttons are enabled.
            bool hasRank = GuildScoutRules.CompanyAllowed(selected, board.PlayerRank);
            float stat = ParchmentUi.Px(RiskSize, s);
            DrawStats(new Rect(x, y, width, stat), d, selected, season, text, chosen, s);
            // DrawStats uses two stat rows: cost and days, then risk and odds.
            y += stat * 2f + ParchmentUi.Px(6f, s);
            ParchmentUi.Write(new Rect(x, y, width, stat), text.Requirement[chosen], hasRank ? ParchmentText.Soft : ParchmentText.Warning, s, TextAnchor.MiddleCenter, false);
            y += stat;
            ParchmentUi.Write(new Rect(x, y, width, stat * 2f), text.Advice, ParchmentText.SheetSmall, s, TextAnchor.UpperLeft, true);
            y += stat * 2f + ParchmentUi.Px(4f, s);
            float button = (width - ParchmentUi.Px(6f, s)) / 2f, height = ParchmentUi.Px(26f, s);
            // GUI.enabled is saved and restored so disabling these buttons does not affect later
            // controls. Combining with the old value keeps them disabled if an outer scope already
            // disabled the GUI.
            bool old = GUI.enabled;
            GUI.enabled = old && hasRank && atBoard;
            if (ParchmentUi.Button(new Rect(x, y, button, height), text.Accompany, s, CommonUiIcon.Contract))
                Hire(player, d, selected, ExpeditionMode.Accompany, board, section);
            if (ParchmentUi.Button(new Rect(x + width - button, y, button, height), text.Dispatch, s, CommonUiIcon.Contract))
                Hire(player, d, selected, ExpeditionMode.Dispatch, board, section);
            GUI.enabled = old;
        }

        /// <summary>
        /// Runs the settlement for the chosen company and mode, refreshes the section from the
        /// board, and then sets the section's feedback to the message the settlement returned.
        /// </summary>
        private static void Hire(Player player, GuildScoutDestination d, GuildScoutCompany company, ExpeditionMode mode, GuildOfferContext board, GuildScoutSection section)
        {
            string feedback;
            ExpeditionSettlement.Hire(player, d, company, mode, board.BoardId, board.WorldDay, out feedback);
            section.Refresh(player, board);
            section.Feedback = feedback;
        }
        /// <summary>
        /// Builds the advice line from localization keys that end in enum integer values. For
        /// example, a Provisions value of 2 reads "guild_expedition_provisions_2". Hazard and
        /// incomplete notes are appended only when flagged; null advice gives an empty string.
        /// </summary>
        private static string AdviceText(ExpeditionAdvice a)
        {
            if (a == null) return string.Empty;
            string value = Tr.Get("guild_expedition_provisions_" + ((int)a.Provisions).ToString(CultureInfo.InvariantCulture)) + " "
                    + Tr.Get("guild_expedition_boat_" + ((int)a.Boat).ToString(CultureInfo.InvariantCulture));
            if (a.SeasonalHazard) value += " " + Tr.Get("guild_expedition_season_hazard");
            if (a.Incomplete) value += " " + Tr.Get("guild_expedition_incomplete");
            return value;
        }

        /// <summary>
        /// Cost and days come from the cached text for the chosen row. The success chance is
        /// recomputed here to pick the risk icon tier.
        /// </summary>
        private void DrawStats(Rect r, GuildScoutDestination d, GuildScoutCompany c, WorldSeason season, CardText text, int chosen, float s)
        {
            float icon = ParchmentUi.Px(18f, s), small = ParchmentUi.Px(4f, s), half = r.width / 2f;
            CommonUiIcons.Draw(new Rect(r.x, r.y, icon, icon), CommonUiIcon.Coins);
            ParchmentUi.Write(new Rect(r.x + icon + small, r.y, half - icon - small, r.height), text.Cost[chosen], ParchmentText.SheetSmall, s, TextAnchor.MiddleLeft, false);
            CommonUiIcons.Draw(new Rect(r.x + half, r.y, icon, icon), CommonUiIcon.Calendar);
            ParchmentUi.Write(new Rect(r.x + half + icon + small, r.y, half - icon - small, r.height), text.Days[chosen], ParchmentText.SheetSmall, s, TextAnchor.MiddleLeft, false);
            int chance = GuildScoutRules.SuccessChance(d, c, season);
            float riskSize = ParchmentUi.Px(RiskSize, s);
            // The risk row sits directly below the cost and days row and has the same height.
            Rect risk = new Rect(r.x, r.y + r.height, r.width, r.height);
            GuildBoardArt.DrawRisk(new Rect(risk.x, risk.y, riskSize, riskSize), GuildScoutRules.RiskTier(chance));
            ParchmentUi.Write(new Rect(r.x + riskSize + small, risk.y, r.width - riskSize - small, r.height), text.Odds[chosen], ParchmentText.SheetSmall, s, TextAnchor.MiddleLeft, false);
            // An unstyled label over the whole risk row carries only the tooltip, so hovering
            // anywhere on the row shows the risk explanation.
            GUI.Label(risk, _riskTip, GUIStyle.none);
        }
        /// <summary>
        /// Returns the saved choice if there is one; otherwise the first company the rank allows,
        /// or 0 if none is allowed.
        /// </summary>
        private int Selected(int index, int rank)
        {
            if (_company[index] >= 0) return _company[index];
            for (int i = 0; i < Companies; i++)
                if (GuildScoutRules.CompanyAllowed((GuildScoutCompany)i, rank)) return i;
            return 0;
        }
    }
}
