/*
 * Builds the body-training journal page for the local player. Refresh reads the player's awakening
 * state, level, body breakdown, trained stamina and benefits, and records draw calls into
 * BodyJournalBuffer objects (a header, three tab sections and an arts goal) plus lists of trait
 * cards. RenderPage later replays those buffers and cards into the live journal context for the
 * selected tab. It calls Refresh first when the page has not been rendered in the last two seconds
 * or was never built. Only the next-step callout on the routine tab is computed live on each
 * render. Static scratch lists and cached guide strings are shared across instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.UI;

namespace PRIRONOR.Touki.Kernel
{
    internal sealed class ToukiJournalPageProvider : IJournalPageProvider
    {
        /// <summary>
        /// Provider identifier returned by ProviderId.
        /// </summary>
        public const string Id = "elriren.mt.touki.journal";
        /// <summary>
        /// The single page this provider answers; RenderPage ignores any other page id.
        /// </summary>
        public const string PageId = "touki_progress";
        /// <summary>
        /// Descriptor list returned unchanged by GetPages; it holds exactly one entry, for PageId.
        /// </summary>
        private static readonly JournalPageDescriptor[] Pages =
        {
            new JournalPageDescriptor(PageId, "touki_journal_page", 25, "body", "body")
        };
        /// <summary>
        /// Full grade cards built by BuildArts, one per grade, with each art's level, state and
        /// description; shown on the passives tab.
        /// </summary>
        private readonly List<JournalTraitCard> _grades = new List<JournalTraitCard>(3);
        /// <summary>
        /// Shorter cards for the same grades, holding only the grade description; shown on the
        /// progress tab.
        /// </summary>
        private readonly List<JournalTraitCard> _gradeOverview = new List<JournalTraitCard>(3);
        /// <summary>
        /// Unlock level of each art, read in step with ArtKeys by index, so both arrays must keep
        /// the same length and order; level 7 appears twice because two arts share it.
        /// </summary>
        private static readonly int[] ArtLevels = { 1, 2, 3, 4, 5, 6, 7, 7, 8, 9, 10 };
        private static readonly string[] ArtKeys =
        {
            "touki_art_step", "touki_art_breath", "touki_art_guard", "touki_art_strength",
            "touki_art_roar", "touki_art_mobility", "touki_art_iron_skin", "touki_art_elements",
            "touki_art_chained_step", "touki_art_greater_roar", "touki_art_mastery"
        };
        /// <summary>
        /// Draws the body study figure into the progress section during Refresh.
        /// </summary>
        private readonly ToukiBodyFigure _figure = new ToukiBodyFigure();
        /// <summary>
        /// Tab captions, indexed like _sections and _section: progress, passives, routine.
        /// </summary>
        private readonly string[] _tabs = new string[3];
        /// <summary>
        /// Holds the rank header, or the no-character notice when there is no local player; it is
        /// replayed alone when the journal belongs to another player.
        /// </summary>
        private readonly BodyJournalBuffer _header = new BodyJournalBuffer();
        /// <summary>
        /// Recorded content of the three tabs, indexed by _section.
        /// </summary>
        private readonly BodyJournalBuffer[] _sections =
        {
            new BodyJournalBuffer(), new BodyJournalBuffer(), new BodyJournalBuffer()
        };
        /// <summary>
        /// A second copy of the progress checklist plus a usage hint, replayed on the passives tab
        /// after the art cards.
        /// </summary>
        private readonly BodyJournalBuffer _artsGoal = new BodyJournalBuffer();
        /// <summary>
        /// Selected tab, 0 to 2; Refresh resets it to 0 when the player changes.
        /// </summary>
        private int _section;
        /// <summary>
        /// Starts far in the past so Visible is false until the first render, which makes the first
        /// RenderPage call Refresh.
        /// </summary>
        private float _lastRender = -100f;
        /// <summary>
        /// Localized next-level titles for indices 0 through 10, rebuilt in DrawNextStep when the
        /// language tag changes.
        /// </summary>
        private static readonly string[] GuideTitles = new string[11];
        /// <summary>
        /// Player whose data the buffers hold, or 0 when there was no local player at the last
        /// Refresh.
        /// </summary>
        private long _detailsPlayerId;
        /// <summary>
        /// Shared scratch list for checklist rows; cleared at the start of every DrawAuraGrowth.
        /// </summary>
        private static readonly List<JournalCheck> Rows = new List<JournalCheck>(4);
        /// <summary>
        /// Shared scratch list filled for the rank header segments.
        /// </summary>
        private static readonly List<float> Segments = new List<float>(10);
        /// <summary>
        /// RoutineGroups, RoutineActions and RoutineIcons are read by the same index as
        /// _routineValues in BuildRoutine, so all four must stay five long and in the same order:
        /// arms, legs, endurance, coordination, work.
        /// </summary>
        private static readonly string[] RoutineGroups =
        {
            "body_group_arms", "body_group_legs", "body_group_endurance",
            "body_group_coordination", "body_group_work"
        };
        private static readonly string[] RoutineActions =
        {
            "body_routine_arms", "body_routine_legs", "body_routine_endurance",
            "body_routine_coordination", "body_routine_work"
        };
        private static readonly string[] RoutineIcons =
        {
            "body_group_arms", "body_group_legs", "body_group_endurance",
            "body_group_coordination", "body_group_craft_hands"
        };
        /// <summary>
        /// Five group cards followed by the rest card, so six entries after BuildRoutine.
        /// </summary>
        private readonly List<JournalTraitCard> _routine = new List<JournalTraitCard>(6);
        /// <summary>
        /// Progress-tab cards: the weakest routine group and the rest card.
        /// </summary>
        private readonly JournalTraitCard[] _focus = new JournalTraitCard[2];
        /// <summary>
        /// Raw group scores, collected before the cards are built.
        /// </summary>
        private readonly float[] _routineValues = new float[5];
        /// <summary>
        /// Passive benefit cards built by BuildTraits for the passives tab.
        /// </summary>
        private readonly List<JournalTraitCard> _traits = new List<JournalTraitCard>(12);
        /// <summary>
        /// Set by the first Refresh; while it is false, RenderPage always refreshes.
        /// </summary>
        private bool _ready;
        private string _benefitsTitle;
        /// <summary>
        /// Cache of localized guide strings; _guideLanguage remembers which tag value they were
        /// built from.
        /// </summary>
        private static string _guideLanguage, _guideTag, _guideText, _guideMax;
        /// <summary>
        /// Makes the routine icon requests happen once per process rather than once per refresh.
        /// </summary>
        private static bool _routineIconsLoaded;

        /// <summary>
        /// Builds both grade card lists. Each rank covers a fixed level span: rank 0 is levels 1 to
        /// 6, rank 1 is 7 to 9, and any later rank is level 10 alone. For example, an awakened
        /// player at level 8 sees rank 0 as reached, rank 1 as current and rank 2 as pending.
        /// Inside rank 1, the level 7 and 8 arts read as unlocked and the level 9 art as missing
        /// its level.
        /// </summary>
        private void BuildArts(Player player, bool awakened, int level)
        {
            _grades.Clear();
            _gradeOverview.Clear();
            bool roarKnown = ToukiRoarLearning.HasLearned(player);
            for (int rank = 0; rank < ToukiGradeRules.Count; rank++)
            {
                int first = rank == 0 ? 1 : rank == 1 ? 7 : 10;
                int last = rank == 0 ? 6 : rank == 1 ? 9 : 10;
                string id = ToukiGradeRules.IdAt(rank);
                // A grade is pending when the player is not awakened or has not reached its first
                // level, reached once past its last level, and current otherwise.
                string state = Tr.Value(!awakened || level < first ? "arts_grade_pending"
                    : level > last ? "arts_grade_reached" : "arts_grade_current");
                StringBuilder description = new StringBuilder();
                description.Append(Tr.Value(id + "_desc"));
                for (int index = 0; index < ArtKeys.Length; index++)
                {
                    // Lists only the arts whose unlock level falls inside this grade's span.
                    if (ArtLevels[index] < first || ArtLevels[index] > last)
                    {
                        continue;
                    }

                    // The two roar arts also need the roar rune: even at a high enough level they
                    // show as rune missing until ToukiRoarLearning reports the rune as learned.
                    bool roarRune = ArtKeys[index] == "touki_art_roar"
                        || ArtKeys[index] == "touki_art_greater_roar";
                    string artState = Tr.Value(!awakened || level < ArtLevels[index]
                        ? "arts_level_missing"
                        : roarRune && !roarKnown ? "arts_rune_missing" : "touki_art_unlocked");
                    description.Append("\n\n").Append(string.Format(Tr.Value("touki_art_level"),
                        ArtLevels[index])).Append(" · ").Append(Tr.Value(ArtKeys[index]))
                        .Append(" — ").Append(artState).Append("\n")
                        .Append(Tr.Value(ArtKeys[index] + "_desc"));
                    // The mobility art also spells out the air jump rules; the level shown is
                    // never below 6, even if the configured air jump level is lower.
                    if (ArtKeys[index] == "touki_art_mobility")
                    {
                        description.Append("\n").Append(string.Format(
                            Tr.Value("arts_air_jump_conditions"),
                            Tr.Value(ToukiSwimSwitches.DoubleJump
                                ? "arts_enabled" : "arts_disabled"),
                            Math.Max(6, ToukiSwimSwitches.AirJumpLevel),
                            ToukiSwimSwitches.AirJumpMantleBelowLevel));
                    }
                }

                // A one-level grade shows a single level and a wider grade shows the range, each
                // followed by its state.
                string preview = (first == last ? string.Format(Tr.Value("touki_art_level"), first)
                    : string.Format(Tr.Value("arts_level_range"), first, last)) + " · " + state;
                string previewValue = Tr.Value(id + "_summary");
                _grades.Add(new JournalTraitCard("arts_" + id, id, Tr.Value(id), preview,
                    description.ToString(), previewValue));
                // Same title, preview and summary as the full card, but the description is only
                // the grade text, without the art list.
                _gradeOverview.Add(new JournalTraitCard("overview_" + id, id, Tr.Value(id), preview,
                    Tr.Value(id + "_desc"), previewValue));
            }
        }

        /// <summary>
        /// Draws the full or overview grade cards. A context that supports trait cards gets the
        /// whole list at once; any other context gets each card as a stat line, with its preview
        /// and description as paragraphs.
        /// </summary>
        private void DrawArtCards(IJournalContext context, bool overview = false)
        {
            List<JournalTraitCard> cards = overview ? _gradeOverview : _grades;
            if (context is IJournalTraitContext traits)
            {
                traits.DrawTraits(cards);
                return;
            }
            for (int i = 0; i < cards.Count; i++)
            {
                context.DrawStat(cards[i].Title, cards[i].Value);
                context.DrawParagraph(cards[i].Preview);
                context.DrawParagraph(cards[i].Description);
            }
        }

        /// <summary>
        /// Writes today's effort from the five sources into the given context; the daily effort
        /// requirement appears only when a minimum above zero is configured.
        /// </summary>
        private static void DrawEffort(IJournalContext context, Player player, bool awakened)
        {
            Dictionary<string, string> data = player.m_customData;
            context.DrawSubtitle(Tr.Value("touki_effort_today"));
            context.DrawLogRow(Tr.Value("touki_effort_stamina"),
                Amount(ToukiMilestoneStore.SourceEffort(data, ToukiEffortSource.Stamina)));
            context.DrawLogRow(Tr.Value("touki_effort_damage"),
                Amount(ToukiMilestoneStore.SourceEffort(data, ToukiEffortSource.Damage)));
            context.DrawLogRow(Tr.Value("touki_effort_carry"),
                Amount(ToukiMilestoneStore.SourceEffort(data, ToukiEffortSource.Carry)));
            context.DrawLogRow(Tr.Value("touki_effort_combat"),
                Amount(ToukiMilestoneStore.SourceEffort(data, ToukiEffortSource.Combat)));
            context.DrawLogRow(Tr.Value("touki_effort_hunt"),
                Amount(ToukiMilestoneStore.SourceEffort(data, ToukiEffortSource.Hunt)));
            if (ToukiConfig.MinimumAssimilationEffort > 0f)
            {
                context.DrawRequirement(Tr.Value("touki_study_effort"),
                    ToukiProgressionStore.DailyEffort(data),
                    ToukiConfig.MinimumAssimilationEffort);
            }

            context.DrawParagraph(Tr.Value("touki_training_all_counts"));
        }

        /// <summary>
        /// Rounds to a whole number with invariant digits and a leading plus, so 12.6 becomes
        /// "+13".
        /// </summary>
        private static string Amount(float value)
        {
            return "+" + value.ToString("0", CultureInfo.InvariantCulture);
        }

        public string ProviderId => Id;
        public int Priority => 10;
        /// <summary>
        /// True while the page was rendered less than two seconds ago in unscaled time; RenderPage
        /// uses this to rebuild the content when the page reopens after a pause.
        /// </summary>
        internal bool Visible => Time.unscaledTime - _lastRender < 2f;

        public IReadOnlyList<JournalPageDescriptor> GetPages()
        {
            return Pages;
        }

        /// <summary>
        /// Replays cached content for the chosen tab in a fixed order. Progress shows the header,
        /// overview grades, section content, then focus cards. Passives shows the section hint,
        /// full grades, arts goal, benefits title, then traits. Routine shows the live next-step
        /// callout, section content, then routine cards.
        /// </summary>
        public void RenderPage(string pageId, IJournalContext context)
        {
            if (context == null || pageId != PageId) return;
            // Refresh runs before the timestamp update, so Visible still reflects the gap since
            // the previous render.
            if (!Visible || !_ready) Refresh();
            _lastRender = Time.unscaledTime;
            // With no local player, or a journal context for a different player, only the header
            // is shown and the tabs are skipped.
            if (Player.m_localPlayer == null || context.PlayerId != _detailsPlayerId)
            {
                _header.Replay(context);
                return;
            }
            // A tabs-aware context returns the selected index itself; otherwise each tab is a
            // button, and a click switches to that index.
            if (context is IJournalTabsContext tabs)
                _section = tabs.DrawTabs(_tabs, _section);
            else
                for (int i = 0; i < _tabs.Length; i++)
                    if (context.DrawButton(_tabs[i], true)) _section = i;
            if (_section == 0)
            {
                _header.Replay(context);
                DrawArtCards(context, true);
            }
            if (_section == 2) DrawNextStep(context);
            _sections[_section].Replay(context);
            if (_section == 1)
            {
                DrawArtCards(context);
                _artsGoal.Replay(context);
                context.DrawSubtitle(_benefitsTitle);
            }
            // Cards at the end of each tab: focus cards on progress, traits on passives, routine
            // cards on routine.
            IReadOnlyList<JournalTraitCard> cards = _section == 0 ? _focus
                : _section == 1 ? _traits : _routine;
            if (context is IJournalTraitContext traits)
                traits.DrawTraits(cards);
            else
                for (int i = 0; i < cards.Count; i++)
                {
                    context.DrawStat(cards[i].Title, cards[i].Value);
                    context.DrawParagraph(cards[i].Preview);
                }
        }

        /// <summary>
        /// Draws the next-level guide callout straight into the live context, so it follows the
        /// current level rather than the level at the last Refresh. The strings are reformatted
        /// only when the translated tag differs from the cached one. At level 3, for example, the
        /// title is GuideTitles[4], formatted with 4; from level 10 the max title is used.
        /// </summary>
        private static void DrawNextStep(IJournalContext context)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ToukiState.IsAwakenedFor(player)) return;
            string tag = Tr.Value("guide_next_step_tag");
            if (_guideLanguage != tag)
            {
                _guideLanguage = tag;
                _guideTag = tag;
                _guideText = Tr.Value("guide_next_level_text");
                _guideMax = Tr.Value("guide_level_max_title");
                for (int i = 0; i < GuideTitles.Length; i++)
                    GuideTitles[i] = string.Format(CultureInfo.CurrentCulture,
                        Tr.Value("guide_next_level_title"), i);
            }
            int level = ToukiState.GetLevel(player);
            // The clamp keeps the index inside the eleven titles.
            string title = level >= 10 ? _guideMax
                : GuideTitles[Mathf.Clamp(level + 1, 0, GuideTitles.Length - 1)];
            context.DrawCallout(ToukiGradeRules.Id(level), _guideTag, title, _guideText);
        }

        /// <summary>
        /// Rebuilds every cached buffer and card list for the current local player. Buffers are
        /// reset with the player id before drawing, and _section returns to 0 when the player
        /// differs from the last one. With no player, only the no-character notice is recorded.
        /// Call order matters within each buffer: the progress section gets its checklist, the
        /// study title and the figure, then the next-session title that heads the focus cards.
        /// </summary>
        internal void Refresh()
        {
            Player player = Player.m_localPlayer;
            long playerId = player != null ? player.GetPlayerID() : 0L;
            if (_detailsPlayerId != playerId) { _detailsPlayerId = playerId; _section = 0; }
            _header.Reset(playerId);
            _artsGoal.Reset(playerId);
            for (int i = 0; i < _sections.Length; i++) _sections[i].Reset(playerId);
            _ready = true;
            IJournalContext c = _header;
            if (player == null) { c.DrawParagraph(Tr.Value("touki_journal_no_character")); return; }
            bool awakened = ToukiState.IsAwakenedFor(player);
            // Level stays 0 for a player who is not awakened.
            int level = awakened ? ToukiState.GetLevel(player) : 0;
            DrawToukiHeader(c, player, awakened, level);
            _tabs[0] = Tr.Value("body_tab_progress");
            _tabs[1] = Tr.Value("body_tab_passives");
            _tabs[2] = Tr.Value("body_tab_routine");
            ToukiBodyBreakdown body = ToukiBodyReader.Read(player);
            DrawToukiProgress(_sections[0], player, body, awakened, level);
            float trained = ToukiProgressionStore.TrainedStamina(player.m_customData);
            // Trained stamina as a percent of the configured maximum, so 30 of 120 gives 25; a
            // maximum of zero or less gives 0 instead of dividing by zero.
            float trainedPercent = ToukiConfig.TrainedStaminaMaximum > 0f ? 100f * trained / ToukiConfig.TrainedStaminaMaximum : 0f;
            _sections[0].DrawSubtitle(Tr.Value("body_study_title"));
            _figure.Draw(_sections[0], player, body, trainedPercent);
            _sections[0].DrawSubtitle(Tr.Value("body_next_session"));
            _sections[1].DrawParagraph(Tr.Value("arts_unlock_hint"));
            _sections[2].DrawParagraph(Tr.Value("body_routine_hint"));
            BuildRoutine(player, body, trainedPercent, trained);
            _benefitsTitle = Tr.Value("arts_current_benefits");
            // RenderPage draws the benefits title after the art cards, right above these traits.
            BuildTraits(player, ToukiBodyBenefits.Get(player), trained, awakened);
            // The arts goal repeats the same progress checklist used on the progress tab.
            DrawToukiProgress(_artsGoal, player, body, awakened, level);
            _artsGoal.DrawParagraph(Tr.Value("arts_use_hint"));
            BuildArts(player, awakened, level);
            // Effort rows follow the routine hint already drawn into this section.
            DrawEffort(_sections[2], player, awakened);
        }

        /// <summary>
        /// Builds the checklist for reaching level current + 1. It compares dominion skill and body
        /// total against that level's requirements and adds daily effort when a minimum is
        /// configured. It adds a night of rest once the level reaches the configured rest level,
        /// and a boss row when the next level's gate names one.
        /// </summary>
        private static void DrawAuraGrowth(IJournalContext context, Player player,
            ToukiBodyBreakdown body)
        {
            int current = ToukiState.GetLevel(player);
            int nextLevel = current + 1;
            Rows.Clear();
            Row(Tr.Value("touki_journal_mastery"),
                player.GetSkillLevel(ToukiSkill.Dominion),
                ToukiProgressionRules.DominionRequired(nextLevel));
            Row(Tr.Value("touki_journal_body_total"), body.Total,
                ToukiProgressionRules.BodyRequired(nextLevel));
            if (ToukiConfig.MinimumAssimilationEffort > 0f)
            {
                Row(Tr.Value("touki_study_effort"),
                    ToukiProgressionStore.DailyEffort(player.m_customData),
                    ToukiConfig.MinimumAssimilationEffort);
            }
            // A rest level of 0 or less turns off the night check.
            if (ToukiConfig.RestFromLevel > 0 && current >= ToukiConfig.RestFromLevel)
            {
                Rows.Add(new JournalCheck(Tr.Value("arts_recovery_night"),
                    Tr.Value(ToukiProgressionStore.NightsSinceRise(player.m_customData)
                        >= 1 ? "touki_check_done" : "touki_check_pending"),
                    ToukiProgressionStore.NightsSinceRise(player.m_customData) >= 1, -1f));
            }
            // BossKey returns null for gates other than 4, 6, 8 and 10, and then no boss row is
            // added.
            string boss = BossKey(ToukiMilestoneRules.GateFor(nextLevel));
            if (boss != null)
            {
                bool done = BossDone(ToukiProgressionRuntime.Milestones(player), nextLevel);
                Rows.Add(new JournalCheck(Tr.Value(boss), Tr.Value(done
                    ? "touki_check_done" : "touki_check_pending"), done, -1f));
            }
            context.DrawChecklist(string.Format(Tr.Value("body_next_aura"), nextLevel),
                Tr.Value("touki_check_next"), Rows, Tr.Value("touki_journal_sleep_hint"));
        }

        /// <summary>
        /// Adds a numeric checklist row that is done when current meets required. Its progress is
        /// current / required, or 1 when nothing is required; for example, 45 against 60 shows "45
        /// / 60" with progress 0.75.
        /// </summary>
        private static void Row(string label, float current, float required)
        {
            bool done = current >= required;
            Rows.Add(new JournalCheck(label, current.ToString("0", CultureInfo.InvariantCulture)
                + " / " + required.ToString("0", CultureInfo.InvariantCulture),
                done, required > 0f ? current / required : 1f));
        }

        private static string BossKey(int gate)
        {
            if (gate == 4) return "touki_gate_elder";
            if (gate == 6) return "touki_gate_bonemass";
            if (gate == 8) return "touki_gate_yagluth";
            return gate == 10 ? "touki_gate_queen" : null;
        }

        /// <summary>
        /// Maps gates 4, 6 and 8 to their boss flags; every other gate value reads the queen flag.
        /// </summary>
        private static bool BossDone(ToukiMilestones m, int gate)
        {
            if (gate == 4) return m.ElderDefeated;
            if (gate == 6) return m.BonemassDefeated;
            return gate == 8 ? m.YagluthDefeated : m.QueenDefeated;
        }

        /// <summary>
        /// Draws a yes/no item as a requirement of 1 that is either met (1) or not (0).
        /// </summary>
        private static void Done(IJournalContext context, string key, bool done)
        {
            context.DrawRequirement(Tr.Value(key), done ? 1f : 0f, 1f);
        }

        /// <summary>
        /// Converts a fraction to a whole percent with a plus sign, so 0.15 becomes "+15%".
        /// </summary>
        private static string Percent(float bonus)
        {
            return "+" + (bonus * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// For a player who is not awakened, only the latent title is drawn. Otherwise it fills ten
        /// rank segments from the level and from dominion skill as a fraction of the next level's
        /// requirement. It then draws the rank header and the tonight or max-growth line. At level
        /// 10 the required value is 0, so the fraction is 0.
        /// </summary>
        private static void DrawToukiHeader(IJournalContext context, Player player,
            bool awakened, int level)
        {
            if (!awakened)
            {
                context.DrawSubtitle(Tr.Value("touki_journal_latent_title"));
                return;
            }
            float dominion = player.GetSkillLevel(ToukiSkill.Dominion);
            float next = level < 10 ? ToukiProgressionRules.DominionRequired(level + 1) : 0f;
            JournalRankHeaderExtensions.FillSegments(Segments, 10, level, next > 0f ? dominion / next : 0f);
            string id = ToukiGradeRules.Id(level);
            context.DrawRankHeader(id,
                Tr.Value(id) + " · " + string.Format(Tr.Value("touki_journal_level_n"), level),
                level.ToString(CultureInfo.InvariantCulture) + " / 10", Segments);
            context.DrawParagraph(level < 10
                ? string.Format(Tr.Value("touki_journal_tonight"), level + 1)
                : Tr.Value("touki_journal_growth_max"));
        }

        /// <summary>
        /// Before awakening, it shows body total and assimilated effort against their awakening
        /// thresholds, plus a guide. After awakening, it shows the next-level checklist below level
        /// 10 and nothing at level 10.
        /// </summary>
        private static void DrawToukiProgress(IJournalContext context, Player player,
            ToukiBodyBreakdown body, bool awakened, int level)
        {
            if (!awakened)
            {
                context.DrawRequirement(Tr.Value("touki_journal_body_total"), body.Total, ToukiConfig.BodyMinimum);
                context.DrawRequirement(Tr.Value("touki_journal_assimilated_effort"),
                    ToukiProgressionStore.AwakeningEffort(player.m_customData),
                    ToukiConfig.AwakeningEffort);
                context.DrawParagraph(Tr.Value("touki_journal_awakening_guide"));
                return;
            }
            if (level < 10) DrawAuraGrowth(context, player, body);
        }

        /// <summary>
        /// Builds five routine cards plus a rest card and picks the focus cards. Group values are
        /// clamped to 0..100, and the remainder to 100 is shown: 62.5 shows "62.5 / 100" with 37.5
        /// remaining. Endurance uses the trained stamina percent passed in, not a body field.
        /// </summary>
        private void BuildRoutine(Player player, ToukiBodyBreakdown body, float endurance, float trained)
        {
            _routine.Clear();
            _routineValues[0] = body.Combat;
            _routineValues[1] = body.Movement;
            _routineValues[2] = endurance;
            _routineValues[3] = body.Dexterity;
            _routineValues[4] = body.Labor;
            if (!_routineIconsLoaded)
            {
                _routineIconsLoaded = true;
                // The returned icons are not kept; the calls are made once, guarded by the static
                // flag.
                for (int i = 0; i < RoutineIcons.Length; i++) IconService.GetIcon(RoutineIcons[i]);
            }
            // Tracks the lowest group; only a strictly smaller value replaces it, so ties keep the
            // earlier group.
            int weakest = 0;
            for (int i = 0; i < _routineValues.Length; i++)
            {
                float value = Mathf.Clamp(_routineValues[i], 0f, 100f);
                if (value < _routineValues[weakest]) weakest = i;
                string action = Tr.Value(RoutineActions[i]);
                string detail = string.Format(Tr.Value("body_remaining"), (100f - value).ToString("0.0")) + "\n" + action;
                _routine.Add(new JournalTraitCard(RoutineGroups[i], RoutineIcons[i],
                    Tr.Value(RoutineGroups[i]), value.ToString("0.0") + " / 100", detail, action));
            }
            float daily = ToukiProgressionStore.DailyEffort(player.m_customData);
            string effort = string.Format(Tr.Value("body_rest_pending"), daily.ToString("0"));
            JournalTraitCard rest = new JournalTraitCard("body_rest", "cooldown", Tr.Value("body_rest_title"),
                trained.ToString("0.0") + " / " + ToukiConfig.TrainedStaminaMaximum.ToString("0"),
                Tr.Value("body_rest_detail"), effort);
            _routine.Add(rest);
            // Progress-tab focus: the weakest group card and the rest card.
            _focus[0] = _routine[weakest];
            _focus[1] = rest;
        }

        /// <summary>
        /// One decimal place, in the current culture.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.0");
        }

        /// <summary>
        /// Adds a passive card with a translated title; without an explicit preview, it uses the
        /// description's first line.
        /// </summary>
        private void Trait(string id, string icon, string title, string value, string description,
            string preview = null)
        {
            if (preview == null && description != null)
            {
                int breakLine = description.IndexOf('\n');
                preview = breakLine >= 0 ? description.Substring(0, breakLine) : description;
            }
            _traits.Add(new JournalTraitCard(id, icon, Tr.Value(title), value, description, preview));
        }

        /// <summary>
        /// Builds the passive cards. Vitality, endurance, carry and swim are listed for every
        /// player. The aura cards follow only once awakened, some gated by level: strength from 4,
        /// elements from 7, and mobility when ToukiMobilityRules allows it. The grade card comes
        /// last.
        /// </summary>
        private void BuildTraits(Player player, ToukiBodyBenefitValues gifts, float trained, bool awakened)
        {
            _traits.Clear();
            Trait("vitality", "health", "body_trait_vitality",
                "+" + F(gifts.MaxHealth) + " " + Tr.Value("body_unit_health"),
                Tr.Value("touki_journal_max_health") + ": " + F(player.GetMaxHealth()) + "\n" +
                Tr.Value("touki_journal_body_health_bonus") + ": +" + F(gifts.MaxHealth) + "\n" +
                Tr.Value("body_journal_health_regen") + ": " + Percent(gifts.HealthRegen));
            Trait("endurance", "stamina", "body_trait_endurance", "+" + F(trained) + " " + Tr.Value("body_unit_stamina"),
                Tr.Value("touki_journal_max_stamina") + ": " + F(player.GetMaxStamina()) + "\n" +
                Tr.Value("touki_journal_trained_stamina") + ": " + F(trained) + " / " + F(ToukiConfig.TrainedStaminaMaximum) + "\n" +
                Tr.Value("body_journal_stamina_regen") + ": " + Percent(gifts.StaminaRegen));
            // The note figure is 600 for awakened players and 200 otherwise.
            Trait("carry", "common_backpack", "body_journal_carry", "+" + gifts.CarryWeight.ToString("0") + " kg",
                string.Format(Tr.Value("body_trait_carry_note"), (awakened ? 600f : 200f).ToString("0")));
            // Swim bonuses compound rather than add: with a 0.1 swim gift, a 0.2 run bonus and no
            // swim bonus, 1.1 × 1.2 × 1 − 1 = 0.32, shown as "+32%".
            float swimSpeed = (1f + gifts.SwimSpeed)
                * (1f + ToukiMobilityConfig.RunBonus(player))
                * (1f + ToukiMobilityConfig.SwimBonus(player)) - 1f;
            Trait("swim", "school_water", "body_trait_swim",
                Percent(swimSpeed),
                Tr.Value("body_journal_swim") + ": −" + (gifts.SwimStaminaSaving * 100f).ToString("0") + "% · " + Percent(swimSpeed));
            if (!awakened) return;
            int level = ToukiState.GetLevel(player);
            // Falls back to a fixed key when there is no grade id for this level.
            string grade = ToukiGradeRules.Id(level) ?? "touki_pasivo";
            Trait("aura_vitals", grade, "body_trait_aura_vitals",
                "+" + gifts.ToukiHealth.ToString("0") + " / +" + gifts.ToukiStamina.ToString("0"),
                Tr.Value("body_aura_always") + "\n" + Tr.Value("touki_vital_health_bonus") + ": +" + F(gifts.ToukiHealth) + "\n" + Tr.Value("touki_vital_stamina_bonus") + ": +" + F(gifts.ToukiStamina) + "\n" + string.Format(Tr.Value("body_journal_touki_multiplier"), F(gifts.ToukiMultiplier)),
                Tr.Value("body_units_vitals"));
            // Physical guard is 3% per level and magic resist 3.5% per level; at level 5 the value
            // reads "−15% · −17.5%".
            Trait("aura_guard", "armor", "body_trait_aura_guard",
                "−" + (level * 3).ToString() + "% · −" + (level * 3.5f).ToString("0.#") + "%",
                Tr.Value("body_aura_always") + "\n" + Tr.Value("body_aura_physical_guard") + ": −" + (level * 3).ToString() + "%\n" + Tr.Value("touki_se_magic_resist") + ": −" + (level * 3.5f).ToString("0.#") + "%",
                Tr.Value("body_units_defense"));
            // Recovery grows by 0.1 per second and food regen by 4% per level, so level 5 gives
            // "+0.5 / s" and "+20%".
            Trait("aura_recovery", "school_healing", "body_trait_aura_recovery",
                "+" + F(level * 0.1f) + " / s",
                Tr.Value("body_aura_always") + "\n" + Tr.Value("body_aura_food_regen") + ": " + Percent(level * 0.04f) + "\n" + Tr.Value("body_journal_stamina_cut") + ": −" + (ToukiStaminaPassive.Cut(player, 0f) * 100f).ToString("0") + "%\n" + Tr.Value("body_aura_jump_swim"));
            Trait("aura_survival", ToukiPalette.Icon("touki_fall_cushion", level >= 10),
                "body_trait_survival", Tr.Value("body_trait_survival_value"),
                Tr.Value("body_aura_last_stand") + "\n\n" + Tr.Value("body_aura_fall"));
            if (level >= 4) Trait("aura_strength", grade, "body_trait_strength",
                Tr.Value("body_trait_unlocked"), Tr.Value("body_journal_super_strength"));
            if (ToukiMobilityRules.Unlocked(true, level))
            {
                Trait("aura_mobility", ToukiPalette.Icon("touki_step", level >= 10),
                    "body_trait_mobility", Percent(ToukiMobilityConfig.RunBonus(player)),
                    Tr.Value("touki_mobility_unlocked") + "\n" + Tr.Value("touki_mobility_run") + ": " + Percent(ToukiMobilityConfig.RunBonus(player)) + "\n" + Tr.Value("touki_mobility_jump") + ": " + Percent(ToukiMobilityConfig.JumpBonus(player)) + "\n" + Tr.Value("touki_mobility_swim") + ": " + Percent(swimSpeed));
            }
            if (level >= 7) Trait("aura_elements", "school_barrier", "body_trait_elements", "−50%", Tr.Value("body_aura_elements"));
            Trait("aura_grade", grade, "body_aura_grade", Tr.Value(grade) + " · " + Tr.Value("touki_se_level") + " " + level,
                Tr.Value(grade + "_desc") + "\n\n" + Tr.Value(level >= 10 ? "body_aura_mantle_perfect" : "body_aura_mantle_conditional") + "\n\n" + Tr.Value("body_aura_step_guide"));
        }
    }
}
