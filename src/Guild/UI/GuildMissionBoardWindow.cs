/*
 * Draws the guild notice board as an IMGUI window with seven tabs: offers, contracts, expeditions,
 * bounties, ranking, news and postings. Open binds a player, a board transform and a
 * GuildMissionPresentation, and takes UI focus. Update then refreshes live data each frame and
 * closes the window when the player leaves or other UI opens. OnGUI draws the page for the current
 * tab. Bounty data comes from GuildBountyManager and is cached here as per-definition localized
 * text plus state. Bounty papers are added to the contracts tab after the presentation's own
 * contracts, so a selected index past ContractCount addresses a bounty.
 */
using BepInEx;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Resources;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Missions.Bounties;
using PRIRONOR.Guild.News;
using PRIRONOR.Guild.Ranking;
using PRIRONOR.Shared.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    /// <summary>
    /// Per-frame state lives here between Open and Close: tab, selection, scroll positions and
    /// heights measured on the previous frame. OnGUI reads that state each frame to decide what to
    /// draw.
    /// </summary>
    internal sealed class GuildMissionBoardWindow : MonoBehaviour, IModWindow
    {
        /// <summary>
        /// Design size of the window before scaling. OnGUI passes it through ParchmentUi.Px at
        /// scale 1 and lets ParchmentUi.Scale fit it to the screen.
        /// </summary>
        private const float Width = 880f;

        private const float Height = 500f;

        /// <summary>
        /// Greatest distance in world units allowed between player and board. Update compares
        /// squared lengths, so the real test is sqrMagnitude against 36 and no square root is
        /// taken.
        /// </summary>
        private const float MaximumDistance = 6f;

        /// <summary>
        /// Width of the paper column in DrawContracts, in design units that Px scales.
        /// </summary>
        private const float PapersWidth = 200f;

        /// <summary>
        /// Height of each paper in DrawPapers, in design units that Px scales.
        /// </summary>
        private const float PaperHeight = 84f;

        /// <summary>
        /// Held from a successful Open until Close disposes it and sets it to null.
        /// </summary>
        private IFocusToken _focus;
        /// <summary>
        /// Source of offers, contracts, guild rank and detail rendering; null whenever the window
        /// is closed.
        /// </summary>
        private GuildMissionPresentation _presentation;
        /// <summary>
        /// Transform whose position Update measures against the player; cleared by Close.
        /// </summary>
        private Transform _board;
        /// <summary>
        /// Player ID captured at Open. Update closes the window if the local player's ID no longer
        /// matches.
        /// </summary>
        private long _playerId;
        private bool _open;
        /// <summary>
        /// Tab index as OnGUI lays the tabs out: 0 offers, 1 contracts, 2 expeditions, 3 bounties,
        /// 4 ranking, 5 news, 6 postings.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Selected row or paper in the current tab. In tab 1 it covers the presentation's
        /// contracts first and bounty papers after them. DrawContracts sets it to -1 when there is
        /// nothing to select.
        /// </summary>
        private int _selected;
        private Vector2 _listScroll;
        private Vector2 _detailScroll;
        /// <summary>
        /// Content height measured while drawing the previous frame's detail. The next frame sizes
        /// its scroll view from it, so content that grows shows its full extent one frame later.
        /// </summary>
        private float _detailHeight;
        private Texture2D _icon;
        private string _title;
        private string _offers;
        private string _contracts;
        private string _expeditions;
        private string _bounties;
        private string _ranking;
        private string _news;
        private string _postings;
        /// <summary>
        /// Bounties listed on the bounties tab, rebuilt from _bountyDefinitions by
        /// RefreshVisibleBounties.
        /// </summary>
        private readonly List<GuildBountyDefinition>
            _visibleBounties = new List<GuildBountyDefinition>();
        /// <summary>
        /// Text and state for each definition, keyed by the definition object. RefreshBountyText
        /// fills it. Most readers use the indexer, which throws KeyNotFoundException for a
        /// definition that has no entry.
        /// </summary>
        private readonly Dictionary<GuildBountyDefinition, BountyText>
            _bountyText = new Dictionary<GuildBountyDefinition, BountyText>();
        /// <summary>
        /// Copy of the catalog taken at Open, so the loops here see the count and order captured
        /// then.
        /// </summary>
        private readonly List<GuildBountyDefinition> _bountyDefinitions = new List<GuildBountyDefinition>();
        private string _back;
        private string _hint;
        private string _empty;
        private string _emptyOffers;
        private string _refreshMessage;
        /// <summary>
        /// Id of the bounty whose abandon is waiting for confirmation; null means no prompt.
        /// ResetSelection, the keep button and clicking another paper all clear it.
        /// </summary>
        private string _confirmAbandonBounty;
        /// <summary>
        /// Active bounty id read on every RefreshBountyState; null when there is no player.
        /// </summary>
        private string _cachedActiveBountyId;
        /// <summary>
        /// Label for the claim button, rebuilt along with the bounty text.
        /// </summary>
        private string _claimPendingGold;
        /// <summary>
        /// Heights measured last frame for the investigation paper, used with a floor of 180 design
        /// units.
        /// </summary>
        private float _investigationHeight;
        /// <summary>
        /// Height measured last frame for the scout status paper, used with a floor of 180 design
        /// units.
        /// </summary>
        private float _scoutStatusHeight;
        private readonly GuildPostingBoardView _postingBoard =
            new GuildPostingBoardView();
        private readonly GuildBoardDetailContext
            _details = new GuildBoardDetailContext();
        /// <summary>
        /// GuildUiText revision the labels were built for. Update rebuilds the labels whenever the
        /// revision moves away from it.
        /// </summary>
        private int _languageRevision = -1;
        /// <summary>
        /// Inputs of the last PersonalLine format. The ranking header string is rebuilt only when
        /// rank, points, position or language revision changes.
        /// </summary>
        private int _personalRank = -1;
        private int _personalPoints = -1;
        private int _personalPosition = -1;
        private int _personalRevision = -1;
        private string _personalLine = string.Empty;

        /// <summary>
        /// Replaces the cached list with the current catalog entries. A null catalog leaves the
        /// list empty, which leaves no bounty papers and an empty bounty list.
        /// </summary>
        private void CacheBountyDefinitions()
        {
            _bountyDefinitions.Clear();
            List<GuildBountyDefinition> catalog =
                GuildBountyManager.Catalog;
            if (catalog == null)
            {
                return;
            }
            for (int i = 0; i < catalog.Count; i++)
            {
                _bountyDefinitions.Add(catalog[i]);
            }
        }

        /// <summary>
        /// Counts the bounty papers appended after the presentation's contracts in tab 1. It adds
        /// one for the active bounty when its id resolves, plus each other definition that
        /// InContracts accepts for its pending gold. The active id is matched ignoring case, so it
        /// is not counted twice. Example: a resolving active bounty and two others accepted by
        /// InContracts give 3.
        /// </summary>
        private int BountyContractCount
        {
            get
            {
                int count = GuildBountyManager.GetBountyById(
                    _cachedActiveBountyId) != null ? 1 : 0;
                for (int i = 0; i < _bountyDefinitions.Count; i++)
                {
                    if (GuildBountyBoardRules.InContracts(false,
                            _bountyText[_bountyDefinitions[i]].PendingGold)
                        && !string.Equals(_bountyDefinitions[i].Id,
                            _cachedActiveBountyId,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Runs every open frame from Update, and again after a claim, abandon or accept. It reads
        /// the active id, then each definition's defeated flag and pending gold. It ends by
        /// rebuilding the visible bounty list. Definitions without a text entry are skipped in the
        /// loop.
        /// </summary>
        private void RefreshBountyState(Player player)
        {
            _cachedActiveBountyId = player == null
                ? null
                : GuildBountyManager.GetActiveBountyId(player);
            for (int i = 0; i < _bountyDefinitions.Count; i++)
            {
                GuildBountyDefinition definition =
                    _bountyDefinitions[i];
                BountyText text;
                if (_bountyText.TryGetValue(definition, out text))
                {
                    text.Completed = player != null
                        && GuildBountyManager.WasDefeated(
                            player, definition);
                    // A missing player reads as no pending gold.
                    int pendingGold = player == null
                        ? 0
                        : GuildBountyManager.PendingGold(
                            player, definition);
                    // The note is formatted only when the amount changes. RefreshBountyText resets
                    // PendingGold to -1, so the next pass always differs: a read of 0 gives an
                    // empty note, and a read of 25 formats the pending-gold line with 25.
                    if (pendingGold != text.PendingGold)
                    {
                        text.PendingGold = pendingGold;
                        text.PendingGoldNote = pendingGold > 0
                            ? string.Format(
                                CultureInfo.InvariantCulture,
                                GuildUiText.Get(
                                    "guild_bounty_gold_pending"),
                                pendingGold)
                            : string.Empty;
                    }
                }
            }
            RefreshVisibleBounties();
        }

        /// <summary>
        /// Makes two passes over the cached definitions. The first finds how far in rank the
        /// closest available bounty lies, counting only bounties whose required rank is at most one
        /// above the guild rank. The second keeps each available bounty that NearRank accepts for
        /// that distance. It also keeps at most one preview entry, and only after something has
        /// already been kept.
        /// </summary>
        private void RefreshVisibleBounties()
        {
            _visibleBounties.Clear();
            // Guild rank is 0 when no presentation is bound.
            int rank = _presentation != null
                ? _presentation.GuildRank
                : 0;
            // Stays int.MaxValue when no available bounty qualifies; NearRank then receives that
            // value as it is.
            int nearest = int.MaxValue;
            for (int i = 0; i < _bountyDefinitions.Count; i++)
            {
                GuildBountyDefinition definition =
                    _bountyDefinitions[i];
                // One slot is finished while it waits for its pay.
                // Dropping it at once would claim the work was
                // thrown away; the letter keeps it in the board.
                if (GuildBountyBoardRules.Available(
                        _bountyText[definition].Completed,
                        definition.Id == _cachedActiveBountyId,
                        _bountyText[definition].PendingGold)
                    && definition.RequiredRank <= rank + 1)
                {
                    // Example: guild rank 2 with available bounties needing 1, 2 and 4. The one
                    // needing 4 is skipped because 4 > 3. The distances are 1 and 0, so nearest
                    // ends at 0.
                    nearest = Math.Min(
                        nearest,
                        Math.Abs(definition.RequiredRank - rank));
                }
            }
            // Limits the second pass to a single preview entry.
            bool preview = false;
            // Current world day handed to Preview; 0 when the calendar service is not available.
            long today = MTFoundationPlugin.TryGetWorldCalendar(
                    out PRIRONOR.Foundation.Public.World.IWorldCalendarService
                        calendar)
                ? calendar.CurrentDate.Day
                : 0L;
            for (int i = 0; i < _bountyDefinitions.Count; i++)
            {
                GuildBountyDefinition definition =
                    _bountyDefinitions[i];
                if (!GuildBountyBoardRules.Available(
                        _bountyText[definition].Completed,
                        definition.Id == _cachedActiveBountyId,
                        _bountyText[definition].PendingGold))
                {
                    continue;
                }
                if (GuildBountyBoardRules.NearRank(
                        definition.RequiredRank, rank, nearest))
                {
                    _visibleBounties.Add(definition);
                }
                else if (!preview && _visibleBounties.Count > 0
                    && GuildBountyBoardRules.Preview(
                        definition.RequiredRank, rank, today))
                {
                    _visibleBounties.Add(definition);
                    // Once a preview is kept, the remaining definitions can only enter through
                    // NearRank.
                    preview = true;
                }
            }
        }

        /// <summary>
        /// Maps a bounty paper index (paper index minus ContractCount) to a definition. Index 0 is
        /// the active bounty when its id resolves. Otherwise indexes count through definitions with
        /// pending gold, skipping the active id. An index past the end returns null.
        /// </summary>
        private GuildBountyDefinition BountyContractAt(int index)
        {
            if (!string.IsNullOrEmpty(_cachedActiveBountyId))
            {
                GuildBountyDefinition active =
                    GuildBountyManager.GetBountyById(
                        _cachedActiveBountyId);
                if (index == 0 && active != null)
                {
                    return active;
                }
                if (active != null)
                {
                    // Shifts the index so the remaining papers count from 0 after the active one.
                    index--;
                }
            }
            for (int i = 0; i < _bountyDefinitions.Count; i++)
            {
                if (_bountyText[_bountyDefinitions[i]].PendingGold > 0
                    && !string.Equals(_bountyDefinitions[i].Id,
                        _cachedActiveBountyId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Post-decrement compares before lowering, so index 1 returns the second
                    // matching definition.
                    if (index-- == 0)
                    {
                        return _bountyDefinitions[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Draws one bounty paper in tab 1 with the contract paper layout. It shows a kind line,
        /// then the name, then the biome on the left, with the reward and a coin icon
        /// right-aligned. A null lookup leaves the paper blank and not clickable.
        /// </summary>
        private void DrawBountyContractPaper(Rect paper, Rect inside,
            int bountyIndex, int paperIndex, float scale, float line)
        {
            GuildBountyDefinition definition =
                BountyContractAt(bountyIndex);
            if (definition == null)
            {
                return;
            }
            BountyText text = _bountyText[definition];
            float icon = ParchmentUi.Px(15f, scale);
            float y = inside.y;
            CommonUiIcons.Draw(new Rect(inside.x, y, icon, icon),
                CommonUiIcon.Fight);
            ParchmentUi.Write(
                new Rect(inside.x + icon + ParchmentUi.Px(4f, scale), y,
                    inside.width * 0.6f, line), _bounties, ParchmentText.Soft,
                scale, TextAnchor.MiddleLeft);
            y += line;
            ParchmentUi.Write(
                new Rect(inside.x, y, inside.width, ParchmentUi.Px(20f, scale)),
                text.Name, ParchmentText.SheetTitle, scale, TextAnchor.MiddleLeft);
            y += ParchmentUi.Px(22f, scale);
            CommonUiIcons.Draw(new Rect(inside.x, y, icon, icon),
                CommonUiIcon.Location);
            ParchmentUi.Write(
                new Rect(inside.x + icon + ParchmentUi.Px(4f, scale), y,
                    inside.width * 0.55f, line), text.Biome, ParchmentText.Soft,
                scale, TextAnchor.MiddleLeft);
            // Reward width is measured so the coin icon sits just left of the reward text at the
            // right edge.
            float rewardWidth = ParchmentUi.Width(text.Reward, ParchmentText.Sheet, scale);
            CommonUiIcons.Draw(
                new Rect(inside.xMax - rewardWidth - icon - ParchmentUi.Px(4f, scale),
                    y, icon, icon), CommonUiIcon.Coins);
            ParchmentUi.Write(
                new Rect(inside.xMax - rewardWidth - 2f, y,
                    rewardWidth + 2f, line), text.Reward, ParchmentText.Sheet,
                scale, TextAnchor.MiddleLeft);
            // An invisible button over the whole paper selects it. paperIndex is the position
            // among all papers, not the bounty index.
            if (GUI.Button(paper, GUIContent.none, GUIStyle.none)
                && _selected != paperIndex)
            {
                _selected = paperIndex;
                _detailScroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Detail page for a bounty paper in tab 1, with actions chosen by state. A finished bounty
        /// gets a claim button and an unfinished non-active one gets no action. The active bounty
        /// gets track and a two-step abandon.
        /// </summary>
        private void DrawBountyContractDetail(
            GuildBoardDetailContext details, int bountyIndex)
        {
            GuildBountyDefinition definition =
                BountyContractAt(bountyIndex);
            if (definition == null)
            {
                details.DrawParagraph(_empty);
                return;
            }
            BountyText text = _bountyText[definition];
            bool active = string.Equals(definition.Id,
                _cachedActiveBountyId, StringComparison.OrdinalIgnoreCase);
            // !active is passed as the defeated flag, so every non-active bounty paper shows its
            // portrait drawn as defeated.
            float summaryHeight = DrawBountySummary(definition,
                details.Width, details.Scale, !active, true);
            // The measured summary height is in scaled pixels. It is divided by the scale so it is
            // in the same units as the plain 8 added to it.
            details.DrawSpace((summaryHeight / details.Scale) + 8f);
            details.DrawParagraph(text.Description);
            // Shows the pending-gold note while gold waits, otherwise the note about automatic
            // rewards.
            details.DrawParagraph(text.PendingGold > 0
                ? text.PendingGoldNote
                : text.AutoRewardNote);

            if (!active && text.PendingGold > 0)
            {
                // Finished: the only thing left to do is collect.
                // The slot is no longer a hunt to take up.
                if (details.DrawMainAction(_claimPendingGold, true,
                        CommonUiIcon.Coins))
                {
                    // State is refreshed right after the claim, so the pending amount on the paper
                    // updates during this frame.
                    GuildBountyManager.TryClaimGold(
                        Player.m_localPlayer, definition.Id);
                    RefreshBountyState(Player.m_localPlayer);
                }
                return;
            }
            if (!active)
            {
                // An unfinished contract has nothing left to do
                // at the notice board: the work is out in the
                // world and reporting is by letter. Showing a
                // contract-ending button here would read as a
                // second way to finish it.
                return;
            }
            // Confirmation step. The abandon button below sets the id, and from the next frame the
            // prompt replaces the track and abandon buttons.
            if (_confirmAbandonBounty == definition.Id)
            {
                details.DrawParagraph(
                    GuildUiText.Get("guild_bounty_abandon_confirm"));
                if (details.DrawMainAction(
                        GuildUiText.Get("guild_bounty_abandon"), true,
                        CommonUiIcon.Back))
                {
                    // Abandon ends this hunt so the player can
                    // take another one.
                    if (GuildBountyManager.AbandonBounty(
                            Player.m_localPlayer, definition.Id))
                    {
                        // State refresh and ResetSelection run only on success, and ResetSelection
                        // also clears the confirm id. A failed abandon leaves the prompt up.
                        RefreshBountyState(Player.m_localPlayer);
                        ResetSelection();
                    }
                    return;
                }
                if (details.DrawMainAction(
                        GuildUiText.Get("guild_bounty_keep"), true,
                        CommonUiIcon.Contract))
                {
                    _confirmAbandonBounty = null;
                }
                return;
            }
            if (details.DrawMainAction(
                    GuildUiText.Get("guild_bounties_rastrear"), true,
                    CommonUiIcon.Location))
            {
                // A missing local player returns without closing. Otherwise the window closes
                // before TrackBounty runs.
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                Close(FocusCloseReason.UserDismissed);
                GuildBountyManager.TrackBounty(player, definition.Id);
                return;
            }
            if (details.DrawMainAction(
                    GuildUiText.Get("guild_bounty_abandon"), true,
                    CommonUiIcon.Back))
            {
                // Arms the confirmation prompt instead of abandoning at once.
                _confirmAbandonBounty = definition.Id;
            }
        }

        /// <summary>
        /// Builds localized strings for every catalog definition, creating entries the first time a
        /// definition is seen and reusing them after. Called from RefreshLabels (at Awake and on
        /// language change) and from Open.
        /// </summary>
        private void RefreshBountyText()
        {
            List<GuildBountyDefinition> definitions =
                GuildBountyManager.Catalog;
            CultureInfo culture = CultureInfo.InvariantCulture;
            for (int i = 0; i < definitions.Count; i++)
            {
                GuildBountyDefinition definition = definitions[i];
                BountyText text;
                if (!_bountyText.TryGetValue(definition, out text))
                {
                    _bountyText[definition] = text = new BountyText();
                }
                text.Name = GuildUiText.Get(definition.NameKey);
                text.Title = GuildUiText.Get(definition.TitleKey);
                text.Description =
                    GuildUiText.Get(definition.DescKey);
                text.Reward = string.Format(culture,
                    GuildUiText.Get("guild_bounty_gold"),
                    definition.GoldReward);
                text.Points = string.Format(culture,
                    GuildUiText.Get("guild_bounty_points"),
                    definition.PointsReward);
                text.Biome =
                    GuildUiText.Get(definition.BiomeNameKey);
                // Reset to -1 so the next RefreshBountyState rebuilds PendingGoldNote in the
                // current language.
                text.PendingGold = -1;
                text.AutoRewardNote =
                    GuildUiText.Get("guild_bounty_auto_reward_note");
                // Letter for the bounty's requirement: RequiredRank minus one, clamped into the
                // seven-entry RankLetters table. Required ranks 0 and 1 both give index 0.
                string required = RankLetters[Mathf.Clamp(
                    definition.RequiredRank - 1, 0, 6)];
                // Builds one warning for each possible player rank 0..6, so DrawBountyAction only
                // picks a prebuilt string.
                for (int letter = 0; letter < text.NeedRank.Length; letter++)
                {
                    text.NeedRank[letter] = string.Format(culture,
                        GuildUiText.Get("guild_bounty_needs_rank"),
                        required, RankLetters[letter]);
                }
            }
            _claimPendingGold = GuildUiText.Get(
                "guild_bounty_claim_gold");
        }

        /// <summary>
        /// Scrollable sheet with two papers, investigation and scout status. They sit side by side
        /// when the sheet is wide enough and are stacked otherwise. The scout grid goes under them
        /// when the presentation reports it visible. Each paper's height comes from the previous
        /// frame's measurement, so text that grows this frame enlarges its paper on the next.
        /// </summary>
        private void DrawExpeditions(Rect panel, float scale)
        {
            Rect sheet = ParchmentUi.Sheet(panel, scale);
            float contentWidth = sheet.width - ParchmentUi.Px(14f, scale);
            Rect content = new Rect(0f, 0f, contentWidth,
                Mathf.Max(sheet.height, _detailHeight));
            _detailScroll = GuildBoardScroll.Begin(sheet, _detailScroll,
                content, scale, false);
            float margin = ParchmentUi.Px(10f, scale);
            // Two columns need at least 650 design units of content width. Each column gets half
            // of the width left after one margin.
            bool columns = contentWidth >= ParchmentUi.Px(650f, scale);
            float columnWidth = columns
                ? (contentWidth - margin) * 0.5f
                : contentWidth;
            float investigationHeight = Mathf.Max(ParchmentUi.Px(180f, scale),
                _investigationHeight);
            Rect investigation = ParchmentUi.Paper(new Rect(0f, 0f,
                columnWidth, investigationHeight), scale, false);
            GUI.BeginGroup(investigation);
            // _details is reused for both papers and is reset before each with that paper's width.
            // The Height read after rendering is stored with 24 design units of padding added.
            _details.Reset(_playerId, investigation.width, scale);
            _presentation.RenderBoardInvestigation(_details);
            _investigationHeight = _details.Height + ParchmentUi.Px(24f, scale);
            GUI.EndGroup();
            // In stacked layout the scout paper starts one margin below the investigation paper.
            float statusY = columns ? 0f : investigationHeight + margin;
            float scoutHeight = Mathf.Max(ParchmentUi.Px(180f, scale),
                _scoutStatusHeight);
            Rect scoutStatus = ParchmentUi.Paper(new Rect(
                columns ? columnWidth + margin : 0f, statusY,
                columnWidth, scoutHeight), scale, false);
            GUI.BeginGroup(scoutStatus);
            _details.Reset(_playerId, scoutStatus.width, scale);
            bool scoutGridVisible =
                _presentation.RenderBoardScoutStatus(_details);
            _scoutStatusHeight = _details.Height + ParchmentUi.Px(24f, scale);
            GUI.EndGroup();
            // Side by side, the taller paper sets the height; stacked, the scout paper's bottom
            // does.
            float contentHeight = columns
                ? Mathf.Max(investigationHeight, scoutHeight)
                : statusY + scoutHeight;
            contentHeight += margin;
            // The grid is drawn at the current content height and its measured height is then
            // added.
            if (scoutGridVisible)
            {
                _presentation.DrawScoutGrid(
                    0f, contentHeight, contentWidth, scale);
                contentHeight += _presentation.MeasureScoutGrid(
                    contentWidth, scale);
            }
            // Saved for the next frame's scroll content size.
            _detailHeight = contentHeight;
            GuildBoardScroll.End();
            // Drawn last so the tooltip lies over the papers and the grid.
            DrawTooltip(scale);
        }

        /// <summary>
        /// Draws GUI.tooltip in a parchment box near the cursor, only during Repaint, so layout and
        /// input events return early. Width is fixed at 240 design units and height follows the
        /// wrapped text plus padding. The x position is pulled left so the box never extends past
        /// the right edge of the screen.
        /// </summary>
        private static void DrawTooltip(float scale)
        {
            string text = GUI.tooltip;
            if (string.IsNullOrEmpty(text)
                || Event.current.type != EventType.Repaint)
            {
                return;
            }
            float width = ParchmentUi.Px(240f, scale);
            float padding = ParchmentUi.Px(6f, scale);
            float height = ParchmentUi.Height(text, ParchmentText.Soft, scale,
                width - padding * 2f) + padding * 2f;
            Vector2 mouse = Event.current.mousePosition;
            Rect rect = new Rect(
                Mathf.Min(mouse.x + ParchmentUi.Px(14f, scale),
                    Screen.width - width),
                mouse.y + ParchmentUi.Px(14f, scale), width, height);
            // Flip the tooltip above the cursor when it would leave
            // the bottom of the screen.
            if (rect.yMax > Screen.height)
            {
                // The flipped box ends one padding above the cursor.
                rect.y = mouse.y - height - padding;
            }
            ParchmentUi.Box(rect, ParchmentPalette.Sheet, ParchmentPalette.SheetBorder, ParchmentUi.Line(scale),
                ParchmentUi.Px(3f, scale));
            ParchmentUi.Write(new Rect(rect.x + padding, rect.y + padding,
                width - padding * 2f, height - padding * 2f), text,
                ParchmentText.Soft, scale, TextAnchor.UpperLeft, true);
        }

        /// <summary>
        /// Bounty tab: a list of visible bounties on the left with rank badge and name, and the
        /// selected bounty's wanted detail on the right. List width is the smaller of 250 design
        /// units and 34% of the panel.
        /// </summary>
        private void DrawBounties(Rect panel, float scale)
        {
            IReadOnlyList<GuildBountyDefinition> definitions =
                _visibleBounties;
            if (definitions.Count == 0)
            {
                ParchmentUi.Write(ParchmentUi.Sheet(panel, scale),
                    GuildUiText.Get("guild_bounty_no_matching"), ParchmentText.Soft,
                    scale, TextAnchor.MiddleCenter);
                return;
            }
            // The clamp keeps the index valid after the list shrinks, for example after an accept
            // or a state change.
            _selected = Mathf.Clamp(_selected, 0,
                definitions.Count - 1);

            float gap = ParchmentUi.Px(10f, scale);
            float rowHeight = ParchmentUi.Px(48f, scale);
            float listWidth = Mathf.Min(ParchmentUi.Px(250f, scale),
                panel.width * 0.34f);
            Rect list = new Rect(panel.x, panel.y, listWidth,
                panel.height);
            Rect listBody = ParchmentUi.List(list, scale);
            float rowGap = ParchmentUi.Px(6f, scale);
            // Rows are separated by gaps, with none after the last. Three rows of 48 with gaps of
            // 6 give 3 × 54 − 6 = 156 design units.
            float contentHeight =
                definitions.Count * (rowHeight + rowGap) - rowGap;
            float contentWidth = listBody.width - ParchmentUi.Px(14f, scale);
            _listScroll = GuildBoardScroll.Begin(listBody, _listScroll,
                new Rect(0f, 0f, contentWidth, contentHeight), scale,
                true);
            for (int i = 0; i < definitions.Count; i++)
            {
                GuildBountyDefinition definition = definitions[i];
                Rect row = new Rect(0f, i * (rowHeight + rowGap),
                    contentWidth, rowHeight);
                ParchmentUi.Box(row, i == _selected
                    ? ParchmentPalette.SelectedRow : ParchmentPalette.List, ParchmentPalette.WoodBorder, scale,
                    ParchmentUi.Px(3f, scale));
                float padding = ParchmentUi.Px(6f, scale);
                Rect inside = new Rect(row.x + padding, row.y + padding,
                    row.width - padding * 2f, row.height - padding * 2f);
                float rankWidth = ParchmentUi.Px(36f, scale);
                GuildServiceArt.DrawRank(
                    new Rect(inside.x, inside.y, rankWidth,
                        inside.height),
                    definition.RequiredRank, scale);
                ParchmentUi.Write(new Rect(
                        inside.x + rankWidth, inside.y,
                        inside.width - rankWidth, inside.height),
                    _bountyText[definition].Name, ParchmentText.Wood, scale,
                    TextAnchor.MiddleLeft, true);
                // Selecting a different row also sends the detail scroll back to the top.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)
                    && _selected != i)
                {
                    _selected = i;
                    _detailScroll = Vector2.zero;
                }
            }
            GuildBoardScroll.End();

            Rect detailPanel = new Rect(
                list.xMax + gap, panel.y,
                panel.xMax - list.xMax - gap, panel.height);
            Rect sheet = ParchmentUi.Sheet(detailPanel, scale);
            // The index is within range because of the early return on an empty list and the clamp
            // above.
            DrawWantedDetail(sheet, definitions[_selected], scale);
        }

        /// <summary>
        /// Lays out a summary, a rule, the description and one action row inside a scroll view. A
        /// measuring call of DrawBountySummary (draw false) runs before the scroll begins, because
        /// the content height must be known first. The same call with draw true then paints at
        /// those sizes.
        /// </summary>
        private void DrawWantedDetail(Rect sheet,
            GuildBountyDefinition def, float s)
        {
            BountyText text = _bountyText[def];
            float gap = ParchmentUi.Px(8f, s);
            float contentWidth = sheet.width - ParchmentUi.Px(14f, s);
            float summaryHeight = DrawBountySummary(def, contentWidth, s,
                false, false) + gap;
            float descHeight = ParchmentUi.Height(text.Description,
                ParchmentText.Sheet, s, contentWidth);
            float actionY = summaryHeight + descHeight + gap;
            float actionH = ParchmentUi.Px(44f, s);
            float contentHeight = actionY + actionH;

            _detailScroll = GuildBoardScroll.Begin(sheet, _detailScroll,
                new Rect(0f, 0f, contentWidth, contentHeight), s, false);
            DrawBountySummary(def, contentWidth, s, false, true);
            // The rule sits half a gap above the description, inside the gap added to
            // summaryHeight.
            ParchmentUi.Fill(new Rect(0f, summaryHeight - gap * 0.5f,
                contentWidth, ParchmentUi.Line(s)), ParchmentPalette.Rule);
            ParchmentUi.Write(new Rect(0f, summaryHeight, contentWidth,
                    descHeight), text.Description, ParchmentText.Sheet, s,
                TextAnchor.UpperLeft, true);
            Player player = Player.m_localPlayer;

            Rect action = new Rect(0f, actionY, contentWidth, actionH);
            // The action gets the cached active id and the presentation's guild rank as the player
            // rank.
            DrawBountyAction(action, def, player,
                _cachedActiveBountyId, _presentation.GuildRank, s);
            GuildBoardScroll.End();
        }

        /// <summary>
        /// Measures, and when draw is true also paints, the bounty summary. The portrait sits at
        /// the left, with the name, the title and three fact lines (biome, reward, points) to its
        /// right and the rank badge under it. The returned height is the same either way, so
        /// callers can measure before they draw.
        /// </summary>
        private float DrawBountySummary(GuildBountyDefinition def,
            float width, float s, bool defeated, bool draw)
        {
            BountyText text = _bountyText[def];
            float gap = ParchmentUi.Px(8f, s);
            float lineHeight = ParchmentUi.Px(20f, s);
            float portrait = ParchmentUi.Px(82f, s);
            float left = portrait + gap;
            float textWidth = width - left;
            float nameHeight = Mathf.Max(lineHeight,
                ParchmentUi.Height(text.Name, ParchmentText.SheetTitle, s, textWidth));
            float titleHeight = Mathf.Max(lineHeight,
                ParchmentUi.Height(text.Title, ParchmentText.Soft, s, textWidth));
            float textHeight = nameHeight + titleHeight + gap;
            float total = Mathf.Max(portrait + lineHeight,
                textHeight + lineHeight * 3f);
            if (!draw)
            {
                return total;
            }
            GuildBoardArt.DrawPortrait(
                new Rect(0f, 0f, portrait, portrait),
                def.PortraitIndex, defeated);
            ParchmentUi.Write(new Rect(left, 0f, textWidth, nameHeight),
                text.Name, ParchmentText.SheetTitle, s, TextAnchor.UpperLeft, true);
            ParchmentUi.Write(new Rect(left, nameHeight, textWidth, titleHeight),
                text.Title, ParchmentText.Soft, s, TextAnchor.UpperLeft, true);
            DrawWantedFact(left, textHeight, textWidth, lineHeight,
                text.Biome, CommonUiIcon.Location, s);
            DrawWantedFact(left, textHeight + lineHeight, textWidth,
                lineHeight, text.Reward, CommonUiIcon.Coins, s);
            // The points line is indented by one line height to align with the fact texts, but it
            // has no icon.
            ParchmentUi.Write(new Rect(left + lineHeight, textHeight + lineHeight * 2f,
                textWidth - lineHeight, lineHeight), text.Points,
                ParchmentText.Soft, s, TextAnchor.MiddleLeft);
            GuildServiceArt.DrawRank(
                new Rect(0f, portrait, portrait, lineHeight),
                def.RequiredRank, s);
            return total;
        }

        /// <summary>
        /// Centers the icon vertically in the line and starts the text one line height to the right
        /// of x.
        /// </summary>
        private static void DrawWantedFact(float x, float y, float width,
            float line, string text, CommonUiIcon icon, float scale)
        {
            float size = ParchmentUi.Px(16f, scale);
            CommonUiIcons.Draw(new Rect(x, y + (line - size) * 0.5f,
                size, size), icon);
            ParchmentUi.Write(new Rect(x + line, y, width - line, line), text,
                ParchmentText.Sheet, scale, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Shows a rank warning when the bounty is not active and CanHunt refuses. Otherwise it
        /// shows one centered button: track for the active bounty, accept for others. The button is
        /// greyed out while a different bounty is active.
        /// </summary>
        private void DrawBountyAction(Rect action,
            GuildBountyDefinition def, Player p, string activeId,
            int playerRank, float s)
        {
            bool active = string.Equals(def.Id, activeId,
                StringComparison.OrdinalIgnoreCase);
            bool canHunt =
                GuildBountyManager.CanHunt(p, def, playerRank);
            bool otherActive = !string.IsNullOrEmpty(activeId)
                && !active;
            BountyText text = _bountyText[def];
            float x = action.x;
            float y = action.y;
            float width = action.width;
            float icon = ParchmentUi.Px(16f, s);
            if (!active && !canHunt)
            {
                CommonUiIcons.Draw(
                    new Rect(x, y + ParchmentUi.Px(4f, s), icon, icon),
                    CommonUiIcon.Warning);
                // NeedRank is indexed by the player rank clamped to 0..6, picking the string built
                // for that letter.
                ParchmentUi.Write(
                    new Rect(x + icon + ParchmentUi.Px(4f, s), y,
                        width - icon - ParchmentUi.Px(4f, s), action.height),
                    text.NeedRank[Mathf.Clamp(playerRank, 0, 6)],
                    ParchmentText.Warning, s, TextAnchor.MiddleLeft, true);
                return;
            }
            string label = GuildUiText.Get(active
                ? "guild_bounties_rastrear"
                : "guild_bounties_aceptar");
            CommonUiIcon buttonIcon = active
                ? CommonUiIcon.Location
                : CommonUiIcon.Contract;
            float buttonWidth = Mathf.Min(width,
                ParchmentUi.ButtonWidth(label, s, buttonIcon));
            Rect buttonRect = new Rect(action.center.x - buttonWidth * 0.5f,
                y, buttonWidth, Mathf.Min(action.height, ParchmentUi.Px(26f, s)));
            // GUI.enabled is saved and restored, so only this button is affected and a GUI that
            // was already disabled stays disabled.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !otherActive;
            bool clicked = ParchmentUi.Button(buttonRect, label, s, buttonIcon);
            GUI.enabled = wasEnabled;
            if (clicked)
            {
                if (active)
                {
                    // The window closes before TrackBounty runs.
                    Close(FocusCloseReason.UserDismissed);
                    GuildBountyManager.TrackBounty(p, def.Id);
                }
                else if (GuildBountyManager.AcceptBounty(p, def.Id,
                             playerRank))
                {
                    // After a successful accept the window switches to the contracts tab.
                    // ResetSelection runs before the selection is set, because it would put the
                    // selection back to 0.
                    RefreshBountyState(p);
                    _tab = 1;
                    ResetSelection();
                    // The accepted job is a contract now; show it
                    // instead of whatever paper happened to be at
                    // this position in the board.
                    _selected = _presentation.ContractCount;
                }
            }
        }

        /// <summary>
        /// Returns E to S for ranks 1 to 6 and F for any other value, including 0 and negatives,
        /// the same letters RankLetters holds at indexes 0..6.
        /// </summary>
        private static string RankLetter(int rank)
        {
            switch (rank)
            {
                case 1:
                    return "E";
                case 2:
                    return "D";
                case 3:
                    return "C";
                case 4:
                    return "B";
                case 5:
                    return "A";
                case 6:
                    return "S";
                default:
                    return "F";
            }
        }

        /// <summary>
        /// Preloads art and builds labels before the first Open. _bountyDefinitions is still empty
        /// at this point, so only the text entries are created from the catalog.
        /// </summary>
        private void Awake()
        {
            CommonUiIcons.Preload();
            GuildBoardArt.Preload();
            GuildServiceArt.Preload();
            RefreshLabels();
            LoadIcon();
        }

        /// <summary>
        /// Records the revision first, then rebuilds the bounty text along with the tab, footer and
        /// empty-state labels.
        /// </summary>
        private void RefreshLabels()
        {
            _languageRevision = GuildUiText.Revision;
            RefreshBountyText();
            _title = GuildUiText.Get("guild_ui_title");
            _offers = GuildUiText.Get("guild_board_tab_missions");
            _contracts = GuildUiText.Get("guild_board_tab_contracts");
            _expeditions = GuildUiText.Get("guild_board_tab_expeditions");
            _bounties = GuildUiText.Get("guild_bounties_title");
            _ranking = GuildUiText.Get("guild_ranking_title");
            _news = GuildUiText.Get("guild_news_title");
            _postings = GuildUiText.Get("post_tab");
            _back = GuildUiText.Get("guild_ui_back");
            _hint = GuildUiText.Get("guild_ui_hint");
            _empty = GuildUiText.Get("guild_journal_no_contracts");
            _emptyOffers = GuildUiText.Get("guild_journal_no_local_offers");
            _refreshMessage = GuildUiText.Get(
                "guild_journal_board_refresh_required");
        }

        /// <summary>
        /// Loads the header icon from an embedded resource. A missing resource leaves _icon null,
        /// and the header is then drawn with no icon. The 2x2 texture is only a starting size that
        /// LoadImage replaces with the image's own size. A failed decode destroys the texture and
        /// clears the field.
        /// </summary>
        private void LoadIcon()
        {
            using (Stream stream = ModuleResources.Open(
                       typeof(GuildMissionBoardWindow).Assembly,
                       "UI/ventana_tablon.png"))
            {
                if (stream == null)
                {
                    return;
                }
                using (MemoryStream image = new MemoryStream())
                {
                    // The image is copied into memory because LoadImage takes a byte array.
                    stream.CopyTo(image);
                    _icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!_icon.LoadImage(image.ToArray()))
                    {
                        Destroy(_icon);
                        _icon = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without changing anything when the player, board, presentation or focus
        /// service is missing. Otherwise it binds the board and presentation, records the player
        /// ID, and rebuilds bounty data in the order the indexers need. First the catalog is
        /// copied, then text entries are made, then state is read, which also builds the visible
        /// list. It starts on tab 0 and acquires focus, and without an active token it closes at
        /// once and returns false.
        /// </summary>
        internal bool Open(Player player, Transform board,
            GuildMissionPresentation presentation)
        {
            if (player == null || board == null || presentation == null
                || !MTFoundationPlugin.TryGetFocus(
                    out IFocusService service))
            {
                return false;
            }

            _board = board;
            _presentation = presentation;
            _playerId = player.GetPlayerID();
            CacheBountyDefinitions();
            RefreshBountyText();
            RefreshBountyState(player);
            _tab = 0;
            _postingBoard.Prepare(player);
            ResetSelection();
            _focus = service.Acquire(this);
            _open = _focus != null && _focus.IsActive;
            if (!_open)
            {
                Close(FocusCloseReason.PluginDisabled);
            }
            return _open;
        }

        /// <summary>
        /// Can run more than once, since the focus and presentation steps use null-conditional
        /// calls. Returns the scroll lease, disposes focus and clears the presentation's board
        /// context before dropping it.
        /// </summary>
        public void Close(FocusCloseReason reason)
        {
            _open = false;
            GuildBoardScroll.Release();
            _focus?.Dispose();
            _focus = null;
            _board = null;
            _presentation?.ClearBoardContext();
            _presentation = null;
        }

        /// <summary>
        /// Disabling the component closes the window so focus is not left held.
        /// </summary>
        private void OnDisable()
        {
            Close(FocusCloseReason.PluginDisabled);
        }

        /// <summary>
        /// Besides closing, frees the icon texture and releases shared art and scroll resources.
        /// </summary>
        private void OnDestroy()
        {
            Close(FocusCloseReason.PluginDisabled);
            if (_icon != null)
            {
                Destroy(_icon);
            }
            GuildBoardArt.Release();
            GuildServiceArt.Release();
            GuildBoardScroll.Release();
        }

        /// <summary>
        /// Runs every frame while open. It keeps the posting board prepared on tab 6, rebuilds
        /// labels on a language change, and refreshes the live board and bounty state. It then
        /// closes the window when the player is gone, dead or a different player, is farther than
        /// MaximumDistance from the board, or when the inventory, menu or console is visible.
        /// </summary>
        private void Update()
        {
            if (!_open)
            {
                return;
            }
            if (_tab == 6)
            {
                _postingBoard.Prepare(Player.m_localPlayer);
            }
            if (_languageRevision != GuildUiText.Revision)
            {
                RefreshLabels();
            }

            Player player = Player.m_localPlayer;
            _presentation?.RefreshLiveBoard();
            RefreshBountyState(player);
            if (player == null || player.IsDead()
                || player.GetPlayerID() != _playerId || _board == null
                || (player.transform.position - _board.position)
                    .sqrMagnitude > MaximumDistance * MaximumDistance
                || InventoryGui.IsVisible() || Menu.IsVisible()
                || Console.IsVisible())
            {
                Close(FocusCloseReason.UserDismissed);
            }
        }

        private void ResetSelection()
        {
            // Each tab walks a different journal, so a row lent by
            // the outgoing one is the wrong owner on the next.
            GuildBoardScroll.Release();
            // Along with the scroll release, clears the selection, abandon prompt, posting board
            // state, both scroll positions and the measured detail height, so the next page starts
            // at its top.
            _selected = 0;
            _confirmAbandonBounty = null;
            _postingBoard.Reset();
            _listScroll = Vector2.zero;
            _detailScroll = Vector2.zero;
            _detailHeight = 0f;
        }

        /// <summary>
        /// Draws the window at GUI depth -50 and restores the previous depth in finally, even if a
        /// page throws. Each frame it draws the header, the tab row, the page for the current tab,
        /// a switch to tab 1 if the presentation reports an accepted contract, and the footer. The
        /// footer holds the back button, status line and hint.
        /// </summary>
        private void OnGUI()
        {
            if (!_open || _presentation == null)
            {
                return;
            }
            // A true result skips drawing for this event.
            if (MTFoundationPlugin.HandleWindowEscapeEvent())
            {
                return;
            }
            int previousDepth = GUI.depth;
            try
            {
                GUI.depth = -50;
                float designWidth = ParchmentUi.Px(Width, 1f);
                float designHeight = ParchmentUi.Px(Height, 1f);
                float scale = ParchmentUi.Scale(designWidth, designHeight);
                Rect sheet = ParchmentUi.Window(ParchmentUi.Centered(designWidth,
                    designHeight, scale), scale);
                float y = sheet.y + ParchmentUi.Header(sheet, scale, _icon,
                    _title, null);
                float x = sheet.x + ParchmentUi.Px(6f, scale);
                // previousTab starts as the current tab and ends as the tab clicked in this event,
                // if any. Later tabs in the row win when more than one reports a click.
                int previousTab = _tab;
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _offers,
                        _tab == 0, scale, CommonUiIcon.Contract))
                {
                    previousTab = 0;
                }
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _contracts,
                        _tab == 1, scale, CommonUiIcon.Backpack))
                {
                    previousTab = 1;
                }
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _expeditions,
                        _tab == 2, scale, CommonUiIcon.Calendar))
                {
                    previousTab = 2;
                }
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _bounties,
                        _tab == 3, scale, CommonUiIcon.Fight))
                {
                    previousTab = 3;
                }
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _ranking,
                        _tab == 4, scale, CommonUiIcon.Rank))
                {
                    previousTab = 4;
                }
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _news,
                        _tab == 5, scale, CommonUiIcon.News))
                {
                    previousTab = 5;
                }
                if (ParchmentUi.WrappedTab(ref x, ref y, sheet, _postings,
                        _tab == 6, scale, CommonUiIcon.Mail))
                {
                    previousTab = 6;
                }
                // A tab change resets the selection, because indexes and scroll positions belong
                // to the previous page.
                if (previousTab != _tab)
                {
                    _tab = previousTab;
                    ResetSelection();
                }

                y += ParchmentUi.Px(25f, scale) - ParchmentUi.Line(scale);
                // Footer height in design units, reserved below the body for the back button,
                // status and hint.
                const float footerHeight = 66f;
                Rect body = ParchmentUi.Panel(new Rect(sheet.x, y, sheet.width,
                    sheet.yMax - y - ParchmentUi.Px(footerHeight, scale)), scale);
                if (_tab == 0 || _tab == 1)
                {
                    DrawContracts(body, scale);
                }
                else if (_tab == 3)
                {
                    DrawBounties(body, scale);
                }
                else if (_tab == 4)
                {
                    DrawRanking(body, scale);
                }
                else if (_tab == 5)
                {
                    DrawNews(body, scale);
                }
                else if (_tab == 2)
                {
                    DrawExpeditions(body, scale);
                }
                else
                {
                    _postingBoard.Draw(body, scale, _playerId,
                        _presentation);
                }
                // Rechecked because a button on the page may have closed the window.
                if (!_open || _presentation == null)
                {
                    // The page just drawn may have closed the window.
                    return;
                }
                // An index of 0 or more means a contract was accepted during drawing. The window
                // moves to tab 1 and selects it after the reset.
                int acceptedContract =
                    _presentation.TakeAcceptedContractIndex();
                if (acceptedContract >= 0)
                {
                    _tab = 1;
                    ResetSelection();
                    _selected = acceptedContract;
                }

                // The back button sits at the right of the footer;
                // the status message fills the space left of it.
                float buttonY = sheet.yMax - ParchmentUi.Px(footerHeight, scale)
                    + ParchmentUi.Px(8f, scale);
                float rightX = sheet.xMax;
                // ButtonRight moves rightX to the button's left edge, which then bounds the status
                // text.
                if (ParchmentUi.ButtonRight(ref rightX, buttonY, _back, scale,
                        CommonUiIcon.Back))
                {
                    Close(FocusCloseReason.UserDismissed);
                    return;
                }
                // Shows the refresh-required message while the board needs refreshing, otherwise
                // the presentation's feedback.
                ParchmentUi.Write(new Rect(
                        sheet.x,
                        buttonY,
                        rightX - sheet.x,
                        ParchmentUi.Px(30f, scale)),
                    _presentation.BoardNeedsRefresh ? _refreshMessage
                        : _presentation.Feedback, ParchmentText.Wood, scale,
                    TextAnchor.MiddleLeft, true);
                ParchmentUi.Write(new Rect(sheet.x, sheet.yMax - ParchmentUi.Px(16f, scale),
                        sheet.width, ParchmentUi.Px(16f, scale)), _hint, ParchmentText.Footer,
                    scale, TextAnchor.MiddleCenter);
            }
            finally
            {
                GUI.depth = previousDepth;
            }
        }

        /// <summary>
        /// Seven letters indexed 0..6; every caller clamps its index into that range.
        /// </summary>
        private static readonly string[] RankLetters =
        {
            "F", "E", "D", "C", "B", "A", "S"
        };

        /// <summary>
        /// Shows offers (tab 0) or contracts (tab 1) as papers, with a detail sheet to the right.
        /// In tab 1 bounty papers follow the presentation's contracts. With 3 contracts and 2
        /// bounty papers there are 5 papers, and papers 3 and 4 are bounty papers 0 and 1.
        /// </summary>
        private void DrawContracts(Rect panel, float scale)
        {
            float gap = ParchmentUi.Px(10f, scale);
            float paperWidth = ParchmentUi.Px(PapersWidth, scale);
            Rect area = new Rect(panel.x, panel.y + ParchmentUi.Px(4f, scale),
                paperWidth, panel.height - ParchmentUi.Px(4f, scale));
            int papers = _tab == 0
                ? _presentation.OfferCount
                : _presentation.ContractCount;
            int bountyCount = _tab == 1 ? BountyContractCount : 0;
            int count = papers + bountyCount;
            // Becomes -1 when there are no papers. DrawDetail still runs and receives that value.
            _selected = count > 0
                ? Mathf.Clamp(_selected, 0, count - 1) : -1;
            if (count == 0)
            {
                ParchmentUi.Write(area, _tab == 0 ? _emptyOffers : _empty,
                    ParchmentText.WoodSoft, scale, TextAnchor.MiddleCenter, true);
            }
            else
            {
                DrawPapers(area, count, scale);
            }
            DrawDetail(new Rect(area.xMax + gap, panel.y,
                panel.xMax - area.xMax - gap, panel.height), scale);
        }

        /// <summary>
        /// Scroll list of tilted papers. Scrollbar width is reserved only when the papers are
        /// taller than the area.
        /// </summary>
        private void DrawPapers(Rect area, int count, float scale)
        {
            int contractOffset = _presentation.ContractCount;
            float gap = ParchmentUi.Px(8f, scale);
            float paperHeight = ParchmentUi.Px(PaperHeight, scale);
            float line = ParchmentUi.Px(16f, scale);
            // Total includes a gap after every paper, the last one too.
            float total = count * (paperHeight + gap);
            float scrollWidth = total > area.height
                ? ParchmentUi.Px(14f, scale) : 0f;
            float width = area.width - scrollWidth
                - ParchmentUi.Px(4f, scale);
            _listScroll = GuildBoardScroll.Begin(area, _listScroll,
                new Rect(0f, 0f, area.width - scrollWidth,
                    Mathf.Max(area.height, total)), scale, false);
            for (int i = 0; i < count; i++)
            {
                Rect paper = new Rect(ParchmentUi.Px(2f, scale),
                    ParchmentUi.Px(2f, scale) + i * (paperHeight + gap), width,
                    paperHeight);
                // Each Tilt is paired with Straighten on the returned matrix on every path,
                // including the bounty branch that continues early.
                Matrix4x4 matrix = ParchmentUi.Tilt(paper, i);
                Rect inside = ParchmentUi.Paper(paper, scale, i == _selected);
                if (_tab == 1 && i >= contractOffset)
                {
                    DrawBountyContractPaper(paper, inside,
                        i - contractOffset, i, scale, line);
                    ParchmentUi.Straighten(matrix);
                    continue;
                }
                // Offers and contracts share the face layout; only the chip and the coin icon
                // differ by tab.
                GuildContractFace face = _tab == 0
                    ? _presentation.OfferAt(i).Face
                    : _presentation.ContractAt(i).Face;
                float icon = ParchmentUi.Px(15f, scale);
                float y = inside.y;
                CommonUiIcons.Draw(new Rect(inside.x, y, icon, icon),
                    face.KindIcon);
                ParchmentUi.Write(
                    new Rect(inside.x + icon + ParchmentUi.Px(4f, scale), y,
                        inside.width * 0.6f, line), face.KindText,
                    ParchmentText.Soft, scale, TextAnchor.MiddleLeft);
                // Status chip drawn only for contracts, using colors chosen from the face's tone
                // and a width measured from its text plus 16 design units.
                if (_tab != 0)
                {
                    Color fill;
                    Color textColor;
                    GuildContractFace.ChipColors(face.Tone, out fill,
                        out textColor);
                    float chipWidth = ParchmentUi.Width(face.ChipText,
                            ParchmentText.SheetSmall, scale)
                        + ParchmentUi.Px(16f, scale);
                    ParchmentUi.Chip(inside.xMax - chipWidth * 0.5f,
                        y - ParchmentUi.Px(1f, scale), face.ChipText, fill,
                        textColor, scale);
                }
                y += line;
                ParchmentUi.Write(new Rect(inside.x, y, inside.width,
                        ParchmentUi.Px(20f, scale)), face.ShortTitle,
                    ParchmentText.SheetTitle, scale, TextAnchor.MiddleLeft);
                y += ParchmentUi.Px(22f, scale);
                CommonUiIcons.Draw(new Rect(inside.x, y, icon, icon),
                    CommonUiIcon.Location);
                ParchmentUi.Write(new Rect(inside.x + icon + ParchmentUi.Px(4f, scale), y,
                        inside.width * 0.55f, line), face.ZoneText,
                    ParchmentText.Soft, scale, TextAnchor.MiddleLeft);
                float detailWidth = ParchmentUi.Width(face.PaperDetail, ParchmentText.Sheet,
                    scale);
                // The coin icon appears only on offers, where the paper detail is read as a
                // reward.
                if (_tab == 0)
                {
                    CommonUiIcons.Draw(
                        new Rect(inside.xMax - detailWidth - icon
                            - ParchmentUi.Px(4f, scale), y, icon, icon),
                        CommonUiIcon.Coins);
                }
                ParchmentUi.Write(new Rect(
                        inside.xMax - detailWidth - 2f, y,
                        detailWidth + 2f, line), face.PaperDetail,
                    ParchmentText.Sheet, scale, TextAnchor.MiddleLeft);
                if (GUI.Button(paper, GUIContent.none, GUIStyle.none)
                    && _selected != i)
                {
                    _selected = i;
                    // Selecting another paper also drops any pending abandon prompt.
                    _confirmAbandonBounty = null;
                    _detailScroll = Vector2.zero;
                }
                ParchmentUi.Straighten(matrix);
            }
            GuildBoardScroll.End();
        }

        /// <summary>
        /// Routes the selected paper to its renderer. Offers and contracts go through the
        /// presentation. In tab 1, indexes at or past ContractCount go to the bounty detail with
        /// ContractCount subtracted. The measured height is kept for the next frame's scroll size.
        /// </summary>
        private void DrawDetail(Rect panel, float scale)
        {
            Rect sheet = ParchmentUi.Sheet(panel, scale);
            float contentWidth = sheet.width - ParchmentUi.Px(14f, scale);
            Rect content = new Rect(0f, 0f, contentWidth,
                Mathf.Max(sheet.height, _detailHeight));
            _detailScroll = GuildBoardScroll.Begin(sheet,
                _detailScroll, content, scale, false);
            _details.Reset(_playerId, contentWidth, scale);
            if (_tab == 0)
            {
                _presentation.RenderBoardOffer(_details, _selected);
            }
            else if (_tab == 1 && _selected >= _presentation.ContractCount)
            {
                DrawBountyContractDetail(_details,
                    _selected - _presentation.ContractCount);
            }
            else if (_tab == 1)
            {
                _presentation.RenderBoardContract(_details, _selected);
            }
            else if (_tab == 6)
            {
                _presentation.RenderBoardPostings(_details);
            }
            _detailHeight = _details.Height;
            GuildBoardScroll.End();
        }

        /// <summary>
        /// Lists active news items with title and date and shows the selected article on the right.
        /// An empty list shows a centered message instead. Each row takes 86 design units, with the
        /// last 6 left blank as spacing.
        /// </summary>
        private void DrawNews(Rect panel, float s)
        {
            IReadOnlyList<GuildNewsManager.GuildNewsItem> articles =
                GuildNewsManager.GetActiveNews();
            if (articles.Count == 0)
            {
                ParchmentUi.Write(panel, GuildUiText.Get("guild_news_empty"),
                    ParchmentText.WoodSoft, s, TextAnchor.MiddleCenter, true);
                return;
            }

            float gap = ParchmentUi.Px(10f, s);
            float rowHeight = ParchmentUi.Px(86f, s);
            float listWidth = Mathf.Min(ParchmentUi.Px(250f, s), panel.width * 0.34f);
            Rect list = new Rect(panel.x, panel.y, listWidth, panel.height);
            Rect detailPanel = new Rect(list.xMax + gap, panel.y,
                panel.width - listWidth - gap, panel.height);
            // Clamped every frame because the active news list can shrink while the window is
            // open.
            _selected = Mathf.Clamp(_selected, 0, articles.Count - 1);

            Rect listBody = ParchmentUi.List(list, s);
            float contentWidth = listBody.width - ParchmentUi.Px(14f, s);
            _listScroll = GuildBoardScroll.Begin(listBody, _listScroll,
                new Rect(0f, 0f, contentWidth,
                    Mathf.Max(listBody.height,
                        articles.Count * rowHeight)), s, true);
            for (int i = 0; i < articles.Count; i++)
            {
                Rect row = new Rect(0f, i * rowHeight, contentWidth,
                    rowHeight - ParchmentUi.Px(6f, s));
                ParchmentUi.Box(row, i == _selected ? ParchmentPalette.SelectedRow : ParchmentPalette.List,
                    ParchmentPalette.WoodBorder, s, ParchmentUi.Px(3f, s));
                GuildServiceArt.Draw(new Rect(
                    ParchmentUi.Px(5f, s), row.y + ParchmentUi.Px(7f, s),
                    ParchmentUi.Px(22f, s), ParchmentUi.Px(22f, s)), GuildServiceIcon.News);
                ParchmentUi.Write(new Rect(
                        ParchmentUi.Px(32f, s), row.y + ParchmentUi.Px(5f, s),
                        contentWidth - ParchmentUi.Px(38f, s), ParchmentUi.Px(40f, s)),
                    articles[i].Title, ParchmentText.Wood, s,
                    TextAnchor.UpperLeft, true);
                ParchmentUi.Write(new Rect(
                        ParchmentUi.Px(8f, s), row.y + ParchmentUi.Px(49f, s),
                        contentWidth - ParchmentUi.Px(16f, s), ParchmentUi.Px(20f, s)),
                    articles[i].DateText, ParchmentText.WoodSoft, s,
                    TextAnchor.MiddleLeft);
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)
                    && _selected != i)
                {
                    _selected = i;
                    _detailScroll = Vector2.zero;
                }
            }
            GuildBoardScroll.End();
            DrawNewsArticle(detailPanel, articles[_selected], s);
        }

        /// <summary>
        /// Article text in a scroll view. A strip under the scroll is reserved for the map button
        /// only when the item has a location.
        /// </summary>
        private void DrawNewsArticle(Rect panel,
            GuildNewsManager.GuildNewsItem item, float s)
        {
            Rect sheet = ParchmentUi.Sheet(panel, s);
            float actionHeight = item.HasLocation ? ParchmentUi.Px(36f, s) : 0f;
            Rect scroll = new Rect(sheet.x, sheet.y, sheet.width,
                sheet.height - actionHeight);
            float contentWidth = scroll.width - ParchmentUi.Px(14f, s);
            _detailScroll = GuildBoardScroll.Begin(scroll, _detailScroll,
                new Rect(0f, 0f, contentWidth,
                    Mathf.Max(scroll.height, _detailHeight)), s, false);
            _details.Reset(_playerId, contentWidth, s);
            _details.DrawTitle(item.Title);
            _details.DrawParagraph(item.Author);
            _details.DrawStat(item.DateText, item.ExpiryText);
            _details.DrawSpace((8f));
            _details.DrawParagraph(item.FullText);
            _detailHeight = _details.Height;
            GuildBoardScroll.End();

            if (item.HasLocation)
            {
                string label = GuildUiText.Get("guild_news_map");
                float buttonWidth = ParchmentUi.ButtonWidth(label, s) + ParchmentUi.Px(24f, s);
                if (GuildServiceArt.Button(
                        new Rect(sheet.xMax - buttonWidth,
                            sheet.yMax - ParchmentUi.Px(30f, s), buttonWidth,
                            ParchmentUi.Px(28f, s)), label, s,
                        GuildServiceIcon.Map))
                {
                    // The location is copied before Close, then the map is shown.
                    Vector3 location = item.Location;
                    Close(FocusCloseReason.UserDismissed);
                    GuildNewsManager.ShowOnMap(location);
                }
            }
        }

        /// <summary>
        /// Draws a subtitle, a personal line with the rank badge, the column headings, and then up
        /// to 20 entries. When the player's position lies beyond those, an ellipsis row and the
        /// player's own row follow.
        /// </summary>
        private void DrawRanking(Rect panel, float scale)
        {
            Rect sheet = ParchmentUi.Sheet(panel, scale);
            Player player = Player.m_localPlayer;
            int rankPoints = _presentation != null
                ? _presentation.RankPoints : 0;
            int guildRank = _presentation != null
                ? _presentation.GuildRank : 0;
            int playerKills = 0;
            // Kill count comes from the player's custom data. A missing or unparsable value leaves
            // it at 0.
            if (player != null && player.m_customData != null
                && player.m_customData.TryGetValue(
                    "mt_guild_player_kills", out string killsRaw))
            {
                int.TryParse(killsRaw, out playerKills);
            }
            IReadOnlyList<GuildRankingEntry> entries =
                GuildRankingManager.GetCombinedRanking(
                    player, rankPoints, guildRank, playerKills);
            int playerPosition =
                GuildRankingManager.FindPlayerPosition(player, entries);
            float y = sheet.y;
            ParchmentUi.Write(new Rect(sheet.x, y, sheet.width, ParchmentUi.Px(16f, scale)),
                GuildUiText.Get("guild_ranking_subtitle"), ParchmentText.Soft,
                scale, TextAnchor.MiddleCenter);
            y += ParchmentUi.Px(22f, scale);
            GuildServiceArt.DrawRank(new Rect(sheet.x, y,
                ParchmentUi.Px(62f, scale), ParchmentUi.Px(32f, scale)), guildRank, scale);
            ParchmentUi.Write(new Rect(sheet.x + ParchmentUi.Px(68f, scale), y,
                    sheet.width - ParchmentUi.Px(68f, scale), ParchmentUi.Px(32f, scale)),
                PersonalLine(guildRank, rankPoints, playerPosition),
                ParchmentText.Sheet, scale, TextAnchor.MiddleLeft);
            y += ParchmentUi.Px(38f, scale);

            float rowHeight = ParchmentUi.Px(28f, scale);
            DrawRankingRow(new Rect(sheet.x, y, sheet.width, rowHeight),
                null, 0, false, scale);
            y += rowHeight;
            Rect tableArea = new Rect(sheet.x, y, sheet.width,
                sheet.yMax - y);
            // Example: with 35 entries and the player at position 27, 20 entries show and rowTotal
            // is 22. The ellipsis fills row 20 and the player's entry fills row 21.
            int visibleTop = Mathf.Min(20, entries.Count);
            int rowTotal = visibleTop + (playerPosition > visibleTop
                ? 2 : 0);
            float total = rowTotal * rowHeight;
            // Leaves room for a scrollbar only when the rows overflow the table area.
            float contentWidth = total > tableArea.height
                ? tableArea.width - ParchmentUi.Px(14f, scale)
                : tableArea.width;
            _listScroll = GuildBoardScroll.Begin(tableArea,
                _listScroll, new Rect(0f, 0f, contentWidth,
                    Mathf.Max(tableArea.height, total)), scale, false);
            for (int index = 0; index < visibleTop; index++)
            {
                GuildRankingEntry entry = entries[index];
                DrawRankingRow(new Rect(0f, index * rowHeight,
                        contentWidth, rowHeight), entry, index + 1,
                    index + 1 == playerPosition, scale);
            }
            // The upper-bound check keeps entries[playerPosition - 1] inside the list.
            if (playerPosition > visibleTop
                && playerPosition <= entries.Count)
            {
                ParchmentUi.Write(new Rect(0f, visibleTop * rowHeight,
                        contentWidth, rowHeight), "⋯", ParchmentText.Soft, scale,
                    TextAnchor.MiddleCenter);
                GuildRankingEntry entry = entries[playerPosition - 1];
                DrawRankingRow(new Rect(0f, (visibleTop + 1) * rowHeight,
                        contentWidth, rowHeight), entry, playerPosition,
                    true, scale);
            }
            GuildBoardScroll.End();
        }

        /// <summary>
        /// Caches the formatted personal ranking line, keyed on rank, points, position and language
        /// revision, so repeated OnGUI calls reuse one string. At rank 6 or above the target equals
        /// the current points. Below that it is the requirement of the next rank, so rank 2 uses
        /// PointsRequiredForRank(3).
        /// </summary>
        private string PersonalLine(int rank, int points, int position)
        {
            if (rank == _personalRank && points == _personalPoints
                && position == _personalPosition
                && _personalRevision == GuildUiText.Revision)
            {
                return _personalLine;
            }
            _personalRank = rank;
            _personalPoints = points;
            _personalPosition = position;
            _personalRevision = GuildUiText.Revision;
            int next = rank >= 6
                ? points
                : GuildRankProgressionRules.PointsRequiredForRank(
                    rank + 1);
            _personalLine = string.Format(CultureInfo.InvariantCulture,
                GuildUiText.Get("guild_ranking_personal_line"),
                RankLetters[Mathf.Clamp(rank, 0, 6)], points, next,
                position);
            return _personalLine;
        }

        /// <summary>
        /// Draws one table row, or the heading row when m is null. The player's row is highlighted
        /// and other rows with even positions get a faint stripe. After the position column, 44% of
        /// the remaining width goes to the name and the rest splits into three equal columns for
        /// rank, points and kills. With 300 left, the name gets 132 and each metric 56.
        /// </summary>
        private static void DrawRankingRow(Rect f,
            GuildRankingEntry m, int pos, bool isPlayer, float s)
        {
            bool header = m == null;
            if (isPlayer)
            {
                ParchmentUi.Fill(f, ParchmentPalette.Highlight);
            }
            else if (!header && pos % 2 == 0)
            {
                ParchmentUi.Fill(f, new Color(0.71f, 0.57f, 0.34f, 0.13f));
            }

            ParchmentText style = header ? ParchmentText.Soft : ParchmentText.Sheet;
            float padding = ParchmentUi.Px(6f, s);
            float x = f.x + padding;
            float positionWidth = ParchmentUi.Px(32f, s);
            float detailWidth = (f.width - positionWidth - padding * 2f)
                * 0.44f;
            float metric = (f.width - positionWidth - detailWidth
                - padding * 2f) / 3f;

            ParchmentUi.Write(new Rect(x, f.y, positionWidth, f.height),
                header ? "#" : m.PositionText, style, s,
                TextAnchor.MiddleLeft);
            x += positionWidth;
            ParchmentUi.Write(new Rect(x, f.y, detailWidth, f.height),
                header ? GuildUiText.Get("guild_ranking_col_nombre")
                    : m.Name, style, s, TextAnchor.MiddleLeft);
            x += detailWidth;
            if (header)
            {
                ParchmentUi.Write(new Rect(x, f.y, metric, f.height),
                    GuildUiText.Get("guild_ranking_col_rango"), style, s,
                    TextAnchor.MiddleLeft);
            }
            else
            {
                GuildServiceArt.DrawRank(new Rect(x, f.y, metric, f.height),
                    m.Rank, s);
            }
            x += metric;
            ParchmentUi.Write(new Rect(x, f.y, metric, f.height),
                header ? GuildUiText.Get("guild_ranking_col_puntos")
                    : m.PointsText, style, s, TextAnchor.MiddleRight);
            x += metric;
            ParchmentUi.Write(new Rect(x, f.y, metric, f.height),
                header ? GuildUiText.Get("guild_ranking_col_bajas")
                    : m.KillsText, style, s, TextAnchor.MiddleRight);
            ParchmentUi.Fill(new Rect(f.x, f.yMax - ParchmentUi.Line(s), f.width,
                ParchmentUi.Line(s)), ParchmentPalette.Rule);
        }

        /// <summary>
        /// Per-bounty cache of localized strings and current state. PendingGold -1 means the amount
        /// has not been read since the text was built. NeedRank holds one warning per player rank
        /// 0..6.
        /// </summary>
        private sealed class BountyText
        {
            internal string Name;
            internal string Title;
            internal string Description;
            internal string Reward;
            internal string Points;
            internal string Biome;
            internal string AutoRewardNote;
            internal string PendingGoldNote;
            internal bool Completed;
            internal int PendingGold = -1;
            internal readonly string[] NeedRank = new string[7];
        }
    }
}
