/*
 * Draws the merchant career page of the journal. It reads the local player's career XP and guild
 * rank and derives a level from one to seven. A segmented rank header shows the progress toward
 * the next level. Below it, a tab row picks one of four bodies: progress, trust with loaded market
 * stores, supplier agreements, or guide text. The selected tab and the reusable row and segment
 * lists are instance fields kept across renders. Level names are cached statically and refreshed
 * when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Localization;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Runtime;
using UnityEngine;

namespace PRIRONOR.Trade.Career
{
    // Merchant career journal page: a rank header over seven degrees and four tabs —
    // progress, clients, supplier agreements and a short guide.
    internal sealed class MerchantJournalPage : IJournalPageProvider
    {
        internal const string PageId = "trade_merchant";

        /// <summary>
        /// Index of the selected tab, kept between renders. Zero is the progress tab, and any value
        /// above 3 also falls through to progress.
        /// </summary>
        private int _tab;
        private readonly string[] _tabs = new string[4];
        private readonly List<JournalCheck> _rows = new List<JournalCheck>(3);
        private readonly List<float> _segments = new List<float>(8);

        private static readonly JournalPageDescriptor[] Pages =
        {
            new JournalPageDescriptor(PageId, "$mttrade_career_journal_title", 45, "trade")
        };

        /// <summary>
        /// Indexed by level minus one, in the same order as the career_level_1 to career_level_7
        /// keys.
        /// </summary>
        private static readonly string[] LevelIcons =
        {
            "trade_rank_apprentice", "trade_rank_peddler", "trade_rank_trader", "trade_rank_merchant",
            "trade_rank_factor", "trade_rank_magnate", "trade_rank_master",
        };

        private static readonly string[] LevelNamesCache = new string[7];
        private static string _levelLanguage;

        public string ProviderId { get { return "elriren.mt.trade.journal"; } }
        public int Priority { get { return 25; } }
        public IReadOnlyList<JournalPageDescriptor> GetPages() { return Pages; }

        private static string[] LevelNames()
        {
            // Current language only — read once, cache by identity of the value.
            string t = Tr.Get("career_level_1");
            // The translated first level name serves as the language marker. When it changes, all
            // seven names are fetched again.
            if (!string.Equals(_levelLanguage, t, StringComparison.Ordinal))
            {
                _levelLanguage = t;
                for (int i = 0; i < LevelNamesCache.Length; i++)
                    LevelNamesCache[i] = Tr.Get("career_level_" + (i + 1).ToString(CultureInfo.InvariantCulture));
            }
            return LevelNamesCache;
        }

        public void RenderPage(string pageId, IJournalContext context)
        {
            Player p = Player.m_localPlayer;
            if (!string.Equals(pageId, PageId, StringComparison.Ordinal) || context == null || p == null) return;
            context.DrawTitle(Tr.Get("career_journal_title"));

            long xp = MerchantCareer.Xp(p);
            int rank = TradeApi.GuildRankOf(p);
            // For example, level 3 gives next 4 and need XpFor(4). At level 7, next and need are
            // both 0, meaning there is no further level.
            int level = MerchantCareerRules.Level(xp, rank);
            int next = level < 7 ? level + 1 : 0;
            int need = next > 0 ? MerchantCareerRules.XpFor(next) : 0;

            // The fraction xp/need fills the current segment. It is 0 at the top level, where need
            // is 0.
            JournalRankHeaderExtensions.FillSegments(_segments, 7, level,
                need > 0 ? (float)xp / need : 0f);
            JournalRankHeaderExtensions.DrawRankHeader(context,
                LevelIcons[Math.Max(0, Math.Min(LevelIcons.Length - 1, level - 1))],
                Tr.Format("career_level_of", level, 7) + " · " + Tr.Get("career_level_" + level),
                next > 0
                    ? xp.ToString("N0", CultureInfo.CurrentCulture) + " / " + need.ToString("N0", CultureInfo.CurrentCulture)
                    : xp.ToString("N0", CultureInfo.CurrentCulture),
                _segments);

            _tabs[0] = Tr.Get("career_tab_progress");
            _tabs[1] = Tr.Get("career_tab_clients");
            _tabs[2] = Tr.Get("career_tab_agreements");
            _tabs[3] = Tr.Get("journal_tab_guide");
            var tabs = context as IJournalTabsContext;
            // Prefers the journal's own tab control. Otherwise each tab becomes a button, and a
            // click selects it.
            if (tabs != null) _tab = tabs.DrawTabs(_tabs, _tab);
            else for (int i = 0; i < _tabs.Length; i++) if (context.DrawButton(_tabs[i], true)) _tab = i;
            // The level labels under the header appear only on the progress tab.
            if (_tab == 0)
                JournalTalentTreeExtensions.DrawSegmentLabels(context, LevelNames(), LevelIcons);
            context.DrawSpace(6f);

            if (_tab == 1) DrawClients(context, p);
            else if (_tab == 2) DrawAgreements(context, p);
            else if (_tab == 3)
            {
                context.DrawParagraph(Tr.Get("career_how"));
                context.DrawParagraph(Tr.Get("career_clients_hint"));
            }
            else DrawProgress(context, xp, rank, level, next);
        }

        private void DrawProgress(IJournalContext context, long xp, int rank, int level, int next)
        {
            // The checklist for the next level is drawn only when there is one.
            if (next > 0)
            {
                _rows.Clear();
                int need = MerchantCareerRules.XpFor(next);
                _rows.Add(new JournalCheck(Tr.Get("career_demand_served"),
                    xp.ToString("N0", CultureInfo.CurrentCulture) + " / " + need.ToString("N0", CultureInfo.CurrentCulture),
                    xp >= need, need > 0 ? (float)xp / need : 1f));
                int rankNeed = MerchantCareerRules.GuildRankFor(next);
                // The rank row is left out when the next level has no rank requirement (negative)
                // or the player's rank is unknown (negative).
                if (rankNeed >= 0 && rank >= 0)
                    _rows.Add(new JournalCheck(Tr.Format("career_guild_rank", RankLetter(rankNeed)), RankLetter(Math.Max(0, rank)), rank >= rankNeed));
                JournalChecklistExtensions.DrawChecklist(context, Tr.Get("career_level_" + next), Tr.Get("career_next_tag"), _rows);
            }
            // Three lines: the degree before, the current one and the one ahead.
            for (int d = 1; d <= 7; d++)
            {
                // Level 4 shows degrees 3, 4 and 5; level 1 shows only 1 and 2. The final argument
                // is true only for the degree ahead.
                if (d < level - 1 || d > level + 1) continue;
                JournalChecklistExtensions.DrawPerkRow(context, LevelIcons[d - 1], Tr.Get("career_level_" + d),
                    Tr.Format("career_perk_line", MerchantCareerRules.AgreementSlots(d), MerchantCareerRules.SupplierBonusPercent(d)),
                    d > level);
            }
        }

        private static void DrawClients(IJournalContext context, Player p)
        {
            long id = p.GetPlayerID();
            int any = 0;
            // Lists each loaded store where the player's trust is above zero, shown against a
            // maximum of 5.
            for (int i = 0; i < MarketTraderStore.Loaded.Count; i++)
            {
                MarketTraderStore s = MarketTraderStore.Loaded[i];
                if (s == null) continue;
                int t = s.Trust(id);
                if (t <= 0) continue;
                JournalChecklistExtensions.DrawLogRow(context, StoreName(s),
                    t.ToString(CultureInfo.InvariantCulture) + " / " + 5.ToString(CultureInfo.InvariantCulture));
                any++;
            }
            if (any == 0) context.DrawParagraph(Tr.Get("career_clients_none"));
            // The hint is shown whether or not any clients were listed.
            context.DrawParagraph(Tr.Get("career_clients_hint"));
        }

        private void DrawAgreements(IJournalContext context, Player p)
        {
            List<SupplierAgreement> list = MerchantCareer.Agreements(p);
            if (list.Count == 0) { context.DrawParagraph(Tr.Get("career_agreements_none")); return; }
            long day = MarketTraderStore.CurrentWorldDay();
            for (int i = 0; i < list.Count; i++)
            {
                SupplierAgreement a = list[i];
                _rows.Clear();
                _rows.Add(new JournalCheck(Tr.Format("career_agreement_terms", a.Quantity, a.UnitPrice),
                    Tr.Format("career_due_in", Math.Max(0L, a.DueDay - day)), false, a.Quantity > 0 ? (float)a.InWindow / a.Quantity : 0f));
                JournalChecklistExtensions.DrawChecklist(context, MerchantCareer.ItemName(a.ItemId),
                    Tr.Format("career_delivery_tag", a.Windows + 1, 3), _rows);
            }
        }

        private static string StoreName(MarketTraderStore store)
        {
            string id = store.ProfileId;
            string key = "career_store_" + (string.IsNullOrEmpty(id) ? "generic" : id);
            string t = Tr.Get(key);
            // A translation equal to its key counts as missing, and the generic store name is used
            // instead.
            return t != key ? t : Tr.Get("career_store_generic");
        }

        private static readonly string[] Letters = { "F", "E", "D", "C", "B", "A", "S" };

        private static string RankLetter(int rank)
        {
            // Ranks 0 to 6 map to F up to S. Any other value shows "?".
            return rank >= 0 && rank < Letters.Length ? Letters[rank] : "?";
        }
    }
}
