/*
 * Builds and draws the magic grimoire page of the player's journal, with one tab per magic school
 * the local player has discovered. Each render first rebuilds the per-school spell cards, echo
 * cards, study ideas and practice notes, but only when a fingerprint of the player's magic data,
 * language, focus item and control has changed. It then draws school tabs and section tabs
 * (progress, spells, passives, guide) from those caches. The guide section adds next-rank advice,
 * the vital link consent toggle, study cards, casting notes and the mana growth formula. Study and
 * consent buttons write back through runtime helpers and force a rebuild on the next render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Decoys;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Persistence;
using PRIRONOR.Magic.Presentation.Hud;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Public;
using PRIRONOR.Magic.Resources;
using PRIRONOR.Magic.Talents;

namespace PRIRONOR.Magic.Kernel
{
    internal sealed class MagicJournalPageProvider : IJournalPageProvider
    {
        /// <summary>
        /// Page id matched in RenderPage and passed to the power grid and detail views; other page
        /// ids are ignored.
        /// </summary>
        public const string PageId = "magic_grimoire";
        public const string Id = "elriren.mt.magic.journal";
        public const int DefaultPriority = 10;
        /// <summary>
        /// The only page this provider exposes; GetPages returns this array as is.
        /// </summary>
        private static readonly JournalPageDescriptor[] Pages = new JournalPageDescriptor[]
        {
            new JournalPageDescriptor(PageId, "journal_page_grimoire", DefaultPriority, "magic", "grimoire")
        };
        /// <summary>
        /// Canonical school order: a school's position here is the index used by SchoolIcons,
        /// TalentTrees, _schoolCards, _practiceNotes, _echoCards and _intuitions, so all of these
        /// must keep the same order and length.
        /// </summary>
        private static readonly MagicSchool[] Schools = new MagicSchool[]
        {
            MagicSchool.Fire, MagicSchool.Water, MagicSchool.Wind, MagicSchool.Earth, MagicSchool.Gravity,
            MagicSchool.Healing, MagicSchool.Detox, MagicSchool.Barrier, MagicSchool.Summoning
        };

        private static readonly string[] SchoolIcons = new string[]
        {
            "school_fire", "school_water", "school_wind", "school_earth", "school_gravity",
            "school_healing", "school_detox", "school_barrier", "school_summoning"
        };
        /// <summary>
        /// Each row's first entry is the key stem of a note; the remaining entries become stat
        /// rows. For example {"switching","instant","hold"} reads magic_note_switching_title,
        /// magic_note_switching, the stat pairs magic_note_switching_instant / _instant_value and
        /// _hold / _hold_value, then magic_note_switching_footnote.
        /// </summary>
        private static readonly string[][] CastingNotes = new string[][]
        {
            new string[] { "projectiles", "channel", "drop" },
            new string[] { "switching", "instant", "hold" },
            new string[] { "support", "range" },
            new string[] { "healing", "beginner", "intermediate", "advanced", "saint", "king", "emperor", "god" },
            new string[] { "decoys", "requirement", "reach", "endurance", "duration", "cost", "cooldown" }
        };
        /// <summary>
        /// Labels for ranks 0 to 6; the length of this array sets the highest rank the guide and
        /// the rank labels handle.
        /// </summary>
        private static readonly string[] RankKeys = new string[]
        {
            "magic_rank_0", "magic_rank_1", "magic_rank_2", "magic_rank_3", "magic_rank_4", "magic_rank_5", "magic_rank_6"
        };
        private static readonly string[] TalentTrees = new string[]
        {
            "magic.fire", "magic.water", "magic.wind", "magic.earth", "magic.gravity",
            "magic.healing", "magic.detox", "magic.barrier", "magic.summoning"
        };

        /// <summary>
        /// Static cache of the translated guide titles and texts, shared by every instance and
        /// rebuilt when the translated guide tag changes.
        /// </summary>
        private static string _guideLanguage;
        private static string _guideTag;
        private static string[][] _guideTitles;
        private static string[] _guideTexts;

        /// <summary>
        /// Cached per-school cards and notes, filled by RefreshCards and only read by the drawing
        /// methods, so RefreshCards must run before anything is drawn.
        /// </summary>
        private readonly List<JournalPowerCard>[] _schoolCards = CreateSchoolLists();
        private readonly string[] _practiceNotes = new string[Schools.Length];
        private readonly JournalTrackCard[] _echoCards = new JournalTrackCard[9];
        private readonly List<string> _tabLabels = new List<string>(9);
        private readonly List<string> _tabIcons = new List<string>(9);
        private readonly List<int> _tabSchools = new List<int>(9);
        private readonly List<float> _segments = new List<float>(7);
        private readonly List<JournalCheck> _gateRows = new List<JournalCheck>(3);
        /// <summary>
        /// Fingerprint of the last rebuild; setting _cardsRevision to long.MinValue forces the next
        /// RefreshCards call to rebuild.
        /// </summary>
        private long _cardsRevision;
        private string _cardsLanguage;
        /// <summary>
        /// Index into Schools of the open school tab, or -1 before any tab has been chosen.
        /// </summary>
        private int _selectedSchool = -1;
        private readonly StringBuilder _undiscoveredSchools = new StringBuilder(128);
        private readonly string[] _sectionLabels = new string[4];
        private readonly string[] _rankLabels = new string[7];
        private readonly float[] _studyProgress = new float[3];
        private readonly MagicSpellDefinition[] _intuitions = new MagicSpellDefinition[Schools.Length];
        private readonly List<MagicSpellDefinition> _fusions = new List<MagicSpellDefinition>();
        private ItemDrop.ItemData _cardsFocus;
        private int _cardsFocusQuality;
        private float _cardsControl;
        private Player _cardsPlayer;
        /// <summary>
        /// Open section tab: 0 progress, 1 spells, 2 passives, 3 guide, matching the order of
        /// _sectionLabels.
        /// </summary>
        private int _section;

        public string ProviderId { get { return Id; } }
        public int Priority { get { return DefaultPriority; } }

        public IReadOnlyList<JournalPageDescriptor> GetPages()
        {
            return Pages;
        }

        /// <summary>
        /// Draws each note as a subtitle, a paragraph, one stat row per suffix, and a footnote, all
        /// read from translation keys derived from the note's stem.
        /// </summary>
        private static void DrawCastingNotes(IJournalContext context)
        {
            for (int i = 0; i < CastingNotes.Length; i++)
            {
                string[] note = CastingNotes[i];
                string key = "magic_note_" + note[0];
                context.DrawSubtitle(Tr.Get(key + "_title"));
                context.DrawParagraph(Tr.Get(key));
                for (int d = 1; d < note.Length; d++) context.DrawStat(Tr.Get(key + "_" + note[d]), Tr.Get(key + "_" + note[d] + "_value"));
                context.DrawParagraph(Tr.Get(key + "_footnote"));
            }
        }

        /// <summary>
        /// Order matters: RefreshCards fills the caches read by DrawSchools, and DrawSchools sets
        /// _selectedSchool and _section, which decide whether the guide content below is drawn.
        /// </summary>
        public void RenderPage(string pageId, IJournalContext context)
        {
            if (context == null || pageId != PageId) return;
            Player player = Player.m_localPlayer;
            RefreshCards(player);
            DrawSchools(context, player);
            if (_section != 3) return;
            DrawNextStep(context, player);
            context.DrawSpace(10f);
            // Consent counts as given only when the player's custom data holds exactly the string
            // "true" under this key; a missing key or any other value reads as not given.
            bool consented = player != null && player.m_customData != null && player.m_customData.TryGetValue("MT.Magic.VitalLinkConsent", out string value) && value == "true";
            context.DrawParagraph(Tr.Get("vital_link_consent_help"));
            // The button is enabled only when a player exists, and a click writes the opposite of
            // the current consent.
            if (context.DrawButton(Tr.Get(consented ? "vital_link_consent_on" : "vital_link_consent_off"), player != null)) VitalLinkSpell.SetConsent(player, !consented);
            DrawStudy(context, player);
            DrawCastingNotes(context);
            DrawManaGrowth(context, player);
        }

        /// <summary>
        /// Shows a callout for the open school naming the next rank to reach, or a maximum-rank
        /// title once the highest rank is held.
        /// </summary>
        private void DrawNextStep(IJournalContext context, Player player)
        {
            if (player == null || _selectedSchool < 0 || _selectedSchool >= Schools.Length) return;
            string language = Tr.Get("guide_next_step_tag");
            // Titles and texts are rebuilt only when the translated tag differs from the cached
            // one, so a language switch refreshes them on the next draw.
            if (_guideLanguage != language)
            {
                _guideLanguage = language; _guideTag = language;
                _guideTitles = new string[Schools.Length][];
                _guideTexts = new string[Schools.Length];
                for (int i = 0; i < Schools.Length; i++)
                {
                    _guideTitles[i] = new string[RankKeys.Length];
                    // Entry r holds the title for a player at rank r, naming rank r+1; the last
                    // rank has no next rank and gets the maximum title instead.
                    for (int r = 0; r < RankKeys.Length; r++) _guideTitles[i][r] = r + 1 < RankKeys.Length
                        ? string.Format(CultureInfo.CurrentCulture, Tr.Get("guide_next_rank_title"), Tr.Get(RankKeys[r + 1])) : Tr.Get("guide_school_max_title");
                    _guideTexts[i] = string.Format(CultureInfo.CurrentCulture, Tr.Get("guide_next_rank_text"), SchoolName(i));
                }
            }
            // Rank is clamped to 0..6 so it always indexes _guideTitles; with rank 2 the title
            // names rank 3 and the icon below shows rank 3, while rank 6 keeps both at 6.
            int rank = UnityEngine.Mathf.Clamp(MagicProgressionRuntime.GetRank(player, Schools[_selectedSchool]), 0, RankKeys.Length - 1);
            context.DrawCallout(SchoolRankIcon(_selectedSchool, UnityEngine.Mathf.Min(rank + 1, RankKeys.Length - 1)), _guideTag, _guideTitles[_selectedSchool][rank], _guideTexts[_selectedSchool]);
        }

        /// <summary>
        /// A school counts as discovered when the player knows any spell listed under it, has a
        /// rank above 0 there, or has any affinity points in it; this reads _schoolCards, so it
        /// depends on RefreshCards having run first.
        /// </summary>
        private bool Walked(Player player, int s)
        {
            return player != null && (_schoolCards[s].Count > 0 || MagicProgressionRuntime.GetRank(player, Schools[s]) > 0 || MagicProgressionRuntime.GetAffinityPoints(player, Schools[s]) > 0);
        }

        /// <summary>
        /// Shows the mana formula with the player's best rank and reserve skill level filled in,
        /// then static study guidance.
        /// </summary>
        private static void DrawManaGrowth(IJournalContext context, Player player)
        {
            context.DrawSubtitle(Tr.Get("magic_mana_growth_title"));
            int rank = MagicProgressionRuntime.GetBestRank(player);
            // Reserve skill level falls back to 0 when there is no player or the reserve skill
            // type is None, so the formula still renders.
            float reserve = player != null && MagicReserveSkill.Reserve != Skills.SkillType.None ? player.GetSkillLevel(MagicReserveSkill.Reserve) : 0f;
            float stored = ManaRules.CalculateMaxMana(rank, reserve, 0f);
            // Numbers are formatted with the invariant culture; the literal "50" and "1.5" are
            // passed as format arguments next to the computed rank mana, reserve and total.
            context.DrawParagraph(string.Format(
                CultureInfo.InvariantCulture,
                Tr.Get("magic_mana_growth_formula"),
                50f.ToString("0", CultureInfo.InvariantCulture),
                rank.ToString(CultureInfo.InvariantCulture),
                ManaRules.RankMana(rank).ToString("0", CultureInfo.InvariantCulture),
                reserve.ToString("0.#", CultureInfo.InvariantCulture),
                "1.5",
                stored.ToString("0.#", CultureInfo.InvariantCulture)));
            context.DrawParagraph("guidance", Tr.Get("magic_mana_growth_guide"));

            context.DrawSubtitle(Tr.Get("magic_study_title"));
            context.DrawParagraph(Tr.Get("magic_study_learning"));
            context.DrawParagraph(Tr.Get("magic_study_practice"));
        }

        /// <summary>
        /// Static because it runs in a field initializer; gives each school its own empty list.
        /// </summary>
        private static List<JournalPowerCard>[] CreateSchoolLists()
        {
            List<JournalPowerCard>[] lists = new List<JournalPowerCard>[Schools.Length];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<JournalPowerCard>();
            return lists;
        }

        /// <summary>
        /// Rebuilds all per-school caches when anything they depend on has changed, and returns
        /// early otherwise so a frame with no change does no catalog work.
        /// </summary>
        private void RefreshCards(Player player)
        {
            // Rolling hash over every custom data entry whose key starts with "MT.Magic", seeded
            // with 17 and multiplied by 37 per entry, so adding, removing or changing such an
            // entry changes the revision.
            long revision = 17;
            if (player != null)
            {
                foreach (KeyValuePair<string, string> item in player.m_customData)
                {
                    if (!item.Key.StartsWith("MT.Magic", StringComparison.Ordinal)) continue;
                    revision = revision * 37 + item.Key.GetHashCode() * 2L + (item.Value?.GetHashCode() ?? 0);
                }
            }
            string language = Tr.Get("journal_page_grimoire");
            ItemDrop.ItemData focus = player != null ? player.GetCurrentWeapon() : null;
            int quality = focus != null ? focus.m_quality : 0;
            float control = MagicMastery.GetControl(player);
            // The cache is reused only if the player object, data hash, page title translation,
            // focus item reference, focus quality and control value all match the last rebuild.
            if (ReferenceEquals(player, _cardsPlayer) && revision == _cardsRevision
                && language == _cardsLanguage && ReferenceEquals(focus, _cardsFocus)
                && quality == _cardsFocusQuality && control == _cardsControl) return;
            _cardsPlayer = player;
            _cardsRevision = revision;
            _cardsLanguage = language;
            _cardsFocus = focus;
            _cardsFocusQuality = quality;
            _cardsControl = control;
            // Talent usage is refreshed before any card is built, since BuildCard reads action
            // usage through CurrentUsage.
            MagicActionProvider.RefreshTalentUsage();
            MagicSpellDefinition[] catalog = MagicSpellCatalog.All;
            for (int index = 0; index < Schools.Length; index++)
            {
                List<JournalPowerCard> cards = _schoolCards[index];
                cards.Clear();
                StringBuilder notes = new StringBuilder();
                int noteCount = 0;
                MagicProgressionStatus status = MagicProgressionRuntime.GetStatus(player, Schools[index]);
                for (int catalogIndex = 0; catalogIndex < catalog.Length; catalogIndex++)
                {
                    MagicSpellDefinition spell = catalog[catalogIndex];
                    // A spell is listed under both its primary school and its secondary school, so
                    // a fusion spell appears in two school tabs.
                    if (spell.School != Schools[index]
                        && !(spell.SecondarySchool.HasValue && spell.SecondarySchool.Value == Schools[index])) continue;
                    // Unknown spells get no card, so every card built here is for a spell the
                    // player knows.
                    if (!MagicSpellKnowledge.Knows(player, spell)) continue;
                    cards.Add(BuildCard(player, spell));
                    // At most four spell names are collected, and only spells that can run, are at
                    // or above the school's practice spell rank, and whose rank requirement the
                    // player meets in each school the spell uses.
                    if (noteCount < 4 && MagicExecutionRules.HasExecutor(spell)
                        && (int)spell.RequiredRank >= status.PracticeSpellRank
                        && MagicProgressionRuntime.GetRank(player, spell.School) >= (int)spell.RequiredRank
                        && (!spell.SecondarySchool.HasValue
                            || MagicProgressionRuntime.GetRank(player, spell.SecondarySchool.Value) >= (int)spell.RequiredRank))
                    {
                        if (noteCount > 0) notes.Append(", ");
                        notes.Append(Tr.Get(spell.DisplayNameKey));
                        noteCount++;
                    }
                }
                // The echo card, study target and practice note are computed for every school on
                // each rebuild, whether or not the school has cards.
                RefreshEchoCard(index, player, catalog);
                _intuitions[index] = MagicStudyRuntime.Target(player, Schools[index]);
                // Fusion study candidates are not tied to one school, so they are loaded once into
                // the shared list on the first pass.
                if (index == 0) MagicStudyRuntime.Fusions(player, _fusions);
                _practiceNotes[index] = noteCount == 0 ? Tr.Get("magic_study_no_practice_spell")
                    : string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_study_practice_with"), notes.ToString());
            }
        }

        /// <summary>
        /// Card state is chosen in order: not learned, no executor, rank too low in either school,
        /// otherwise ready and active. The description then gains utility, decoy, echo, detail or
        /// mastery lines and one requirement line per school.
        /// </summary>
        private static JournalPowerCard BuildCard(Player player, MagicSpellDefinition spell)
        {
            bool learned = MagicSpellKnowledge.Knows(player, spell);
            string rank = Tr.Get("magic_rank_" + ((int)spell.RequiredRank).ToString());
            string status;
            string state;
            bool active = false;
            if (!learned)
            {
                // Runestone spells map to "source_runestone", fusion spells to "research", and
                // every other source to "source_scroll".
                state = spell.LearningSource == MagicLearningSource.Runestone ? "source_runestone"
                    : (spell.LearningSource == MagicLearningSource.Fusion ? "research" : "source_scroll");
                status = string.Format(Tr.Get("magic_spell_unlearned_source"), GetSourceName(spell.LearningSource));
            }
            else if (!MagicExecutionRules.HasExecutor(spell))
            {
                state = "locked";
                status = Tr.Get("magic_spell_execution_pending");
            }
            else if (MagicProgressionRuntime.GetRank(player, spell.School) < (int)spell.RequiredRank
                     || (spell.SecondarySchool.HasValue && MagicProgressionRuntime.GetRank(player, spell.SecondarySchool.Value) < (int)spell.RequiredRank))
            {
                state = "locked";
                status = string.Format(Tr.Get("magic_spell_learned_rank"), rank);
            }
            else
            {
                state = "learned";
                status = Tr.Get("magic_spell_learned_ready");
                active = true;
            }
            float duration = spell.Duration;
            string description = Tr.Get(spell.DescriptionKey) + "\n";
            if (UtilitySpellRules.IsSelectedSpell(spell.Id))
            {
                float cost = CastFocus.ManaCost(player, spell);
                // Upkeep is scaled by the ratio of the player's actual cost to the base cost; for
                // example base cost 20, actual cost 15 and base upkeep 4 give 4 × 15 / 20 = 3.
                float upkeep = UtilitySpellRules.Upkeep(spell.Id) * cost / spell.ManaCost;
                description += "\n" + Tr.Format("utility_journal", cost.ToString("0.##", CultureInfo.CurrentCulture),
                    upkeep.ToString("0.##", CultureInfo.CurrentCulture), spell.Range, spell.Cooldown);
            }
            if (spell.Id == "earth_decoy" || spell.Id == "water_mirage")
            {
                int decoyRank = MagicProgressionRuntime.GetRank(player, spell.School);
                // For a spell with a secondary school, the decoy rank blends both school ranks
                // through MirageRank before duration and hit capacity are read.
                if (spell.SecondarySchool.HasValue) decoyRank = DecoyRules.MirageRank(decoyRank, MagicProgressionRuntime.GetRank(player, spell.SecondarySchool.Value));
                duration = DecoyRules.DurationSeconds(decoyRank);
                description += "\n" + string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_decoy_current"),
                    DecoyRules.HitCapacity(decoyRank), duration);
            }
            if (MagicPowerRules.CanEcho(spell))
            {
                bool echo = MagicPowerRules.HasEcho(spell, MagicProgressionRuntime.GetRank(player, spell.School),
                    MagicTalentProvider.Instance.For(player, (int)spell.School).Echo);
                description += "\n" + EchoDescription(echo);
                // Echo replaces the state only on a card that is already active, and appends the
                // echo label to the ready status.
                if (echo && active) { state = "magic_projectile_echo"; status = status + " · " + Tr.Get("magic_echo_active"); }
            }
            ActionUsage usage = MagicActionProvider.CurrentUsage(player, spell, duration);
            string detail = MagicJournalSpellDetails.Describe(player, spell, usage);
            // A spell-specific detail replaces the generic mastery line; without one, learned
            // spells show mastery as percentages, for example mastery 0.5 with power multiplier
            // 1.1 and cost multiplier 0.95 shows 50, 10 and 5.
            if (detail != null) description += "\n" + detail;
            else if (learned)
            {
                float mastery = MagicProgressionRuntime.GetSpellMastery(player, spell);
                description += "\n" + string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_spell_mastery"),
                    UnityEngine.Mathf.RoundToInt(mastery * 100f),
                    UnityEngine.Mathf.RoundToInt((MagicSpellMasteryRules.PowerMultiplier(mastery) - 1f) * 100f),
                    UnityEngine.Mathf.RoundToInt((1f - MagicSpellMasteryRules.CostMultiplier(mastery)) * 100f));
            }
            description += "\n" + RequirementLine(player, spell, spell.School);
            // A second requirement line is added only when the secondary school differs from the
            // primary, so the same school is never listed twice.
            if (spell.SecondarySchool.HasValue && spell.SecondarySchool.Value != spell.School) description += "\n" + RequirementLine(player, spell, spell.SecondarySchool.Value);
            if (spell.SecondarySchool.HasValue) status = Tr.Format("magic_journal_fusion_schools", SchoolShort(spell.School), SchoolShort(spell.SecondarySchool.Value)) + " · " + status;
            // Unlearned spells show the generic "unknown_magic" icon instead of their own.
            return new JournalPowerCard(spell.Id, learned ? spell.IconAssetId : "unknown_magic", Tr.Get(spell.DisplayNameKey), description, status, state, active, usage, rank);
        }

        /// <summary>
        /// Formats one requirement row: required rank, school short name, current rank and a met or
        /// pending mark; with no player the current rank is 0.
        /// </summary>
        private static string RequirementLine(Player player, MagicSpellDefinition spell, MagicSchool school)
        {
            int required = (int)spell.RequiredRank;
            int current = player != null ? MagicProgressionRuntime.GetRank(player, school) : 0;
            // The displayed current rank is floored at 0 so the key always names a rank, while the
            // met check compares the raw value.
            return Tr.Format("magic_card_requirement", Tr.Get("magic_rank_" + required), SchoolShort(school), Tr.Get("magic_rank_" + Math.Max(0, current)), Tr.Get(current >= required ? "magic_card_requirement_met" : "magic_card_requirement_pending"));
        }

        private static string SchoolShort(MagicSchool school)
        {
            // The key is built from the lowercased enum name, so Fire reads "school_fire_short";
            // each school needs such a translation.
            return Tr.Get("school_" + school.ToString().ToLowerInvariant() + "_short");
        }

        private static string GetSourceName(MagicLearningSource source)
        {
            switch (source)
            {
                case MagicLearningSource.Runestone: return Tr.Get("magic_source_runestone");
                case MagicLearningSource.GravityScroll: return Tr.Get("magic_source_gravity_scroll");
                case MagicLearningSource.Fusion: return Tr.Get("magic_source_study");
                // Any source not listed, including plain scrolls, uses the scroll name.
                default: return Tr.Get("magic_source_scroll");
            }
        }

        /// <summary>
        /// An echo card is stored only when some spell whose primary school is this one can echo;
        /// otherwise the slot is null and DrawEchoCard draws nothing.
        /// </summary>
        private void RefreshEchoCard(int index, Player player, MagicSpellDefinition[] catalog)
        {
            bool available = false;
            for (int i = 0; i < catalog.Length; i++)
            {
                if (catalog[i].School == Schools[index] && MagicPowerRules.CanEcho(catalog[i])) { available = true; break; }
            }
            // Echo shows as active once the school rank reaches 5 and the player's talents for
            // that school have Echo set.
            bool active = MagicProgressionRuntime.GetRank(player, Schools[index]) >= 5
                && MagicTalentProvider.Instance.For(player, (int)Schools[index]).Echo;
            _echoCards[index] = available ? new JournalTrackCard("magic_projectile_echo",
                Tr.Get("magic_echo_title"), Tr.Get(active ? "magic_echo_active" : "magic_echo_locked"), Array.Empty<JournalTrackBar>(),
                EchoDescription(active), null, null, active) : null;
        }

        private static string EchoDescription(bool active)
        {
            // Both texts receive the same two numeric format arguments; only the key changes with
            // the active flag.
            return Tr.Format(active ? "magic_echo_description" : "magic_echo_locked_description",
                0.3f, 60.000004f);
        }

        private void DrawEchoCard(IJournalContext context, int index)
        {
            if (_echoCards[index] != null) context.DrawTrackCard(_echoCards[index]);
        }

        /// <summary>
        /// Builds tab labels for discovered schools and a comma-separated list of undiscovered
        /// ones, draws school and section tabs, then the chosen section's content.
        /// </summary>
        private void DrawSchools(IJournalContext context, Player player)
        {
            _tabLabels.Clear(); _tabIcons.Clear(); _tabSchools.Clear();
            StringBuilder undiscovered = _undiscoveredSchools;
            undiscovered.Clear();
            for (int i = 0; i < Schools.Length; i++)
            {
                if (Walked(player, i))
                {
                    _tabSchools.Add(i);
                    int available = i >= 0 && i < TalentTrees.Length
                        ? MagicTalentProvider.Instance.AvailablePoints(TalentTrees[i]) : 0;
                    string name = SchoolName(i);
                    // The label carries the unspent talent points of that tree, for example "Fire
                    // (2)", and stays bare when none are available.
                    _tabLabels.Add(available > 0 ? name + " (" + available + ")" : name);
                    _tabIcons.Add(SchoolIcons[i]);
                }
                else
                {
                    if (undiscovered.Length > 0) undiscovered.Append(", ");
                    undiscovered.Append(SchoolName(i));
                }
            }

            _sectionLabels[0] = Tr.Get("journal_tab_progress");
            _sectionLabels[1] = Tr.Get("journal_tab_spells");
            _sectionLabels[2] = Tr.Get("journal_tab_passives");
            _sectionLabels[3] = Tr.Get("journal_tab_guide");
            if (_tabSchools.Count == 0)
            {
                // With no school discovered, only the section tabs and a guidance paragraph are
                // drawn, and the undiscovered list below is skipped by the early return.
                if (context is IJournalTabsContext initial) _section = initial.DrawTabs(_sectionLabels, _section);
                context.DrawParagraph("guidance", Tr.Get("magic_journal_none_learned")); return;
            }
            // If the stored school is no longer among the tabs, IndexOf returns -1 and the first
            // tab is chosen.
            int selected = UnityEngine.Mathf.Max(0, _tabSchools.IndexOf(_selectedSchool));
            // Prefers icon tabs, then plain tabs; otherwise one button per school, where the last
            // clicked button wins.
            if (context is IJournalIconTabsContext icons) selected = icons.DrawIconTabs(_tabLabels, _tabIcons, selected);
            else if (context is IJournalTabsContext portable) selected = portable.DrawTabs(_tabLabels, selected);
            else for (int tab = 0; tab < _tabLabels.Count; tab++) if (context.DrawButton(_tabLabels[tab], true)) selected = tab;
            selected = UnityEngine.Mathf.Clamp(selected, 0, _tabSchools.Count - 1);
            // The tab index is mapped back to the school index used by every per-school array.
            _selectedSchool = _tabSchools[selected];
            int standing = _selectedSchool >= 0 && _selectedSchool < TalentTrees.Length
                ? MagicTalentProvider.Instance.AvailablePoints(TalentTrees[_selectedSchool]) : 0;
            _sectionLabels[2] = standing > 0
                ? Tr.Get("journal_tab_passives") + " (" + standing + ")" : Tr.Get("journal_tab_passives");
            // Section tabs are drawn only by contexts that support tabs; elsewhere _section keeps
            // its value.
            if (context is IJournalTabsContext tabs) _section = tabs.DrawTabs(_sectionLabels, _section);
            // Rank labels are re-read on each draw so they follow the current language.
            for (int i = 0; i < _rankLabels.Length; i++) _rankLabels[i] = Tr.Get(RankKeys[i]);

            // Section 2 shows the echo card and talent tree, section 3 draws nothing here because
            // RenderPage adds the guide afterwards, and sections 0 and 1 go to DrawSchool.
            if (_section == 2)
            {
                DrawEchoCard(context, _selectedSchool);
                context.DrawTalentTree(TalentTrees[_selectedSchool]);
            }
            else if (_section != 3) DrawSchool(context, player, _selectedSchool);
            if (undiscovered.Length > 0) context.DrawParagraph("source_runestone", string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_schools_undiscovered"), undiscovered.ToString()));
        }

        /// <summary>
        /// Section 0 draws the rank header, affinity, gate checklist and practice log in two
        /// columns; any other section it is called for shows the spell grid.
        /// </summary>
        private void DrawSchool(IJournalContext context, Player player, int s)
        {
            MagicSchool school = Schools[s];
            MagicProgressionStatus progress = MagicProgressionRuntime.GetStatus(player, school);
            int rank = progress.CurrentRank;
            int total = 0;
            // The header total counts every catalog spell whose primary school is this one,
            // whether known or not.
            foreach (MagicSpellDefinition spell in MagicSpellCatalog.All) if (spell.School == school) total++;
            if (_section == 0)
            {
                // Progress toward the next rank, for example 150 of 600 practice gives 0.25; with
                // no practice required the bar is full.
                float fraction = progress.RequiredPractice > 0f ? UnityEngine.Mathf.Clamp01(progress.CurrentPractice / progress.RequiredPractice) : 1f;
                string title = string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_school_header"), SchoolName(s), total);
                // At the maximum rank the practice text shows no target and the gate box is
                // skipped.
                bool maximum = progress.NextRank < 0 || progress.Blocker == MagicProgressionBlocker.MaximumSchoolRank;
                // Seven segments, with rank + 1 of them counted as reached and the fraction passed
                // for the partial one.
                JournalRankHeaderExtensions.FillSegments(_segments, 7, rank + 1, fraction);
                string practiceText = maximum
                    ? progress.CurrentPractice.ToString("N0", CultureInfo.CurrentCulture)
                    : progress.CurrentPractice.ToString("N0", CultureInfo.CurrentCulture) + " / " + progress.RequiredPractice.ToString("N0", CultureInfo.CurrentCulture);
                context.DrawSubtitle(title);
                // _rankLabels has seven entries, so this relies on CurrentRank being within 0..6.
                context.DrawRankHeader(SchoolRankIcon(s, rank), _rankLabels[rank], practiceText, _segments);
                context.DrawSegmentLabels(_rankLabels, SchoolRankIcons(s));
                context.BeginTwoColumns();
                int affinityGrade = MagicAffinityRules.Grade(MagicProgressionRuntime.GetAffinityPoints(player, school), MagicProgressionRuntime.GetRank(player, school));
                context.DrawStat(Tr.Get("magic_affinity_title"), string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_affinity_row"),
                    affinityGrade, UnityEngine.Mathf.RoundToInt((MagicAffinityRules.PowerMultiplier(affinityGrade) - 1f) * 100f),
                    UnityEngine.Mathf.RoundToInt((1f - MagicAffinityRules.CostMultiplier(affinityGrade)) * 100f)));
                if (!maximum) DrawGateBox(context, player, s, progress);
                context.NextColumn();
                context.DrawSubtitle(Tr.Get("magic_log_title"));
                // The log is read from the player's custom data, or from null when there is no
                // player.
                List<MagicPracticeLog.Entry> log = MagicPracticeLog.Read(player != null ? player.m_customData : null, school);
                if (log.Count == 0) context.DrawParagraph(Tr.Get("magic_log_empty"));
                for (int i = 0; i < log.Count; i++) context.DrawLogRow(LogText(log[i].Source),
                    "+" + log[i].Amount.ToString("0", CultureInfo.InvariantCulture));
                context.EndTwoColumns();
            }
            else DrawSpells(context, s);
        }

        /// <summary>
        /// Draws the spell detail view and grid only when the school has at least one card;
        /// otherwise just the title.
        /// </summary>
        private void DrawSpells(IJournalContext context, int s)
        {
            context.DrawSubtitle(Tr.Get("magic_spells_title"));
            if (_schoolCards[s].Count > 0)
            {
                context.DrawSpace(4f);
                context.DrawPowerDetail(PageId);
                context.DrawPowerGrid(PageId, _schoolCards[s]);
            }
        }

        /// <summary>
        /// Collects the checks that stand between the player and the next rank: a world boss flag,
        /// a trial count, a defeat count or a reserve level, then draws them as one checklist.
        /// </summary>
        private void DrawGateBox(IJournalContext context, Player player, int s, MagicProgressionStatus progress)
        {
            MagicSchool school = Schools[s];
            _gateRows.Clear();
            int next = progress.NextRank;
            // Only ranks 3 to 6 have a world gate; any other next rank adds no boss row.
            string requirement = next == 3 ? "magic_gate_elder"
                : next == 4 ? "magic_gate_bonemass" : next == 5 ? "magic_gate_yagluth" : next == 6 ? "magic_gate_queen" : null;
            if (requirement != null)
            {
                MagicWorldGates gates = MagicProgressionRuntime.WorldGates();
                // Ranks 6, 4 and 5 read their own flags; rank 3 falls through to the last flag.
                bool defeated = next == 6 ? gates.QueenDefeated : next == 4 ? gates.BonemassDefeated
                    : (next == 5 ? gates.YagluthDefeated : gates.ElderDefeated);
                _gateRows.Add(new JournalCheck(Tr.Get(requirement), Tr.Get(defeated ? "magic_gate_done" : "magic_gate_pending"), defeated, -1f));
            }
            if (next == 3 || next == 5 || next == 6)
            {
                MagicSchoolTrials trials = MagicProgressionRuntime.GetTrials(player, school);
                // Rank 6 needs the boss trial once, rank 5 three Seekers and rank 3 three Trolls;
                // for example 2 trolls shows "2 / 3" with progress 0.67.
                int sum = next == 6 ? (trials.Boss ? 1 : 0) : (next == 5 ? trials.Seekers : trials.Trolls);
                int needed = next == 6 ? 1 : 3;
                // Schools that assist victories use the "_assist" variant of the trial label.
                string assist = MagicGateRules.AssistsVictory(school) ? "_assist" : string.Empty;
                string label = next == 6 ? "magic_trial_god" : (next == 5 ? "magic_trial_emperor" : "magic_trial_saint");
                _gateRows.Add(new JournalCheck(Tr.Get(label + assist), sum.ToString() + " / " + needed.ToString(), sum >= needed, (float)sum / needed));
            }
            // A zero defeat requirement shows a full bar instead of dividing by zero.
            if (progress.Blocker == MagicProgressionBlocker.Defeats) _gateRows.Add(new JournalCheck(Tr.Get("magic_card_next_defeats"), progress.CurrentDefeats.ToString() + " / " + progress.RequiredDefeats.ToString(), false, progress.RequiredDefeats > 0 ? (float)progress.CurrentDefeats / progress.RequiredDefeats : 1f));
            if (progress.Blocker == MagicProgressionBlocker.ManaReserve)
            {
                float reserveLevel = player != null && MagicReserveSkill.Reserve != Skills.SkillType.None ? player.GetSkillLevel(MagicReserveSkill.Reserve) : 0f;
                _gateRows.Add(new JournalCheck(Tr.Get("magic_card_next_reserve"),
                    reserveLevel.ToString("0", CultureInfo.InvariantCulture) + " / " + progress.RequiredReserve.ToString("0", CultureInfo.InvariantCulture),
                    false, progress.RequiredReserve > 0f ? reserveLevel / progress.RequiredReserve : 1f));
            }
            // Without any gate rows the box shows the school's practice spells; otherwise it
            // explains which kind of trial counts.
            string note = _gateRows.Count == 0 ? _practiceNotes[s] : Tr.Get(next == 6 ? "magic_trial_type_presence"
                : (MagicGateRules.AssistsVictory(school) ? "magic_trial_type_assist"
                    : (school == MagicSchool.Summoning ? "magic_trial_type_summon" : "magic_trial_type_kill")));
            string title = string.Format(CultureInfo.InvariantCulture, Tr.Get(_gateRows.Count > 0 ? "magic_gate_box_title" : "magic_gate_box_practice"), Tr.Get("magic_rank_" + next));
            context.DrawChecklist(title, Tr.Get("magic_gate_tag"), _gateRows, note);
        }

        private static string[][] _schoolRankIconCache;

        /// <summary>
        /// Icons for all seven ranks of a school are built once and kept for every later call; an
        /// out-of-range index uses school 0.
        /// </summary>
        private static string[] SchoolRankIcons(int school)
        {
            if (_schoolRankIconCache == null) _schoolRankIconCache = new string[Schools.Length][];
            school = school < 0 || school >= Schools.Length ? 0 : school;
            if (_schoolRankIconCache[school] == null)
            {
                string[] icons = new string[7];
                for (int i = 0; i < icons.Length; i++) icons[i] = SchoolRankIcon(school, i);
                _schoolRankIconCache[school] = icons;
            }
            return _schoolRankIconCache[school];
        }

        private static string SchoolRankIcon(int school, int rank)
        {
            // An out-of-range school index falls back to the first school's plain icon.
            return school >= 0 && school < Schools.Length ? MagicRankIcons.Icon(Schools[school], rank) : SchoolIcons[0];
        }

        private static string SchoolName(int s)
        {
            return Tr.Get("school_" + Schools[s].ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Turns a practice log source into display text: an "s:" source names a spell cast, any
        /// other source is treated as a first victory over a creature.
        /// </summary>
        private static string LogText(string source)
        {
            if (source.StartsWith("s:", StringComparison.Ordinal))
            {
                string id = source.Substring(2);
                MagicSpellDefinition[] catalog = MagicSpellCatalog.All;
                // An "s:" source whose id matches no catalog spell shows the generic practice
                // text.
                for (int i = 0; i < catalog.Length; i++) if (catalog[i].Id == id)
                    return string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_log_cast"), Tr.Get(catalog[i].DisplayNameKey));
                return Tr.Get("magic_log_practice");
            }
            // Other sources longer than two characters have their first two characters dropped
            // before the prefab lookup.
            string key = source.Length > 2 ? source.Substring(2) : source;
            UnityEngine.GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(key) : null;
            // The creature's localized name is used when the prefab exists, has a Character and
            // localization is loaded; otherwise the raw key is shown.
            string creature = prefab != null && prefab.GetComponent<Character>() != null && global::Localization.instance != null
                ? global::Localization.instance.Localize(prefab.GetComponent<Character>().m_name) : key;
            return string.Format(CultureInfo.InvariantCulture, Tr.Get("magic_log_first_victory"), creature);
        }

        /// <summary>
        /// Lists the running study first, then one idea per school and each fusion candidate,
        /// skipping whichever is already running; a click stops or chooses a study.
        /// </summary>
        private void DrawStudy(IJournalContext context, Player player)
        {
            context.DrawSubtitle(Tr.Get("magic_study_section"));
            MagicSpellDefinition active = MagicStudyRuntime.ActiveSpell(player);
            // A click on the running study's button stops it, forces a card rebuild and ends the
            // section for this frame.
            if (active != null && context.DrawTrackCard(StudyCard(player, active)))
            {
                MagicStudyRuntime.Stop(player);
                _cardsRevision = long.MinValue;
                return;
            }
            // Despite its name, emptyList becomes true whenever any study card is drawn, so the
            // "none" paragraph appears only when nothing was listed.
            bool emptyList = active != null;
            for (int i=0;i<Schools.Length;i++)
            {
                MagicSpellDefinition s=_intuitions[i];
                if (s!=null && (active==null || s.Id!=active.Id))
                {
                    emptyList=true;
                    JournalTrackCard card=new JournalTrackCard(s.IconAssetId,Tr.Get(s.DisplayNameKey),
                        Tr.Get("magic_rank_"+((int)s.RequiredRank).ToString()),null,
                        string.Format(CultureInfo.InvariantCulture,Tr.Get("magic_study_idea"),Tr.Get("school_"+Schools[i].ToString().ToLowerInvariant())),
                        Tr.Get(active==null?"magic_study_choose":"magic_study_switch"),SchoolIcons[i],false);
                    // Choosing a study changes the player's magic data, so the cache is marked
                    // stale to rebuild on the next render.
                    if (context.DrawTrackCard(card)) { MagicStudyRuntime.Choose(player,s); _cardsRevision=long.MinValue; }
                }
            }
            for (int i=0;i<_fusions.Count;i++)
            {
                MagicSpellDefinition s=_fusions[i];
                if (active!=null && s.Id==active.Id) continue;
                emptyList=true;
                // Fusion candidates are read as having a secondary school; SecondarySchool.Value
                // is used without a check.
                string schools=Tr.Get("school_"+s.School.ToString().ToLowerInvariant())+" + "+Tr.Get("school_"+s.SecondarySchool.Value.ToString().ToLowerInvariant());
                JournalTrackCard card=new JournalTrackCard(s.IconAssetId,Tr.Get(s.DisplayNameKey),
                    Tr.Get("magic_rank_"+((int)s.RequiredRank).ToString()),null,
                    string.Format(CultureInfo.InvariantCulture,Tr.Get("magic_study_fusion_idea"),schools),
                    Tr.Get(active==null?"magic_study_choose":"magic_study_switch"),null,false);
                if (context.DrawTrackCard(card)) { MagicStudyRuntime.Choose(player,s); _cardsRevision=long.MinValue; }
            }
            // The hint names affinity grade 2 through its translated label.
            if (!emptyList) context.DrawParagraph("research", string.Format(CultureInfo.InvariantCulture,Tr.Get("magic_study_none"),
                Tr.Get("magic_affinity_grade_"+2.ToString())));
        }

        /// <summary>
        /// Loads the spell's three phase values into the shared _studyProgress buffer and builds
        /// one bar per phase; bars after the current phase are flagged by the last bar argument.
        /// </summary>
        private JournalTrackCard StudyCard(Player player,MagicSpellDefinition spell)
        {
            MagicStudyRuntime.LoadProgress(player,spell,_studyProgress);
            MagicStudyPhase phase=MagicStudyRules.Phase(_studyProgress,spell.RequiredRank);
            JournalTrackBar[] bars=new JournalTrackBar[3];
            for (int i=0;i<3;i++)
            {
                float needed=MagicStudyRules.Needed((MagicStudyPhase)i,spell.RequiredRank);
                // The third phase is shown as minutes and seconds; the first two as whole numbers
                // against their target.
                string detail=i==2?Minutes(_studyProgress[i])+" / "+Minutes(needed):_studyProgress[i].ToString("0",CultureInfo.InvariantCulture)+" / "+needed.ToString("0",CultureInfo.InvariantCulture);
                // A phase with no requirement shows a full bar instead of dividing by zero.
                bars[i]=new JournalTrackBar(Tr.Get("magic_study_phase_name_"+i.ToString()),needed<=0f?1f:_studyProgress[i]/needed,detail,i>(int)phase);
            }
            string school=Tr.Get("school_"+spell.School.ToString().ToLowerInvariant());
            // In the experiment phase fusion spells name both schools and other spells name the
            // rank below the required one, for example rank 2 for a rank-3 spell; later phases use
            // key magic_study_next_ with the phase number capped at 2.
            string line=phase==MagicStudyPhase.Experiment && MagicStudyRules.IsFusion(spell)
                ? string.Format(CultureInfo.InvariantCulture,Tr.Get("magic_study_next_fusion"),school,Tr.Get("school_"+spell.SecondarySchool.Value.ToString().ToLowerInvariant()))
                : phase==MagicStudyPhase.Experiment?string.Format(CultureInfo.InvariantCulture,Tr.Get("magic_study_next_1"),school,Tr.Get("magic_rank_"+Math.Max(0,(int)spell.RequiredRank-1))):
                string.Format(CultureInfo.InvariantCulture,Tr.Get("magic_study_next_"+Math.Min(2,(int)phase)),school);
            // Spells learned through fusion get no school icon; others use the icon at their
            // primary school's index.
            return new JournalTrackCard(spell.IconAssetId,Tr.Get(spell.DisplayNameKey),Tr.Get("magic_study_studying"),bars,line,Tr.Get("magic_study_stop"),spell.LearningSource==MagicLearningSource.Fusion?null:SchoolIcons[Array.IndexOf(Schools,spell.School)],true);
        }

        /// <summary>
        /// Floors to whole seconds and formats as minutes:seconds, for example 125.7 gives "2:05".
        /// </summary>
        private static string Minutes(float seconds)
        {
            int s=UnityEngine.Mathf.FloorToInt(seconds);
            return (s/60).ToString(CultureInfo.InvariantCulture)+":"+(s%60).ToString("00",CultureInfo.InvariantCulture);
        }
    }
}
