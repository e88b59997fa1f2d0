/*
 * Supplies one journal page that shows weapon mastery, techniques, talents and guidance for the
 * loadout picked in the combat catalog. RenderPage draws the loadout tabs, then four section tabs,
 * and routes to the progress, skills, passives or guide section. The chosen section is kept in an
 * instance field between renders. The static HeaderSegments list is shared by every rank header,
 * so each caller refills it with FillSegments immediately before drawing the header. Next-step
 * titles are cached statically and rebuilt when the translated tag text changes.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed class SwordJournalPageProvider : IJournalPageProvider
    {
        public const string PageId = "sword_techniques";
        public const string Id = "elriren.mt.weapons.journal";
        public const int DefaultPriority = 10;
        private static readonly JournalPageDescriptor[] Pages = new JournalPageDescriptor[]
        { new JournalPageDescriptor(PageId, "journal_page_sword",
            DefaultPriority, "combat", "martial") };
        /// <summary>
        /// These icons are only requested in PreloadIcons.
        /// </summary>
        private static readonly string[] WeaponBadgeIcons =
            new string[] { "weapon_badge_sword", "weapon_badge_axe", "weapon_badge_club",
                "weapon_badge_knives", "weapon_badge_spear", "weapon_badge_polearm",
                "weapon_badge_bow", "weapon_badge_crossbow" };
        /// <summary>
        /// Maps loadout ids to a mastery kind, title key and icon. Swords and crossbows have no
        /// entry and are handled separately by loadout id. Only the fist and bow entries carry
        /// guide text.
        /// </summary>
        private static readonly WeaponPage[] WeaponPages = new WeaponPage[]
        {
            new WeaponPage("weapon.spears", WeaponMasteryKind.Spears, "weapon_mastery_spears", "weapon_badge_spear"),
            new WeaponPage("weapon.clubs", WeaponMasteryKind.Clubs, "weapon_mastery_clubs", "weapon_badge_club"),
            new WeaponPage("weapon.axes", WeaponMasteryKind.Axes, "weapon_mastery_axes", "weapon_badge_axe"),
            new WeaponPage("weapon.knives", WeaponMasteryKind.Knives, "weapon_mastery_knives", "weapon_badge_knives"),
            new WeaponPage("weapon.polearms", WeaponMasteryKind.Polearms, "weapon_mastery_polearms", "weapon_badge_polearm"),
            new WeaponPage("weapon.fists", WeaponMasteryKind.Fists, "weapon_mastery_fists",
                "fist_air", "fist_air", "fist_mastery_guide"),
            new WeaponPage("weapon.bows", WeaponMasteryKind.Bows, "weapon_mastery_bows",
                "weapon_badge_bow", "weapon_badge_bow", "bow_mastery_scaling")
        };
        /// <summary>
        /// This array is indexed in step with BadgeNames, and the school index passed to
        /// DrawSchoolHeader must be 0, 1 or 2.
        /// </summary>
        private static readonly SwordStyle[] BadgeStyles =
            new SwordStyle[] { SwordStyle.Sword, SwordStyle.Water, SwordStyle.North };
        private static readonly string[] BadgeNames = new string[]
        { "sword_style_sword", "sword_style_water", "sword_style_north" };
        private readonly string[] _sectionLabels = new string[4];
        /// <summary>
        /// These hold the names of ranks 1 through 7 and are refreshed on every render, so a
        /// language change shows up at once.
        /// </summary>
        private readonly string[] _rankLabels = new string[7];
        private static readonly List<float> HeaderSegments = new List<float>(8);
        /// <summary>
        /// Index i holds the title for reaching rank i + 1, and the last index holds the title for
        /// maximum mastery.
        /// </summary>
        private static readonly string[] NextRankTitles = new string[8];
        /// <summary>
        /// This stores the last translated tag text; a different value means the titles must be
        /// rebuilt.
        /// </summary>
        private static string _nextStepLanguage;
        private static string _nextStepTag;
        private readonly CombatJournalCatalog _combatCatalog =
            new CombatJournalCatalog();
        /// <summary>
        /// The section starts at 0 (progress) and keeps its value when the context cannot draw
        /// tabs.
        /// </summary>
        private int _section;
        public string ProviderId { get { return Id; } }
        public int Priority { get { return DefaultPriority; } }
        internal static void PreloadIcons()
        {
            for (int i = 0; i < WeaponBadgeIcons.Length; i++)
                IconService.GetIcon(WeaponBadgeIcons[i]);
        }

        public IReadOnlyList<JournalPageDescriptor> GetPages()
        {
            return Pages;
        }

        public void RenderPage(string pageId, IJournalContext context)
        {
            // Any other page id is ignored. The session may be null when no plugin is current, and
            // the sections below handle that.
            if (context == null || pageId != PageId) return;
            MTSwordPlugin plugin = MTSwordPlugin.Current;
            SwordPlayerSession session = plugin?.Session;
            _combatCatalog.DrawTabs(context, session);
            _sectionLabels[0] = Tr.Get("journal_tab_progress");
            _sectionLabels[1] = Tr.Get("journal_tab_skills");
            string loadout = _combatCatalog.SelectedLoadoutId;
            // With no loadout selected, the passives tab shows no point count.
            int talentPoints = loadout == null ? 0 : WeaponTalentProvider.Instance.AvailablePoints(loadout);
            _sectionLabels[2] = talentPoints > 0
                ? Tr.Get("journal_tab_passives") + " (" + talentPoints + ")"
                : Tr.Get("journal_tab_passives");
            _sectionLabels[3] = Tr.Get("journal_tab_guide");
            IJournalTabsContext selector = context as IJournalTabsContext;
            // The tabs call returns the section the user picked, starting from the stored one.
            if (selector != null) _section = selector.DrawTabs(_sectionLabels, _section);
            for (int i = 0; i < _rankLabels.Length; i++)
                _rankLabels[i] = MasteryLadderJournal.RankName(i + 1);
            context.DrawSpace(8.0f);

            string support = _combatCatalog.SelectedLoadoutId;
            if (_section == 1)
            {
                _combatCatalog.DrawPowers(context, PageId);
                return;
            }
            // Spears get an extra passive description before their tree. A talent tree is drawn
            // for any listed weapon page or for swords; every other loadout gets a no-tree
            // paragraph.
            if (_section == 2)
            {
                if (support == "weapon.spears")
                    context.DrawParagraph(Tr.Get("spear_echo_passive_desc"));
                if (Find(support) != null || support == "weapon.swords")
                    context.DrawTalentTree(support);
                else context.DrawParagraph(Tr.Get("journal_no_talent_tree"));
                return;
            }
            if (_section == 3)
            {
                DrawGuide(context, support, session);
                return;
            }
            DrawProgress(context, session, support);
        }

        /// <summary>
        /// Swords use the style-based mastery. Listed weapons use weapon mastery. Crossbows get
        /// their guide text, and any other loadout gets a general utilities note.
        /// </summary>
        private void DrawProgress(IJournalContext context, SwordPlayerSession session, string loadout)
        {
            if (loadout == "weapon.swords")
            {
                DrawMainSwordMastery(context, session);
                return;
            }
            WeaponPage support = Find(loadout);
            if (support == null)
                context.DrawParagraph(Tr.Get(loadout == "weapon.crossbows"
                    ? "weapon_mastery_crossbows_guide" : "journal_utilities_progress"));
            else DrawWeaponMastery(context, session, support.Kind,
                support.TitleKey, support.IconId);
        }

        /// <summary>
        /// Values fall back to 0 without a session. At rank 7 or higher the next threshold is 0, so
        /// the counter shows experience alone.
        /// </summary>
        private void DrawMainSwordMastery(IJournalContext context, SwordPlayerSession session)
        {
            int experience = session?.Progress.ExperienceFor(SwordStyle.Sword) ?? 0;
            int rank = session?.Progress.RankFor(SwordStyle.Sword) ?? 0;
            int next = rank >= 7 ? 0 : SwordMasteryRules.NextThreshold(rank);
            JournalRankHeaderExtensions.FillSegments(HeaderSegments, 7, rank, SwordMasteryRules.ProgressToNextRank(experience, rank));
            DrawMasteryHeader(context, "weapon.swords", Tr.Get("sword_style_sword"),
                rank, Counter(experience, next));
            context.BeginTwoColumns();
            // The next-rank gate is drawn only when a session exists, because it needs the trial
            // data.
            if (session != null)
                MasteryLadderJournal.DrawNextGate(context, experience, rank,
                    session.Progress.Trials, true);
            context.DrawSubtitle(Tr.Get("mastery_schools"));
            // Indexes 1 and 2 draw the water and north school headers from BadgeStyles.
            DrawSchoolHeader(context, session, 1);
            DrawSchoolHeader(context, session, 2);
            MasteryLadderJournal.DrawSaintChoice(context, session, "weapon.swords", rank);
            context.NextColumn();
            MasteryLadderJournal.DrawLadder(context);
            context.EndTwoColumns();
        }

        private static void DrawGuide(IJournalContext context, string loadout, SwordPlayerSession session)
        {
            // Crossbows return early with only their guide. Other loadouts get the next-step
            // callout, then two columns: study notes and school passive on the left, experience
            // sources on the right.
            WeaponPage page = Find(loadout);
            if (loadout == "weapon.crossbows")
            {
                context.DrawParagraph("weapon_badge_crossbow",
                    Tr.Get("weapon_mastery_crossbows_guide"));
                return;
            }
            DrawNextStep(context, loadout, page, session);
            context.BeginTwoColumns();
            context.DrawSubtitle(Tr.Get("sword_study_title"));
            context.DrawParagraph("guidance", Tr.Get("sword_journal_intro"));
            context.DrawParagraph("practice", Tr.Get(loadout == "weapon.swords"
                ? "sword_journal_progress_sources" : "weapon_mastery_progress_sources"));
            if (page != null)
            {
                SwordStyle school = WeaponSchoolRules.SchoolFor(page.Kind);
                context.DrawSubtitle(Tr.Get("mastery_school"));
                // Any school other than water is described with the north passive text.
                context.DrawParagraph(Tr.Get(school == SwordStyle.Water
                    ? "mastery_school_water_passive" : "mastery_school_north_passive"));
                if (page.GuideKey != null)
                    context.DrawParagraph(page.GuideIcon, Tr.Get(page.GuideKey));
            }
            // The repair note appears only when no loadout is selected.
            if (loadout == null)
                context.DrawParagraph("master_repair", Tr.Get("master_repair_desc"));
            context.DrawParagraph(Tr.Get("sword_study_first_steps"));
            context.DrawParagraph(Tr.Get("sword_study_next_step"));
            context.DrawParagraph("guidance", Tr.Get("prepared_marks_guide"));

            context.NextColumn();
            MasteryLadderJournal.DrawExperienceSources(context,
                page != null && page.Kind == WeaponMasteryKind.Bows);
            context.EndTwoColumns();
        }

        /// <summary>
        /// Uses ordinal comparison and returns null for a null or unlisted loadout.
        /// </summary>
        private static WeaponPage Find(string loadout)
        {
            for (int i = 0; i < WeaponPages.Length; i++)
                if (string.Equals(WeaponPages[i].Loadout, loadout, System.StringComparison.Ordinal))
                    return WeaponPages[i];
            return null;
        }

        /// <summary>
        /// Uses the kind's own maximum rank, unlike the fixed 7 used for swords.
        /// </summary>
        private void DrawWeaponMastery(IJournalContext context, SwordPlayerSession session,
            WeaponMasteryKind kind, string titleKey, string iconId)
        {
            int experience = session != null ? session.WeaponMastery.Experience(kind) : 0;
            int rank = session != null ? session.WeaponMastery.Rank(kind) : 0;
            int maximum = WeaponMasteryRules.MaximumRankFor(kind);
            int next = rank >= maximum ? 0
                : WeaponMasteryRules.NextThreshold(kind, rank);
            int minimum = WeaponMasteryRules.MinimumExperience(kind, rank);
            // The progress fraction is taken within the current rank's span and clamped to 0–1.
            // For example, a minimum of 100, a next threshold of 300 and 200 experience give 0.5.
            // When next is not above minimum, including 0 at maximum rank, the progress is 0.
            float progress = next > minimum
                ? Mathf.Clamp01((float)(experience - minimum) / (next - minimum)) : 0.0f;
            JournalRankHeaderExtensions.FillSegments(HeaderSegments, maximum, rank, progress);
            DrawMasteryHeader(context, WeaponMasterySkillMap.GetLoadoutId(kind),
                Tr.Get(titleKey), rank, Counter(experience, rank >= maximum ? 0 : next));
            context.BeginTwoColumns();
            // At maximum rank a mastered note replaces the next-rank gate.
            if (rank >= maximum)
                context.DrawParagraph("mastery", Tr.Get("sword_journal_mastery_max"));
            else if (session != null)
                MasteryLadderJournal.DrawNextGate(context, experience, rank,
                    session.WeaponMastery.Trials(kind), false);
            context.DrawSubtitle(Tr.Get("mastery_school"));
            // The school's int value is used as the badge index, so it must line up with
            // BadgeStyles and BadgeNames.
            DrawSchoolHeader(context, session,
                (int)WeaponSchoolRules.SchoolFor(kind));
            MasteryLadderJournal.DrawSaintChoice(context, session,
                WeaponMasterySkillMap.GetLoadoutId(kind), rank);
            context.NextColumn();
            MasteryLadderJournal.DrawLadder(context);
            context.EndTwoColumns();
        }

        /// <summary>
        /// Refills the shared segments with this style's progress over 7 ranks before drawing its
        /// header. The same refill-then-draw order applies to every rank header.
        /// </summary>
        private void DrawSchoolHeader(IJournalContext context,
            SwordPlayerSession session, int i)
        {
            int experience = session?.Progress.ExperienceFor(BadgeStyles[i]) ?? 0;
            int rank = session?.Progress.RankFor(BadgeStyles[i]) ?? 0;
            int next = rank >= 7 ? 0 : SwordMasteryRules.NextThreshold(rank);
            JournalRankHeaderExtensions.FillSegments(HeaderSegments, 7, rank, SwordMasteryRules.ProgressToNextRank(experience, rank));
            context.DrawRankHeader(null, Tr.Get(BadgeNames[i]) + " · " + MasteryLadderJournal.RankName(rank),
                Counter(experience, next), HeaderSegments);
            context.DrawSegmentLabels(_rankLabels);
        }

        private void DrawMasteryHeader(IJournalContext context, string loadout,
            string title, int rank, string counter)
        {
            context.DrawSubtitle(title);
            context.DrawRankHeader(WeaponJournalRankArt.RankIcon(loadout, rank),
                MasteryLadderJournal.RankName(rank), counter, HeaderSegments);
            context.DrawSegmentLabels(_rankLabels, WeaponJournalRankArt.RoadIcons(loadout));
        }

        /// <summary>
        /// The translated tag text works as a language check. When it changes, all titles are
        /// rebuilt so cached strings never mix two languages.
        /// </summary>
        private static void DrawNextStep(IJournalContext context, string loadout,
            WeaponPage page, SwordPlayerSession session)
        {
            string language = Tr.Get("guide_next_step_tag");
            if (_nextStepLanguage != language)
            {
                _nextStepLanguage = language;
                _nextStepTag = language;
                for (int i = 0;i < NextRankTitles.Length;i++)
                    NextRankTitles[i] = i + 1 < NextRankTitles.Length
                        ? string.Format(CultureInfo.CurrentCulture, Tr.Get("guide_next_rank_title"), MasteryLadderJournal.RankName(i + 1))
                        : Tr.Get("guide_mastery_max_title");
            }
            int rank = 0;
            if (session != null)
                rank = loadout == "weapon.swords"
                    ? session.Progress.RankFor(SwordStyle.Sword)
                    : page != null ? session.WeaponMastery.Rank(page.Kind) : 0;
            // The rank is clamped to 0–7. For example, rank 2 shows the title for reaching rank 3
            // with the rank-3 icon. Rank 7 or higher shows the maximum-mastery title with the
            // rank-8 icon.
            rank = Mathf.Clamp(rank, 0, NextRankTitles.Length - 1);
            string icon = WeaponJournalRankArt.RankIcon(loadout, rank + 1);
            context.DrawCallout(icon, _nextStepTag, NextRankTitles[rank],
                Tr.Get("sword_study_next_step"));
        }

        /// <summary>
        /// Numbers use group separators and no decimals in the current culture; for example, 1234
        /// and 2000 give "1,234 / 2,000 XP" under US English. A next value of 0 or less drops the
        /// target.
        /// </summary>
        private static string Counter(int experience, int next)
        {
            return next > 0
                ? experience.ToString("N0", CultureInfo.CurrentCulture) + " / " +
                  next.ToString("N0", CultureInfo.CurrentCulture) + " XP"
                : experience.ToString("N0", CultureInfo.CurrentCulture) + " XP";
        }
        /// <summary>
        /// Holds a listed weapon page's settings, fixed at construction. The guide icon and key are
        /// optional, and the guide paragraph is drawn only when the key is set.
        /// </summary>
        private sealed class WeaponPage
        {
            internal readonly string Loadout;
            internal readonly string TitleKey;
            internal readonly string IconId;
            internal readonly string GuideIcon;
            internal readonly string GuideKey;
            internal readonly WeaponMasteryKind Kind;
            internal WeaponPage(string loadout, WeaponMasteryKind kind,
                string titleKey, string iconId,
                string guideIcon = null, string guideKey = null)
            {
                Loadout = loadout; Kind = kind; TitleKey = titleKey; IconId = iconId;
                GuideIcon = guideIcon; GuideKey = guideKey;
            }
        }

    }
}
