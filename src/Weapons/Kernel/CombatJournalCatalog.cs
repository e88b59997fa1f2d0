/*
 * Builds the combat journal's weapon tabs and power cards from the sword action provider's
 * descriptors, sorting each action into one of ten categories. DrawTabs calls Refresh, and
 * DrawPowers only reads what that left behind, so DrawTabs has to run first. Refresh fingerprints
 * the session, the language, every weapon's journal revision and each descriptor's usage and
 * learned state. It rebuilds the titles, cards and counts only when that fingerprint changes. The
 * selected tab lives in _selectedCategoryIndex and is handed to whichever tab control the journal
 * context offers.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed class CombatJournalCatalog
    {
        /// <summary>
        /// One tab's data: a fixed loadout, title key and icon, plus Title, KnownCount and Cards,
        /// which Refresh clears and refills on every rebuild.
        /// </summary>
        private sealed class Category
        {
            internal readonly string LoadoutId;
            internal readonly string TitleKey;
            internal readonly string IconId;
            internal string Title;
            internal int KnownCount;
            internal readonly List<JournalPowerCard> Cards = new List<JournalPowerCard>();

            internal Category(string loadoutId, string titleKey, string iconId)
            {
                LoadoutId = loadoutId;
                TitleKey = titleKey;
                IconId = iconId;
            }
        }

        private readonly SwordActionProvider _actions = new SwordActionProvider();
        /// <summary>
        /// Array order sets tab order. The utilities entry has to stay last with a null LoadoutId,
        /// because FindCategory sends global, util_ and unmatched actions to the final element.
        /// </summary>
        private readonly Category[] _categories =
        {
            new Category("weapon.swords", "action_loadout_swords", "weapon_badge_sword"),
            new Category("weapon.axes", "action_loadout_axes", "weapon_badge_axe"),
            new Category("weapon.clubs", "action_loadout_clubs", "weapon_badge_club"),
            new Category("weapon.knives", "action_loadout_knives", "weapon_badge_knives"),
            new Category("weapon.spears", "action_loadout_spears", "weapon_badge_spear"),
            new Category("weapon.polearms", "action_loadout_polearms", "weapon_badge_polearm"),
            new Category("weapon.fists", "action_loadout_fists", "fist_air"),
            new Category("weapon.bows", "action_loadout_bows", "weapon_badge_bow"),
            new Category("weapon.crossbows", "combat_category_crossbows", "weapon_badge_crossbow"),
            new Category(null, "combat_category_utilities", "martial")
        };

        private SwordPlayerSession _session;
        /// <summary>
        /// Stays -1 until the first rebuild stores a real fingerprint.
        /// </summary>
        private long _snapshotRevision = -1;
        private string _language;
        private string _emptyText;
        private string _crossbowText;
        private int _knownCount;
        /// <summary>
        /// Written back from the tab control each draw; DrawPowers clamps it before indexing.
        /// </summary>
        private int _selectedCategoryIndex;
        private string[] _tabLabels;
        /// <summary>
        /// Parallel to _tabLabels: the per-tab ids passed to icon tabs, with "martial" used for the
        /// utilities tab, which has no loadout.
        /// </summary>
        private string[] _tabLoadouts;

        internal int SelectedCategoryIndex { get { return _selectedCategoryIndex; } }
        internal string SelectedLoadoutId
        {
            get
            {
                // Returns null for the utilities tab and for any index outside the table.
                if (_categories == null || _selectedCategoryIndex < 0 ||
                    _selectedCategoryIndex >= _categories.Length) return null;
                return _categories[_selectedCategoryIndex].LoadoutId;
            }
        }

        internal void DrawTabs(IJournalContext context, SwordPlayerSession session)
        {
            // Refresh first, so titles are current before labels are built from them.
            Refresh(session);
            // Both arrays are allocated once and reused. Since _categories is a fixed readonly
            // array, this check only passes on the first call.
            if (_tabLabels == null || _tabLabels.Length != _categories.Length)
            {
                _tabLabels = new string[_categories.Length];
                _tabLoadouts = new string[_categories.Length];
                for (int i = 0; i < _categories.Length; i++)
                    _tabLoadouts[i] = _categories[i].LoadoutId ?? "martial";
            }
            for (int i = 0; i < _categories.Length; i++)
            {
                string title = _categories[i].Title;
                // A weapon with untouched trainable points carries the count
                // on its own tab (utilities have no weapon of their own).
                int available = _categories[i].LoadoutId != null
                    ? WeaponTalentProvider.Instance.AvailablePoints(_categories[i].LoadoutId)
                    : 0;
                // For example, a title "Swords" with 2 available points becomes "Swords (2)"; zero
                // points leaves the bare title.
                _tabLabels[i] = available > 0
                    ? title + " (" + available + ")"
                    : title;
            }
            // Icon tabs take priority over plain tabs; a context offering neither leaves the
            // selection unchanged.
            IJournalIconTabsContext iconTabs = context as IJournalIconTabsContext;
            if (iconTabs != null)
                _selectedCategoryIndex = iconTabs.DrawIconTabs(_tabLabels, _tabLoadouts, _selectedCategoryIndex);
            else
            {
                IJournalTabsContext tabs = context as IJournalTabsContext;
                if (tabs != null) _selectedCategoryIndex = tabs.DrawTabs(_tabLabels, _selectedCategoryIndex);
            }
        }

        internal void DrawPowers(IJournalContext context, string pageId)
        {
            // Clamps the index into 0..Length-1: with ten categories, 12 shows the utilities tab
            // and -1 shows the first tab.
            int index = Math.Max(0, Math.Min(_selectedCategoryIndex, _categories.Length - 1));
            Category category = _categories[index];
            // An empty category shows guidance instead of a grid, with crossbows getting their own
            // message. When the session is null, every category is empty.
            if (category.Cards.Count == 0)
            {
                context.DrawParagraph("guidance",
                    category.LoadoutId == "weapon.crossbows"
                        ? _crossbowText : _emptyText);
                return;
            }
            context.DrawPowerDetail(pageId);
            // Shows known against total cards, for example "· 3 / 5" when three of five powers are
            // learned.
            context.DrawSubtitle(Tr.Get("sword_journal_powers_title") + " · " + category.KnownCount + " / " + category.Cards.Count);
            context.DrawPowerGrid(pageId, category.Cards);
            context.DrawSpace(6f);
        }

        private void Refresh(SwordPlayerSession session)
        {
            // The translation of a fixed key serves as the language fingerprint: it changes
            // whenever the active language changes.
            string language = Tr.Get("journal_page_sword");
            IReadOnlyList<Foundation.Public.Actions.ActionDescriptor> descriptors = _actions.GetDescriptors();
            // A rolling hash seeded with 17 and multiplied by 37 per term. Any change in one
            // weapon's detail revision alters the result and forces a rebuild.
            long revision = 17;
            // Talent ranks join the snapshot: respeccing on a shrine must
            // redraw costs, cooldowns and cast numbers live.
            revision = revision * 37 + KnifeJournalDetails.Revision(session);
            revision = revision * 37 + BowJournalDetails.Revision(session);
            revision = revision * 37 + AxeJournalDetails.Revision(session);
            // Spear and atgeir revisions are first combined with their own factor of 31, then join
            // the chain as one term.
            revision = revision * 37 + SpearJournalDetails.Revision(session) * 31 + AtgeirJournalDetails.Revision(session);
            revision = revision * 37 + ClubJournalDetails.Revision(session);
            revision = revision * 37 + FistJournalDetails.Revision(session);
            revision = revision * 37 + UtilityJournalDetails.Revision(session);
            revision = revision * 37 + SwordJournalDetails.Revision(session);
            // Each descriptor adds UsageRevision*2 plus 1 when known. A usage revision of 5 adds
            // 11 if learned and 10 if not, so learning a power changes the hash even when usage is
            // unchanged.
            for (int i = 0; i < descriptors.Count; i++)
                revision = revision * 37 + (descriptors[i].UsageRevision * 2 + (_actions.IsKnown(descriptors[i].ActionId) ? 1 : 0));
            // Skips the rebuild when the same session object, language and fingerprint were seen
            // on the previous call.
            if (ReferenceEquals(session, _session) && language == _language && revision == _snapshotRevision) return;

            _session = session;
            _language = language;
            _snapshotRevision = revision;
            _knownCount = 0;
            _emptyText = Tr.Get("sword_journal_none_learned");
            _crossbowText = Tr.Get("combat_crossbows_no_techniques");
            // Empties every category and retranslates its title before the second overload refills
            // the cards.
            for (int i = 0; i < _categories.Length; i++)
            {
                _categories[i].Cards.Clear();
                _categories[i].KnownCount = 0;
                _categories[i].Title = Tr.Get(_categories[i].TitleKey);
            }
            Refresh(session, descriptors);
        }

        private void Refresh(SwordPlayerSession session, IReadOnlyList<Foundation.Public.Actions.ActionDescriptor> descriptors)
        {
            // Learned powers are added in the first pass and locked ones in the second, so each
            // category lists known cards before locked ones. A null session skips both passes and
            // leaves every category empty.
            for (int pass = 0; pass < 2 && session != null; pass++)
            for (int i = 0; i < descriptors.Count; i++)
            {
                Foundation.Public.Actions.ActionDescriptor descriptor = descriptors[i];
                bool known = _actions.IsKnown(descriptor.ActionId);
                // Pass 0 keeps known actions; pass 1 keeps the rest.
                if (known != (pass == 0)) continue;
                Category category = FindCategory(descriptor.ActionId, descriptor.LoadoutId);
                WeaponPowerRequirement mastery = SwordActionProvider.RequirementFor(session, descriptor.ActionId);
                // Only powers on the mastery ladder get a rank name; others pass null.
                string rank = mastery != null && mastery.OnLadder
                    ? MasteryLadderJournal.RankName(mastery.Required) : null;
                string requirement;
                // Locked ladder powers whose rank isn't met show the training text with the
                // required and current rank names. Other locked powers show the provider's
                // requirement text, or the generic locked text when that is null.
                if (!known)
                    requirement = mastery != null && mastery.OnLadder && !mastery.RankMet
                        ? string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("tech_unlock_training"),
                            MasteryLadderJournal.RankName(mastery.Required), MasteryLadderJournal.RankName(mastery.Current))
                        : _actions.GetRequirementText(descriptor.ActionId) ?? Tr.Get("tech_locked");
                else requirement = Tr.Get("tech_available_rank");
                // The description runs through nested Describe calls, from knife innermost to
                // sword outermost, each taking the previous result as its prose. Knife and fist
                // return the prose unchanged for ids they don't support. Locked cards get the
                // unknown_weapon icon.
                category.Cards.Add(new JournalPowerCard(descriptor.ActionId, known ? descriptor.IconAssetId : "unknown_weapon", Translate(descriptor.DisplayNameKey),
                    SwordJournalDetails.Describe(descriptor.ActionId, UtilityJournalDetails.Describe(descriptor.ActionId, FistJournalDetails.Describe(descriptor.ActionId,
                        ClubJournalDetails.Describe(descriptor.ActionId, AtgeirJournalDetails.Describe(descriptor.ActionId,
                        SpearJournalDetails.Describe(descriptor.ActionId, AxeJournalDetails.Describe(descriptor.ActionId,
                        BowJournalDetails.Describe(descriptor.ActionId, KnifeJournalDetails.Describe(descriptor.ActionId,
                        Translate(descriptor.DescriptionKey), descriptor.Usage, session), descriptor.Usage, session), descriptor.Usage, session),
                        descriptor.Usage, session), descriptor.Usage, session), descriptor.Usage, session), descriptor.Usage, session), descriptor.Usage, session),
                        descriptor.Usage, session), requirement, known ? "learned" : "locked", known, descriptor.Usage, rank));
                // These per-category counts feed the subtitle in DrawPowers.
                if (known)
                {
                    _knownCount++;
                    category.KnownCount++;
                }
            }
        }

        private Category FindCategory(string actionId, string loadoutId)
        {
            // Knife powers marked global and any id starting with util_ go to the utilities tab
            // whatever their loadout.
            if (KnifePowerUsage.IsGlobal(actionId) || actionId.StartsWith("util_", StringComparison.Ordinal))
                return _categories[_categories.Length - 1];
            for (int i = 0; i < _categories.Length; i++)
                if (string.Equals(_categories[i].LoadoutId, loadoutId, StringComparison.Ordinal))
                    return _categories[i];
            // A loadout matching no entry also lands in utilities.
            return _categories[_categories.Length - 1];
        }

        private static string Translate(string key)
        {
            // Keys with the $mtsword_ prefix are looked up without it, so "$mtsword_x" is fetched
            // as "x"; other keys pass through unchanged.
            return Tr.Get(key.StartsWith("$mtsword_", StringComparison.Ordinal) ? key.Substring("$mtsword_".Length) : key);
        }
    }
}
