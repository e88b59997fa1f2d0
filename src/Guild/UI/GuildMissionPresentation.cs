/*
 * Builds and caches the guild's journal and notice-board views for one player, and runs the board
 * actions that change their contracts. Refresh reads the player's open contracts and rank progress
 * from the contract store and turns them into ContractView objects. SetBoardContext ties the class
 * to one board and fills OfferView objects from the mission catalog. The Render and Draw methods
 * only read these caches, except when a button is pressed. Accepting an offer, claiming a reward
 * or delivering supplies each require IsAtIssuingBoard, store a feedback text key and then call
 * Refresh again so the cached views show the new contract state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;

using PRIRONOR.Guild.Journal;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Missions.Bounties;
using PRIRONOR.Guild.Persistence;
using PRIRONOR.Guild.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Guild.UI
{
    /// <summary>
    /// Holds one player's views between frames. _player, _playerId and _isAvailable are set only by
    /// Refresh. The _board* fields are set only by SetBoardContext and RebuildBoardOffers, and
    /// cleared by ClearBoardContext, so the board fields can belong to a different player until
    /// Refresh compares the two ids.
    /// </summary>
    internal sealed class GuildMissionPresentation
    {
        /// <summary>
        /// The reward service and the supply service are both built on this one store instance in
        /// the constructor, so contract changes they make show up on the next Refresh.
        /// </summary>
        private readonly GuildMissionContractStore _store = new GuildMissionContractStore();
        private readonly GuildMissionRewardService _rewardService;
        private readonly GuildMissionSupplyService _supplyService;

        private readonly GuildScoutSection _scoutSection = new GuildScoutSection();
        private readonly GuildScoutBoardGrid _scoutGrid = new GuildScoutBoardGrid();
        private readonly GuildExpeditionJournalSection _expeditionSection;
        private readonly PRIRONOR.Guild.Postings.GuildPostingSection _postingSection = new PRIRONOR.Guild.Postings.GuildPostingSection();

        /// <summary>
        /// These arrays are reused across refreshes and grow as needed. Only the first _viewCount
        /// and _offerCount entries are live, and slots beyond those counts are set to null so stale
        /// contracts are released.
        /// </summary>
        private ContractView[] _views = Array.Empty<ContractView>();
        private OfferView[] _offerViews = Array.Empty<OfferView>();

        /// <summary>
        /// Holds a localization key rather than finished text, so Feedback follows a language
        /// change without storing the message again.
        /// </summary>
        private string _feedbackKey = string.Empty;
        /// <summary>
        /// The -1 starting values never match a real text revision or half-point total, so the
        /// first Refresh always builds the text.
        /// </summary>
        private int _textRevision = -1;
        private int _standingHalfPoints = -1;
        private string _standingProgress = string.Empty;
        private string _standingGuidance = string.Empty;
        private string _standingRankTitle = string.Empty;
        private string _standingNextTitle = string.Empty;

        private int _viewCount;
        private int _offerCount;
        /// <summary>
        /// _playerId is the player whose contracts are cached, while _boardPlayerId is the player
        /// the board context was opened for. IsAtIssuingBoard and Refresh require these two to
        /// match.
        /// </summary>
        private long _playerId;
        private long _boardPlayerId;
        private Player _player;
        private Transform _boardTransform;
        private GuildOfferContext _boardContext;
        private bool _isAvailable;
        /// <summary>
        /// Rank progress is stored in half points, so one point is 2 here. For example, 7 half
        /// points give RankPoints 3 because of integer division, while the standing text keeps the
        /// half point.
        /// </summary>
        private int _rankHalfPoints;
        private int _guildRank;
        private bool _hasHighRiskMerit;
        private bool _standingMerit;
        private int _standingRank;
        private float _standingRatio;
        private string _bountyLineId;
        private int _tab;
        private PRIRONOR.Guild.Missions.GuildAscentState _ascent;

        internal bool BoardAtIssuing { get { return IsAtIssuingBoard(); } }
        internal Player BoardPlayer { get { return _player; } }
        internal int ContractCount { get { return _viewCount; } }
        internal int OfferCount { get { return _offerCount; } }
        /// <summary>
        /// Integer division drops a trailing half point: 7 half points report 3.
        /// </summary>
        internal int RankPoints { get { return _rankHalfPoints / 2; } }
        internal int GuildRank { get { return _guildRank; } }
        internal ContractView ContractAt(int index)
        {
            // Returns null for any index outside the live range, and the render methods treat null
            // as "nothing to show".
            if (index < 0 || index >= _viewCount) { return null; }
            return _views[index];
        }

        internal OfferView OfferAt(int index)
        {
            if (index < 0 || index >= _offerCount) { return null; }
            return _offerViews[index];
        }
        internal string Feedback { get { return string.IsNullOrEmpty(_feedbackKey) ? string.Empty : GuildUiText.Get(_feedbackKey); } }
        /// <summary>
        /// True when the world calendar has moved to a different day than the one the board's
        /// offers were built for. Without a board context, or when no calendar service is
        /// available, it stays false.
        /// </summary>
        internal bool BoardNeedsRefresh
        {
            get
            {
                IWorldCalendarService calendar;
                return _boardContext != null && MTFoundationPlugin.TryGetWorldCalendar(out calendar) && calendar.CurrentDate.Day != _boardContext.WorldDay;
            }
        }

        internal void RenderBoardContract(IJournalContext context, int index)
        {
            ContractView view = ContractAt(index);
            // Board rendering always allows operations, so this path can show the deliver and
            // claim buttons.
            if (view != null) { DrawContract(context, view, true); } else { context.DrawParagraph(GuildUiText.Get("guild_journal_no_contracts")); }
        }

        private void DrawContract(IJournalContext context, ContractView view, bool allowOperations)
        {
            // Board detail contexts get their own layout through DrawBoardContract. Contexts that
            // support checklists get a compact card. Any other context falls through to the full
            // list of stats.
            if (allowOperations && context is GuildBoardDetailContext boardContext) { DrawBoardContract(boardContext, view); return; }
            // Announcement cards present their key facts as a checklist; boards keep
            // the structured stats their detail context turns into board typography.
            if (!allowOperations && context is IJournalChecklistContext)
            {
                context.DrawChecklist(view.Title, view.StateText, view.CardRows, view.CardNote);
                return;
            }
            context.DrawSubtitle(view.Title);
            context.DrawParagraph(view.StoryText);
            context.DrawParagraph(view.StateText);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_objective"), view.ObjectiveText, CommonUiIcon.Contract);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_board"), view.BoardText, CommonUiIcon.Location);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_expiration"), view.ExpirationText, CommonUiIcon.Calendar);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_reward"), view.RewardText, CommonUiIcon.Coins);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_standing_reward"), view.StandingRewardText, CommonUiIcon.Rank);
            context.DrawProgress(GuildUiText.Get("guild_journal_progress"), view.ProgressRatio, view.ProgressText);
            if (!string.IsNullOrEmpty(view.NextActionText)) { context.DrawParagraph(view.NextActionText); }
            // Stops here for read-only journal cards, so the deliver and claim buttons appear only
            // on boards.
            if (!allowOperations) { return; }
            // Supplies can be delivered only for gather missions that are not yet complete. Once
            // the contract reaches ObjectiveComplete, the claim button takes the place of the
            // deliver button.
            if ((view.Contract.State == GuildMissionContractState.Accepted || view.Contract.State == GuildMissionContractState.InProgress) && view.Contract.Mission.Type == GuildMissionType.Gather)
            {
                context.DrawParagraph(view.SupplyInstruction);
                // The button is drawn in every case but is enabled only at the issuing board.
                // DeliverSupplies checks the board again before it acts.
                if (GuildBoardDetailContext.Action(context, GuildUiText.Get("guild_journal_deliver_supplies"), IsAtIssuingBoard(), CommonUiIcon.Backpack)) { DeliverSupplies(view.Contract); }
            }
            if (view.Contract.State == GuildMissionContractState.ObjectiveComplete && GuildBoardDetailContext.Action(context, GuildUiText.Get("guild_journal_claim_reward"), IsAtIssuingBoard(), CommonUiIcon.Coins)) { ClaimReward(view.Contract); }
        }

        private void DrawBoardContract(GuildBoardDetailContext board, ContractView view)
        {
            // The face card already shows progress, location, expiration and story, so this method
            // adds only the action area underneath.
            board.DrawFace(view.Face, view.ProgressRatio, view.ProgressText, view.BoardText, view.ExpirationText, view.StoryText);
            GuildMissionContractState state = view.Contract.State;
            if ((state == GuildMissionContractState.Accepted || state == GuildMissionContractState.InProgress) && view.Contract.Mission.Type == GuildMissionType.Gather)
            {
                board.DrawParagraph(view.SupplyInstruction);
                if (board.DrawMainAction(GuildUiText.Get("guild_journal_deliver_supplies"), IsAtIssuingBoard(), CommonUiIcon.Backpack)) { DeliverSupplies(view.Contract); }
            }
            else if (!string.IsNullOrEmpty(view.NextActionText)) { board.DrawParagraph(view.NextActionText); }
            if (state == GuildMissionContractState.ObjectiveComplete && board.DrawMainAction(GuildUiText.Get("guild_journal_claim_reward"), IsAtIssuingBoard(), CommonUiIcon.Coins, true)) { ClaimReward(view.Contract); }
        }
        internal void RenderBoardOffer(IJournalContext context, int index)
        {
            OfferView view = OfferAt(index);
            if (view == null) { context.DrawParagraph(GuildUiText.Get("guild_journal_no_local_offers")); return; }
            if (context is GuildBoardDetailContext board)
            {
                // When there is no board context, rank 0 is used, which is the lowest rank's
                // contract limit.
                int currentRank = _boardContext != null ? _boardContext.PlayerRank : 0;
                // Already active contracts count against the limit for the player's rank. For
                // example, if the maximum for that rank were 3 and three contracts are open, the
                // accept button is disabled and the limit message is shown.
                bool canAccept = _viewCount < GuildMissionContractRules.MaximumActiveContracts(currentRank);
                board.DrawFace(view.Face, 0f, null, view.LocationText, null, view.StoryText);
                if (!canAccept) { board.DrawParagraph(GuildUiText.Get("guild_ui_contract_limit")); }
                if (board.DrawMainAction(GuildUiText.Get("guild_journal_accept"), canAccept && IsAtIssuingBoard(), CommonUiIcon.Contract)) { AcceptOffer(view.Offer); }
                return;
            }
            context.DrawSubtitle(view.Title);
            context.DrawParagraph(view.StoryText);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_objective"), view.ObjectiveText, CommonUiIcon.Contract);
            context.DrawStat(GuildUiText.Get("guild_ui_quantity"), view.CountText);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_board"), view.LocationText, CommonUiIcon.Location);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_reward"), view.RewardText, CommonUiIcon.Coins);
            GuildBoardDetailContext.Stat(context, GuildUiText.Get("guild_journal_standing_reward"), view.StandingRewardText, CommonUiIcon.Rank);
            int rank = _boardContext != null ? _boardContext.PlayerRank : 0;
            bool allowed = _viewCount < GuildMissionContractRules.MaximumActiveContracts(rank);
            if (!allowed) { context.DrawParagraph(GuildUiText.Get("guild_ui_contract_limit")); }
            if (GuildBoardDetailContext.Action(context, GuildUiText.Get("guild_journal_accept"), allowed && IsAtIssuingBoard(), CommonUiIcon.Contract)) { AcceptOffer(view.Offer); }
        }

        internal void RenderBoardPostings(IJournalContext context)
        {
            // The postings section gets the board check result so it can enable or disable its own
            // actions.
            _postingSection.Render(context, _player, IsAtIssuingBoard());
        }

        /// <summary>
        /// Draws the expedition journal and then the scout status. The return value is whatever the
        /// scout section reports.
        /// </summary>
        internal bool RenderBoardExpedition(IJournalContext context)
        {
            _expeditionSection.Render(context);
            return _scoutSection.Render(context, _player, _boardContext);
        }

        internal void RenderBoardInvestigation(IJournalContext context) { _expeditionSection.Render(context); }

        internal bool RenderBoardScoutStatus(IJournalContext context) { return _scoutSection.Render(context, _player, _boardContext); }

        /// <summary>
        /// Static measuring lets a layout reserve the grid's height before DrawScoutGrid draws it
        /// with the same board context.
        /// </summary>
        internal float MeasureScoutGrid(float width, float scale) { return GuildScoutBoardGrid.Measure(width, scale, _boardContext); }
        internal void DrawScoutGrid(float x, float y, float width, float scale)
        { _scoutGrid.Draw(x, y, width, scale, _player, _boardContext, IsAtIssuingBoard(), _scoutSection); }
        internal GuildMissionPresentation(GuildExpeditionService expeditionService)
        {
            // Loads the current language before any view text is built. The services share _store
            // so they see the same contract data as Refresh.
            GuildUiText.RefreshLanguage();
            _rewardService = new GuildMissionRewardService(_store);
            _supplyService = new GuildMissionSupplyService(_store);
            _expeditionSection = new GuildExpeditionJournalSection(expeditionService);
        }

        /// <summary>
        /// Refresh runs first so _player and _playerId are current before the board fields are
        /// replaced. If the player is not usable, Refresh leaves _player null and
        /// RebuildBoardOffers returns without building offers.
        /// </summary>
        internal void SetBoardContext(Player player, Transform boardTransform, GuildOfferContext context)
        {
            Refresh(player);
            _boardPlayerId = player != null ? player.GetPlayerID() : 0;
            _boardTransform = boardTransform;
            _boardContext = context;
            _scoutGrid.Prepare(context);
            _scoutSection.Refresh(player, context);
            // Clears any earlier action message so it does not carry over to a newly opened board.
            _feedbackKey = string.Empty;
            _expeditionSection.SetBoardContext(player, boardTransform, context != null ? context.WorldId : string.Empty);
            RebuildBoardOffers();
        }

        /// <summary>
        /// Drops the board and its offers but keeps the player's contracts, so the journal can
        /// still show them away from the board.
        /// </summary>
        internal void ClearBoardContext()
        {
            _boardPlayerId = 0;
            _boardTransform = null;
            _boardContext = null;
            _feedbackKey = string.Empty;
            _expeditionSection.ClearBoardContext();
            // Sets offer slots to null as well as resetting the count, so old offers are not kept
            // alive.
            for (int index = 0; index < _offerCount; index++) { _offerViews[index] = null; }
            _offerCount = 0;
        }

        internal void Refresh(Player player)
        {
            GuildUiText.RefreshLanguage();
            // Compares against the revision recorded at the end of the last Refresh. A language
            // change forces every cached string to be rebuilt.
            bool textChanged = _textRevision != GuildUiText.Revision;
            _expeditionSection.RefreshPlayer(player);
            IReadOnlyList<GuildMissionContract> contracts;
            // A missing, dead or non-owner player, or a failed store read, clears all cached
            // contracts and the board. After that the journal shows the "no character" message.
            if (player == null || player.IsDead() || !player.IsOwner() || !_store.TryGetOpenContracts(player, out contracts))
            {
                // Never retain a contract from a character that is no longer authoritative.
                for (int index = 0; index < _viewCount; index++) { _views[index] = null; }
                _playerId = 0;
                _player = null;
                _viewCount = 0;
                _isAvailable = false;
                ClearBoardContext();
                return;
            }
            _isAvailable = true;
            _player = player;
            _playerId = player.GetPlayerID();
            // If progress cannot be read, the player is treated as having zero points and no
            // high-risk merit, not as unavailable.
            if (!_store.TryGetRankProgress(player, out _rankHalfPoints, out _hasHighRiskMerit)) { _rankHalfPoints = 0; _hasHighRiskMerit = false; }
            _ascent = GuildAscent.State(player, _rankHalfPoints, _hasHighRiskMerit);
            _guildRank = GuildAscentRules.Rank(_rankHalfPoints, _ascent);
            RefreshStandingText(textChanged);
            // Drops a board context that was opened for a different character than the one now
            // being refreshed.
            if (_boardPlayerId != _playerId) { ClearBoardContext(); }

            EnsureCapacity(contracts.Count);
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract contract = contracts[index];
                // Reuses a view only when the text is unchanged and the slot still holds the same
                // contract object. An updated contract instance gets a new view because every
                // field of a view is fixed when it is built.
                if (textChanged || _views[index] == null || !ReferenceEquals(_views[index].Contract, contract))
                { _views[index] = new ContractView(contract); }
            }
            for (int index = contracts.Count; index < _viewCount; index++) { _views[index] = null; }
            _viewCount = contracts.Count;
            if (textChanged)
            {
                // After a language change, offer views are rebuilt from the offers they already
                // hold, so the text is translated again without choosing new offers.
                for (int index = 0; index < _offerCount; index++)
                {
                    int currentRank = _boardContext != null ? _boardContext.PlayerRank : 0;
                    long worldDay = _boardContext != null ? _boardContext.WorldDay : 0L;
                    _offerViews[index] = new OfferView(_offerViews[index].Offer, currentRank, worldDay);
                }
            }
            _scoutGrid.Prepare(_boardContext);
            _scoutSection.Refresh(player, _boardContext);
            // The revision is recorded only after every view has been rebuilt, so the next call
            // sees textChanged as false.
            _textRevision = GuildUiText.Revision;
            // Rebuilds the offers only when saved data, world progress, rank or day no longer
            // match the snapshot taken at the last rebuild.
            if (_boardContext != null && OffersNeedRefresh()) { RebuildBoardOffers(); }
        }

        /// <summary>
        /// Reformats the standing text only when the language, half-points, rank or high-risk
        /// merit changed.
        /// </summary>
        private void RefreshStandingText(bool textChanged)
        {
            if (!textChanged && _standingHalfPoints == _rankHalfPoints && _standingRank == _guildRank && _standingMerit == _hasHighRiskMerit)
            { return; }
            _standingHalfPoints = _rankHalfPoints;
            _standingRank = _guildRank;
            _standingMerit = _hasHighRiskMerit;
            // A negative next rank means the top rank has been reached. In that case there is no
            // threshold, and the bar is shown full.
            int nextRank = GuildRankProgressionRules.NextRank(_guildRank);
            _standingRankTitle = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_journal_rank_title"), RankNames[_guildRank]);
            _standingNextTitle = nextRank < 0 ? GuildUiText.Get("guild_journal_rank_max") : string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_journal_next_rank"), RankNames[nextRank]);
            if (nextRank < 0)
            {
                _standingGuidance = GuildUiText.Get("guild_journal_rank_max");
                _standingProgress = string.Empty;
                _standingRatio = 1f;
                return;
            }
            int required = GuildRankProgressionRules.PointsRequiredForRank(nextRank);
            // Required points are whole points, so the half-point total is divided by twice that
            // value. For example, 7 half points against a threshold of 10 give 7 / 20 = 0.35. The
            // result is clamped to 1 once the threshold is passed.
            _standingRatio = required <= 0 ? 0f : Mathf.Clamp01(_rankHalfPoints / (required * 2f));
            _standingProgress = GuildRankProgressionRules.FormatPoints(_rankHalfPoints) + " / " + required.ToString(CultureInfo.InvariantCulture);
            // The threshold is compared in half points using long arithmetic, so 20 half points
            // meet a requirement of 10.
            bool thresholdReady = _rankHalfPoints >= required * 2L;
            // Rank index 6 is S in RankNames. Moving up to S also needs high-risk merit, so the
            // guidance says either that the merit is earned or that it is still missing once the
            // points are enough. Every other case uses the general rank guidance.
            _standingGuidance = GuildUiText.Get(nextRank == 6 && _hasHighRiskMerit ? "guild_journal_s_merit_earned" : nextRank == 6 && thresholdReady ? "guild_journal_s_merit_pending" : "guild_journal_rank_guidance");
        }

        internal void RenderJournal(IJournalContext context)
        {
            if (context == null) { return; }
            // Draws nothing more when the journal belongs to a different player than the one
            // cached, so one character's contracts never appear in another's journal.
            if (context.PlayerId != _playerId || !_isAvailable) { context.DrawParagraph(GuildUiText.Get("guild_journal_no_character")); return; }
            context.DrawSpace(8f);
            // Labels are refreshed on every draw so they follow the current language. The array is
            // reused to avoid allocating each frame.
            _tabLabels[0] = GuildUiText.Get("guild_tab_progress");
            _tabLabels[1] = GuildUiText.Get("guild_tab_perks");
            _tabLabels[2] = GuildUiText.Get("guild_tab_history");
            _tabLabels[3] = GuildUiText.Get("guild_tab_guide");
            if (context is IJournalTabsContext tabs)
            {
                // The context's tab strip returns the selected index. Without tab support, each
                // tab is drawn as a button instead, and pressing one selects it.
                _tab = tabs.DrawTabs(_tabLabels, _tab);
            }
            else
            {
                for (int i = 0; i < _tabLabels.Length; i++)
                { if (context.DrawButton(_tabLabels[i], true)) { _tab = i; } }
            }
            context.DrawSpace(6f);
            // Tab index 0, the progress tab, is the default that falls through to the standing,
            // exam, contracts and bounty layout below.
            if (_tab == 1) { DrawPerks(context); return; }
            if (_tab == 2)
            {
                _history.Render(context, _player);
                return;
            }
            if (_tab == 3) { DrawGuide(context); return; }
            DrawGuildStanding(context, false);
            context.BeginTwoColumns();
            DrawExam(context);
            context.DrawSubtitle(GuildUiText.Get("guild_journal_active_title"));
            if (_viewCount == 0)
            {
                context.DrawParagraph(GuildUiText.Get("guild_journal_no_contracts"));
                context.DrawParagraph("next_goal", GuildUiText.Get("guild_journal_find_contracts"));
            }
            // Journal cards are drawn with operations disabled. Accepting, delivering and claiming
            // happen only on the board.
            for (int index = 0; index < _viewCount; index++) { DrawContract(context, _views[index], false); }
            context.NextColumn();
            _huntSection.Render(context, _player, _guildRank);
            DrawActiveBounty(context);
            _expeditionSection.RenderJournal(context, _player);
            context.EndTwoColumns();
        }

        /// <summary>The journal's 'what do I do next' tab: one recommended next step, and why.</summary>
        private void DrawGuide(IJournalContext context)
        {
            // The next rank's mark, introducing itself — the guide's one recommendation.
            context.DrawCallout(GuildJournalRankArt.BadgeIconId(Math.Min(6, _guildRank + 1)), GuildUiText.Get("guild_guide_next_step_tag"), _standingNextTitle, _standingGuidance);
            context.BeginTwoColumns();
            context.DrawSubtitle(GuildUiText.Get("guild_guide_why_title"));
            context.DrawParagraph("guidance", GuildUiText.Get("guild_guide_why_text"));
            context.NextColumn();
            context.DrawSubtitle(GuildUiText.Get("guild_guide_where_title"));
            context.DrawParagraph("next_goal", GuildUiText.Get("guild_journal_find_contracts"));
            context.DrawParagraph(GuildUiText.Get("guild_journal_rank_guidance"));
            context.EndTwoColumns();
        }

        private void DrawActiveBounty(IJournalContext context)
        {
            // Returns early when no bounty is pinned. If the pinned id no longer resolves to a
            // bounty, the section is also skipped, and nothing is cached, so the lookup is retried
            // on the next draw.
            string bountyId = GuildBountyManager.GetActiveBountyId(_player);
            if (string.IsNullOrEmpty(bountyId)) { return; }
            // The line only needs rebuilding when the pinned bounty or the language
            // changes; the journal redraws every frame while open.
            if (!string.Equals(bountyId, _bountyLineId, StringComparison.Ordinal) || _bountyLineRevision != GuildUiText.Revision)
            {
                GuildBountyDefinition bounty = GuildBountyManager.GetBountyById(bountyId);
                if (bounty == null) { return; }
                _bountyLineId = bountyId;
                _bountyLineRevision = GuildUiText.Revision;
                // The gold reward is formatted with the invariant culture, so the number looks the
                // same in every language.
                _bountyLine = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_journal_bounty_active"), GuildUiText.Get(bounty.NameKey), GuildUiText.Get(bounty.BiomeNameKey), bounty.GoldReward);
            }
            context.DrawSpace(10f);
            context.DrawSubtitle(GuildUiText.Get("guild_bounties_title"));
            context.DrawParagraph(_bountyLine);
            // Pressing this button asks the bounty manager to track the pinned bounty for this
            // player.
            if (context.DrawButton(GuildUiText.Get("guild_bounties_rastrear"), true)) { GuildBountyManager.TrackBounty(_player, bountyId); }
        }

        private string _bountyLine = string.Empty;
        private int _bountyLineRevision = -1;
        /// <summary>
        /// Four slots, matching the progress, perks, history and guide tabs.
        /// </summary>
        private readonly string[] _tabLabels = new string[4];

        private readonly GuildHistorySection _history = new GuildHistorySection();
        private readonly PRIRONOR.Guild.Journal.GuildHuntSection _huntSection = new PRIRONOR.Guild.Journal.GuildHuntSection();
        /// <summary>
        /// Seven slots, one for each entry in RankNames.
        /// </summary>
        private readonly List<float> _rankSegments = new List<float>(7);
        private readonly List<JournalMasteryBadge> _rankSeals = new List<JournalMasteryBadge>(7);
        /// <summary>
        /// The cache keys start at -1, so the first call always builds the seals.
        /// </summary>
        private int _rankSealsFor = -1;
        private float _rankSealsRatio = -1f;

        /// <summary>One mark per rank, earned ranks lit — the record's rank gallery.</summary>
        private IReadOnlyList<JournalMasteryBadge> RankSeals()
        {
            // The seals are rebuilt only when the rank or standing ratio changes.
            // Mathf.Approximately keeps tiny float differences from forcing a rebuild.
            if (_rankSealsFor == _guildRank && Mathf.Approximately(_rankSealsRatio, _standingRatio)) { return _rankSeals; }
            _rankSealsFor = _guildRank;
            _rankSealsRatio = _standingRatio;
            _rankSeals.Clear();
            for (int i = 0; i < RankNames.Length; i++)
            {
                // Earned ranks are full, the next rank is filled by the standing ratio, and higher
                // ranks are empty. For example, at rank D (index 2) with ratio 0.4, seals F, E and
                // D show 1, C shows 0.4, and B, A and S show 0.
                _rankSeals.Add(new JournalMasteryBadge(GuildJournalRankArt.BadgeIconId(i), RankNames[i], string.Empty, string.Empty, i <= _guildRank ? 1f : (i == _guildRank + 1 ? Mathf.Clamp01(_standingRatio) : 0f)));
            }
            return _rankSeals;
        }

        internal void DrawGuildStanding(IJournalContext context, bool withHeading = true)
        {
            if (withHeading) { context.DrawSubtitle(GuildUiText.Get("guild_journal_standing_title")); }
            // Cumulative fill: ranks already earned appear as fully achieved, so the
            // display always begins at rank F instead of reporting it as empty.
            JournalRankHeaderExtensions.FillSegments(_rankSegments, RankNames.Length, _guildRank + 1, _standingRatio);
            // Below S the text is "points / required". At S there is no next threshold, so the raw
            // point total is shown instead.
            string standingValue = _guildRank < 6
                ? _standingProgress
                : GuildRankProgressionRules.FormatPoints(_rankHalfPoints);
            context.DrawRankHeader(GuildJournalRankArt.SealIconId(_guildRank), _standingRankTitle, standingValue, _rankSegments);
            context.DrawParagraph(_standingGuidance);
        }
        private readonly List<PRIRONOR.Foundation.Public.Journal.JournalCheck> _examRows = new List<PRIRONOR.Foundation.Public.Journal.JournalCheck>(2);

        private void DrawExam(IJournalContext context)
        {
            // Returns the rank index whose exam is open. Zero or a negative value means there is
            // no exam, and the section is not drawn.
            int tested = GuildAscentRules.PendingExam(_rankHalfPoints, _ascent);
            if (tested <= 0) { return; }
            context.DrawSpace(6f);
            _examRows.Clear();
            bool boss = _ascent.BossDefeated[tested];
            _examRows.Add(new PRIRONOR.Foundation.Public.Journal.JournalCheck(Localize(GuildBossRewardRules.GetBossDisplayName(GuildAscentRules.ExamBossKey(tested))), GuildUiText.Get(boss ? "guild_exam_done" : "guild_exam_pending"), boss));
            // The S exam asks for high-risk merit. Lower exams count kills of a listed prey type.
            if (tested == 6) { _examRows.Add(new PRIRONOR.Foundation.Public.Journal.JournalCheck(GuildUiText.Get("guild_exam_merit"), GuildUiText.Get(_hasHighRiskMerit ? "guild_exam_done" : "guild_exam_pending"), _hasHighRiskMerit)); }
            else
            {
                int kills = _ascent.ExamKills[tested];
                int target = GuildAscentRules.ExamPreyCount(tested);
                // The kill count is shown as "kills / target". The fill is kills divided by
                // target, or -1 when the target is zero.
                _examRows.Add(new PRIRONOR.Foundation.Public.Journal.JournalCheck(Localize(ExamPreyNames[tested]), kills.ToString(CultureInfo.InvariantCulture) + " / " + target.ToString(CultureInfo.InvariantCulture), kills >= target, target > 0 ? (float)kills / target : -1f));
            }
            // The hint points to the part still missing: the boss first, then the prey once the
            // boss has been defeated.
            context.DrawChecklist(string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_exam_title"), RankNames[tested]), GuildUiText.Get("guild_exam_tag"), _examRows, GuildUiText.Get(boss ? "guild_exam_hint_prey" : "guild_exam_hint_boss"));
        }

        private void DrawPerks(IJournalContext context)
        {
            context.DrawSubtitle(GuildUiText.Get("guild_perks_title"));
            for (int rank = 0; rank < RankNames.Length; rank++)
            {
                // The perk key for each rank is formed from its index, for example
                // guild_perks_rank_3 for C.
                string row = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_perks_row"), RankNames[rank], GuildAscentRules.ContractSlots(rank), GuildAscentRules.PayBonusPercent(rank)) + " " + GuildUiText.Get("guild_perks_rank_" + rank.ToString(CultureInfo.InvariantCulture));
                // Passes true for ranks above the player's current rank.
                context.DrawPerkRow(GuildJournalRankArt.BadgeIconId(rank), string.Empty, row, rank > _guildRank);
            }
        }

        private static string Localize(string token)
        { return global::Localization.instance == null ? token : global::Localization.instance.Localize(token); }

        private bool IsAtIssuingBoard()
        {
            IWorldCalendarService calendar;
            // Every board action requires the same live player who opened the board: alive and
            // owner. It also requires the world day to still equal the day the offers were built
            // for, and the player to be within 6 units of the board. The comparison uses 36
            // because it is done on the squared distance.
            return _player != null && _boardTransform != null && _boardContext != null && !_player.IsDead() && _player.IsOwner() && _player.GetPlayerID() == _boardPlayerId && MTFoundationPlugin.TryGetWorldCalendar(out calendar) && calendar.CurrentDate.Day == _boardContext.WorldDay && (_player.transform.position - _boardTransform.position).sqrMagnitude <= 36f;
        }

        private void AcceptOffer(GuildMissionOffer offer)
        {
            // A failed check asks the player to reopen the board and does not change anything.
            if (!IsAtIssuingBoard()) { _feedbackKey = "guild_journal_board_refresh_required"; return; }
            // The "N" format gives 32 hex digits without hyphens. long.MaxValue as the expiration
            // is what ContractView later shows as no expiration.
            string contractId = Guid.NewGuid().ToString("N");
            GuildMissionContract contract;
            // Both the rule check and the store write must succeed. If either fails, only the
            // failure message is set.
            if (!GuildMissionContractRules.TryAccept(offer, _boardContext, _playerId, contractId, long.MaxValue, out contract) || !_store.TryAccept(_player, contract))
            { _feedbackKey = "guild_journal_accept_failed"; return; }
            _feedbackKey = "guild_journal_accept_success";
            // Refresh runs before the id is recorded so the new contract is already in the views
            // when TakeAcceptedContractIndex looks for it.
            Refresh(_player);
            _acceptedContractId = contractId;
        }
        private string _acceptedContractId;

        private void ClaimReward(GuildMissionContract contract)
        {
            if (!IsAtIssuingBoard()) { _feedbackKey = "guild_journal_board_refresh_required"; return; }
            GuildMissionRewardClaimResult result = _rewardService.TryClaim(_player, contract);
            // Only a successful claim refreshes the views. A full inventory gets its own message
            // so the player knows to make room and try again.
            if (result == GuildMissionRewardClaimResult.Claimed) { _feedbackKey = "guild_journal_reward_claim_success"; Refresh(_player); }
            else if (result == GuildMissionRewardClaimResult.InventoryFull) { _feedbackKey = "guild_journal_reward_inventory_full"; }
            else { _feedbackKey = "guild_journal_reward_claim_failed"; }
        }

        private void DeliverSupplies(GuildMissionContract contract)
        {
            IWorldCalendarService calendar;
            // The calendar is read here so the delivery is recorded against the current day
            // together with this board's world and board ids.
            if (!IsAtIssuingBoard() || _boardContext == null || !MTFoundationPlugin.TryGetWorldCalendar(out calendar)) { _feedbackKey = "guild_journal_board_refresh_required"; return; }
            int quantity;
            GuildMissionSupplyResult result = _supplyService.TryDeliver(_player, contract, _boardContext.WorldId, _boardContext.BoardId, calendar.CurrentDate.Day, out quantity);
            // As with claims, only a successful delivery refreshes the views. A separate message
            // tells the player they lack the items.
            if (result == GuildMissionSupplyResult.Delivered) { _feedbackKey = "guild_journal_supply_delivered"; Refresh(_player); }
            else if (result == GuildMissionSupplyResult.NoItems) { _feedbackKey = "guild_journal_supply_missing"; }
            else { _feedbackKey = "guild_journal_supply_failed"; }
        }

        /// <summary>
        /// Filters the default catalog down to missions that can be completed. Hunts are always
        /// kept. Gather missions are kept only when ObjectDB is loaded and the objective's item
        /// prefab has an ItemDrop, so a gather mission is never offered for an item that does not
        /// exist.
        /// </summary>
        private static List<GuildMissionDefinition> GetExecutableMissions()
        {
            IList<GuildMissionDefinition> catalog = GuildMissionCatalog.CreateDefaultMissions(); var result = new List<GuildMissionDefinition>(catalog.Count);
            for (int index = 0; index < catalog.Count; index++)
            {
                GuildMissionDefinition mission = catalog[index]; if (mission == null) { continue; }
                if (mission.Type == GuildMissionType.Hunt) { result.Add(mission); }
                else if (mission.Type == GuildMissionType.Gather && ObjectDB.instance != null)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(mission.ObjectiveId);
                    if (prefab != null && prefab.GetComponent<ItemDrop>() != null) { result.Add(mission); }
                }
            }
            return result;
        }

        /// <summary>
        /// Grows from at least 3 slots by doubling, with each step capped at 24. For example,
        /// needing 5 slots from 0 gives 3 then 6, and needing 10 gives 3, 6 and then 12.
        /// </summary>
        private void EnsureCapacity(int count)
        { if (_views.Length >= count) { return; } int next = Math.Max(3, _views.Length); while (next < count) { next = Math.Min(24, next * 2); } Array.Resize(ref _views, next); }

        /// <summary>
        /// Joins the story's who, motive and season texts into one line. It adds the census
        /// sentence only when the census is positive, then a blank line and the note. The story
        /// depends on the day passed in, so contracts pass their accepted day to keep the same text
        /// over time.
        /// </summary>
        private static string StoryOf(GuildMissionDefinition mission, long day, string objectiveText)
        {
            GuildMissionStory story = GuildMissionStoryRules.Create(mission, day);
            string body = GuildUiText.Get(story.WhoKey) + " " + GuildUiText.Get(story.MotiveKey) + " " + GuildUiText.Get(story.SeasonKey);
            if (story.Census > 0) { body += " " + string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_story_census"), story.Census, objectiveText); }
            return body + "\n\n" + GuildUiText.Get(story.NoteKey);
        }

        /// <summary>Consumes and maps an acceptance so a new contract is featured once.</summary>
        internal int TakeAcceptedContractIndex()
        {
            // Clears the stored id before searching, so a featured contract is returned at most
            // once, even if it is not found.
            string accepted = _acceptedContractId;
            _acceptedContractId = null;
            if (accepted == null) { return -1; }
            for (int index = 0; index < _viewCount; index++) { if (_views[index].Contract.ContractId == accepted) { return index; } }
            return -1;
        }

        private long CurrentBoardDay
        { get { IWorldCalendarService calendar; return MTFoundationPlugin.TryGetWorldCalendar(out calendar) ? calendar.CurrentDate.Day : _boardContext.WorldDay; } }
        /// <summary>
        /// Reads a saved value from the player's custom data. Returns null when there is no player
        /// or no such key, and null compares as a value in the offer snapshots.
        /// </summary>
        private string Saved(string key) { string value; return _player != null && _player.m_customData.TryGetValue(key, out value) ? value : null; }
        private static int CurrentWorldProgress()
        {
            int progress = 0; ZoneSystem zoneSystem = ZoneSystem.instance;
            // Counts how many of the boss progress keys are set as world global keys. The result
            // is zero when the zone system has not loaded.
            if (zoneSystem != null) { for (int index = 0; index < MTGuildPlugin.BossProgressKeys.Length; index++) { if (zoneSystem.GetGlobalKey(MTGuildPlugin.BossProgressKeys[index])) { progress++; } } }
            return progress;
        }
        private bool OffersNeedRefresh()
        { return _boardContext != null && (_offersSave != Saved("PRIRONOR.Guild.v2.MissionContracts") || _boardContext.WorldProgress != CurrentWorldProgress() || _boardContext.PlayerRank != _guildRank || _boardContext.WorldDay != CurrentBoardDay || _offersRankFloor != Saved("PRIRONOR.Guild.Ascent.v1") || _offersThresholdFloor != Saved("PRIRONOR.Guild.Ascent.v2")); }

        /// <summary>Reconciles only the open board already present in the player's journal while online.</summary>
        internal void RefreshLiveBoard()
        { if (_player != null && OffersNeedRefresh()) { Refresh(_player); } }
        private string _offersSave;
        private string _offersRankFloor;
        private string _offersThresholdFloor;
        private void RebuildBoardOffers()
        {
            GuildOfferContext baseContext = _boardContext;
            if (baseContext == null || _player == null) { return; }
            // Rank is the applicant's current public standing, deliberately updated here.
            _boardContext = new GuildOfferContext(baseContext.WorldId, baseContext.BoardId, CurrentBoardDay, _guildRank, CurrentWorldProgress(), baseContext.NearbyBiomes);
            // These snapshots are taken before the offers are chosen, so any later save change
            // triggers another rebuild.
            _offersSave = Saved("PRIRONOR.Guild.v2.MissionContracts");
            _offersRankFloor = Saved("PRIRONOR.Guild.Ascent.v1");
            _offersThresholdFloor = Saved("PRIRONOR.Guild.Ascent.v2");
            List<GuildMissionDefinition> missions = GetExecutableMissions();
            List<GuildMissionContract> save;
            int taken;
            bool valid;
            if (GuildMissionContractPersistence.TryLoad(_player.m_customData, out save, out taken, out valid))
            {
                // Multiple active contracts may come from one board. Exclude only the exact
                // mission already taken, never every offer from the same board.
                for (int offerIndex = missions.Count - 1; offerIndex >= 0; offerIndex--)
                {
                    for (int contractIndex = 0; contractIndex < save.Count; contractIndex++)
                    {
                        GuildMissionContract contract = save[contractIndex];
                        if (GuildBoardLifecycleRules.Taken(contract.WorldId, baseContext.WorldId, contract.Mission.Id, missions[offerIndex].Id, contract.AcceptedDay, _boardContext.WorldDay, contract.State))
                        { missions.RemoveAt(offerIndex); break; }
                    }
                }
            }
            // Picks at most 3 offers from what remains for this board context.
            IReadOnlyList<GuildMissionOffer> offers = GuildMissionExecutableOfferRules.Select(missions, _boardContext, 3);
            // The offer array only grows. Slots between the new count and the old count are set to
            // null below.
            if (_offerViews.Length < offers.Count) { Array.Resize(ref _offerViews, offers.Count); }
            for (int index = 0; index < offers.Count; index++) { _offerViews[index] = new OfferView(offers[index], _guildRank, _boardContext.WorldDay); }
            for (int index = offers.Count; index < _offerCount; index++) { _offerViews[index] = null; }
            _offerCount = offers.Count;
        }

        /// <summary>
        /// Rank indices 0 to 6 map to F through S. Index 6 is the top rank used in the S checks
        /// above.
        /// </summary>
        private static readonly string[] RankNames = new string[] { "F", "E", "D", "C", "B", "A", "S" };
        /// <summary>
        /// Indexed by exam rank. Empty entries are ranks with no prey kill requirement.
        /// </summary>
        private static readonly string[] ExamPreyNames = new string[] { "", "", "", "$enemy_troll", "$enemy_draugrelite", "$enemy_goblinbrute", "" };

        /// <summary>
        /// A snapshot of one contract with all its display strings built once in the constructor.
        /// It has to be rebuilt whenever the contract instance or the language changes.
        /// </summary>
        internal sealed class ContractView
        {
            internal readonly GuildMissionContract Contract;
            internal readonly string Title;
            internal readonly string StateText;
            internal readonly string ObjectiveText;
            internal readonly string BoardText;
            internal readonly string ExpirationText;
            internal readonly string RewardText;
            internal readonly string StandingRewardText;
            internal readonly string ProgressText;
            internal readonly float ProgressRatio;
            internal readonly string NextActionText;
            internal readonly string SupplyInstruction;
            internal readonly string StoryText;
            internal readonly GuildContractFace Face;
            internal readonly string CardNote;
            internal readonly List<JournalCheck> CardRows = new List<JournalCheck>(1);

            internal ContractView(GuildMissionContract contract)
            {
                Contract = contract; GuildMissionDefinition mission = contract.Mission; Title = GuildUiText.Get(mission.NarrativeKey);
                StateText = GuildUiText.Get(StateKey(contract.State)); ObjectiveText = GuildUiText.Get("guild_objective_" + mission.ObjectiveId);
                // If no translation exists, the returned text still begins with the key prefix,
                // and the raw objective id is shown instead.
                if (ObjectiveText.StartsWith("guild_objective_", StringComparison.Ordinal)) { ObjectiveText = mission.ObjectiveId; }
                // Missions without a destination biome are labeled with their first local biome as
                // the origin. Missions with one are labeled with the destination.
                BoardText = string.IsNullOrWhiteSpace(mission.DestinationBiome) ? GuildUiText.Get("guild_journal_origin") + " " + GuildUiText.Get("guild_biome_" + mission.LocalBiomes[0]) : GuildUiText.Get("guild_journal_destination") + ": " + GuildUiText.Get("guild_biome_" + mission.DestinationBiome);
                ExpirationText = contract.ExpirationDay == long.MaxValue ? GuildUiText.Get("guild_journal_no_expiration") : string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_journal_day_range"), contract.AcceptedDay, contract.ExpirationDay);
                RewardText = mission.Reward.ToString(CultureInfo.InvariantCulture) + " " + GuildUiText.Get("guild_journal_coins");
                StandingRewardText = GuildRankProgressionRules.RankPointsForContract(contract.AcceptedRank).ToString(CultureInfo.InvariantCulture);
                // Progress is shown as "progress / count". A count of zero or less gives a ratio
                // of 0 instead of a division by zero.
                ProgressText = contract.Progress.ToString(CultureInfo.InvariantCulture) + " / " + mission.ObjectiveCount.ToString(CultureInfo.InvariantCulture); ProgressRatio = mission.ObjectiveCount <= 0 ? 0f : (float)contract.Progress / mission.ObjectiveCount;
                GuildMissionNextAction action = GuildMissionGuidanceRules.NextAction(contract.State);
                StoryText = GuildMissionPresentation.StoryOf(mission, contract.AcceptedDay, ObjectiveText);
                Face = new GuildContractFace(mission, ObjectiveText, GuildRankProgressionRules.RankPointsForContract(contract.AcceptedRank), GuildContractFace.ToneOf(contract.State), contract.Progress);
                // Only "continue the objective" and "return to the board" produce a hint. Other
                // next actions leave the text empty, and the renderers then skip it.
                NextActionText = action == GuildMissionNextAction.ContinueObjective ? GuildUiText.Get("guild_journal_next_objective") : action == GuildMissionNextAction.ReturnToBoard ? GuildUiText.Get("guild_journal_next_claim") : string.Empty;
                SupplyInstruction = mission.Type == GuildMissionType.Gather ? GuildUiText.Get("guild_journal_supply_instruction") : string.Empty;
                // This single row and the note below are what checklist contexts draw for the
                // contract card.
                CardRows.Add(new JournalCheck(GuildUiText.Get("guild_journal_objective") + ": " + ObjectiveText, ProgressText, contract.State == GuildMissionContractState.ObjectiveComplete, ProgressRatio));
                // The note puts the coin and standing rewards on one line and the board and
                // expiration on the next. The next-action line is added only when there is one.
                CardNote = GuildUiText.Get("guild_journal_reward") + ": " + RewardText + "  ·  " + GuildUiText.Get("guild_journal_standing_reward") + ": " + StandingRewardText + "\n" + BoardText + "  ·  " + ExpirationText + (string.IsNullOrEmpty(NextActionText) ? string.Empty : "\n" + NextActionText);
            }
            private static string StateKey(GuildMissionContractState state)
            { switch (state) { case GuildMissionContractState.Accepted: return "guild_journal_state_accepted"; case GuildMissionContractState.InProgress: return "guild_journal_state_progress"; case GuildMissionContractState.ObjectiveComplete: return "guild_journal_state_complete"; default: return "guild_journal_state_unknown"; } }
        }

        /// <summary>
        /// A fixed snapshot of one board offer. It has no progress, and the rank passed in decides
        /// the standing reward shown.
        /// </summary>
        internal sealed class OfferView
        {
            internal readonly GuildMissionOffer Offer;
            internal readonly string Title;
            internal readonly string ObjectiveText;
            internal readonly string LocationText;
            internal readonly string RewardText;
            internal readonly string StandingRewardText;
            internal readonly int Count;
            internal readonly string CountText;
            internal readonly string StoryText;
            internal readonly GuildContractFace Face;

            internal OfferView(GuildMissionOffer offer, int acceptedRank, long worldDay)
            {
                Offer = offer; GuildMissionDefinition mission = offer.Mission; Title = GuildUiText.Get(mission.NarrativeKey);
                ObjectiveText = GuildUiText.Get("guild_objective_" + mission.ObjectiveId); if (ObjectiveText.StartsWith("guild_objective_", StringComparison.Ordinal)) { ObjectiveText = mission.ObjectiveId; }
                // Uses the first local biome when the mission has one, and otherwise the
                // destination biome.
                string biomeKey = mission.LocalBiomes.Length > 0 ? mission.LocalBiomes[0] : mission.DestinationBiome;
                LocationText = GuildUiText.Get("guild_biome_" + biomeKey);
                RewardText = mission.Reward.ToString(CultureInfo.InvariantCulture) + " " + GuildUiText.Get("guild_journal_coins");
                StandingRewardText = GuildRankProgressionRules.RankPointsForContract(acceptedRank).ToString(CultureInfo.InvariantCulture);
                Count = mission.ObjectiveCount;
                CountText = mission.ObjectiveCount.ToString(CultureInfo.InvariantCulture);
                StoryText = GuildMissionPresentation.StoryOf(mission, worldDay, ObjectiveText);
                // Offers always use the Available tone and zero progress, because nothing has been
                // done on them yet.
                Face = new GuildContractFace(mission, ObjectiveText, GuildRankProgressionRules.RankPointsForContract(acceptedRank), GuildChipTone.Available, 0);
            }
        }
    }
}
