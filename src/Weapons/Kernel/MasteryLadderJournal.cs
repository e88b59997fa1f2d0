/*
 * Draws the mastery pages of the journal: rank names, the school line, the next-rank gate
 * checklist, experience sources, the full ladder and the saint variant choice. Rank names are
 * cached, rebuilt when the rank-0 translation changes, and shared with the combat catalog through
 * RankName. DrawNextGate fills the static Rows list through Count and Requirement before handing
 * it to the checklist. Saint choices read and write the player's custom data through
 * SaintChoiceRules, gated on rank and the Rested status effect.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Kernel
{
    internal static class MasteryLadderJournal
    {
        /// <summary>
        /// One cached name per rank, indexes 0 to 7.
        /// </summary>
        private static readonly string[] RankNames = new string[8];
        private static string _language;
        /// <summary>
        /// Indexed by the SwordStyle value in DrawSchool, so the order must match that enum.
        /// </summary>
        private static readonly string[] SchoolKeys =
        {
            "sword_style_sword", "sword_style_water", "sword_style_north"
        };

        // reused every refresh (documented Clear + Add); the journal reads it
        // synchronously when drawing, so no page retains the list.
        private static readonly List<JournalCheck> Rows = new List<JournalCheck>(3);

        internal static string RankName(int rank)
        {
            // The rank-0 translation works as a language probe; when it changes, all eight names
            // are reloaded.
            string language = Tr.Get("sword_rank_0");
            if (!string.Equals(_language, language, StringComparison.Ordinal))
            {
                _language = language;
                for (int i = 0; i < RankNames.Length; i++)
                    RankNames[i] = Tr.Get("sword_rank_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // The rank is clamped before indexing the cache.
            return RankNames[MasteryLadderRules.Clamp(rank)];
        }

        internal static void DrawSchool(IJournalContext context, SwordPlayerSession session, WeaponMasteryKind kind)
        {
            SwordStyle style = WeaponSchoolRules.SchoolFor(kind);
            // Without a session, the school line shows rank 0.
            int rank = session != null ? session.Progress.RankFor(style) : 0;
            // Water style gets the agua stat id; every other style gets norte.
            context.DrawStat(style == SwordStyle.Water ? "agua" : "norte", Tr.Get("mastery_school"), Tr.Get(SchoolKeys[(int)style]) + " · " + RankName(rank));            
        }

        internal static void DrawNextGate(IJournalContext context, int experience, int rank, MasteryTrialState trials, bool anyWeapon = false)
        {
            int target = rank + 1;
            // Only target ranks 4 to 7 have gates, so current ranks 3 to 6 draw a checklist and
            // any other rank draws nothing.
            if (target < 4 || target > 7) return;
            // one read: the passage grants the achievement first and flags later
            MasteryGateState s = MasteryWorldGates.Current;
            Rows.Clear();
            // Progress is experience over the target's minimum: 1,500 of 3,000 gives 0.5, and a
            // zero minimum counts as full.
            int required = MasteryLadderRules.MinimumExperience(target);
            Rows.Add(new JournalCheck(Tr.Get("mastery_gate_experience"),
                experience.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " / " +
                required.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                experience >= required, required > 0 ? (float)experience / required : 1f));
            // Each target adds its boss row, plus a trial row for targets 4, 6 and 7. The
            // anyWeapon flag picks the text variant for trials counted with any weapon.
            if (target == 4)
            {
                Requirement("mastery_gate_elder", s.ElderDefeated);
                Count(anyWeapon ? "mastery_gate_trolls_any" : "mastery_gate_trolls", trials.Trolls);
            }
            else if (target == 5) Requirement("mastery_gate_bonemass", s.BonemassDefeated);
            else if (target == 6)
            {
                Requirement("mastery_gate_yagluth", s.YagluthDefeated);
                Count(anyWeapon ? "mastery_gate_seekers_any" : "mastery_gate_seekers", trials.Seekers);
            }
            else
            {
                Requirement("mastery_gate_queen", s.QueenDefeated);
                Requirement(anyWeapon ? "mastery_gate_boss_any" : "mastery_gate_boss", trials.BossFinisher);
            }
            // A waiting line naming the target rank is added only when WaitingForGate holds;
            // otherwise null is passed.
            context.DrawChecklist(string.Format(Tr.Get("mastery_gate_title"), RankName(target)), Tr.Get("mastery_gate_tag"), Rows,
                MasteryLadderRules.WaitingForGate(experience, rank) ? string.Format(Tr.Get("mastery_gate_waiting"), RankName(target)) : null);
        }

        internal static void DrawExperienceSources(IJournalContext context, bool bow)
        {
            context.DrawSubtitle(Tr.Get("mastery_xp_title"));
            context.DrawParagraph("xp", Tr.Get("mastery_xp_intro"));
            // The bow paragraph appears only on bow pages.
            if (bow) context.DrawParagraph(Tr.Get("mastery_xp_bow"));
            WeaponExperienceJournal.Draw(context, bow);
            context.DrawParagraph(Tr.Get("mastery_xp_unknown"));
        }

        internal static void DrawLadder(IJournalContext context)
        {
            context.DrawSubtitle(Tr.Get("mastery_ladder_title"));
            // Lists ranks 1 to 7. Ranks below 4 say experience alone suffices; higher ranks show
            // their own gate text.
            for (int rank = 1; rank <= 7; rank++)
            {
                string required = MasteryLadderRules.MinimumExperience(rank).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
                string gate = rank < 4
                    ? Tr.Get("mastery_ladder_xp_only") : Tr.Get("mastery_ladder_gate_" + rank.ToString(System.Globalization.CultureInfo.InvariantCulture));
                context.DrawStat(RankName(rank), string.Format(Tr.Get("mastery_ladder_row"), required, gate));
            }
        }

        /// <summary>
        /// Trial rows count toward a fixed total of 3, so 2 shows "2 / 3", unmet, with progress of
        /// about 0.67.
        /// </summary>
        private static void Count(string key, int current)
        {
            int total = 3;
            Rows.Add(new JournalCheck(Tr.Get(key), current.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + total.ToString(System.Globalization.CultureInfo.InvariantCulture), current >= total,
                total > 0 ? (float)current / total : 1f));
        }

        internal static void DrawSaintChoice(IJournalContext context, SwordPlayerSession session, string loadout, int rank)
        {
            string family = SaintChoiceRules.FamilyFor(loadout);
            // Loadouts without a saint family, or a missing player, draw nothing.
            if (family == null || session?.Player == null) return;
            context.DrawSubtitle(Tr.Get("saint_choice_title"));
            // Below rank 4, only the locked notice is shown.
            if (rank < 4)
            {
                context.DrawParagraph("specialization", Tr.Get("saint_choice_locked"));
                return;
            }
            Player player = session.Player;
            SaintVariant current = SaintChoiceRules.Load(player.m_customData, family);
            // A missing status-effect manager counts as not rested.
            bool rested = player.GetSEMan()?.HaveStatusEffect(RestedHash) ?? false;
            bool can = SaintChoiceRules.CanChoose(rank, rested, current);
            Variant(context, player, family, SaintVariant.A, current, can, rank, rested);
            Variant(context, player, family, SaintVariant.B, current, can, rank, rested);
            // When choosing isn't allowed, a resting hint follows both buttons.
            if (!can) context.DrawParagraph("guidance", Tr.Get("saint_choice_rest"));
        }

        private static void Variant(IJournalContext context, Player player,
            string family, SaintVariant variant, SaintVariant current, bool can, int rank, bool rested)
        {
            // The key is saint_, the family and _a or _b; the description uses the same key with
            // _desc appended.
            string key = "saint_" + family + (variant == SaintVariant.A ? "_a" : "_b");
            bool chosen = current == variant;
            string label = (chosen ? "✓ " : string.Empty) + Tr.Get(key);
            // The button is disabled for the current variant or when choosing isn't allowed. The
            // message appears only if TryChoose succeeds.
            if (context.DrawButton(label, can && !chosen) &&
                SaintChoiceRules.TryChoose(player.m_customData, family, variant, rank, rested))
                player.Message(MessageHud.MessageType.TopLeft, Tr.Get(key));
            context.DrawParagraph(Tr.Get(key + "_desc"));
        }

        private static void Requirement(string key, bool done)
        {
            // Pass-fail rows carry -1 instead of a progress fraction.
            Rows.Add(new JournalCheck(Tr.Get(key), Tr.Get(done ? "mastery_gate_done" : "mastery_gate_pending"), done, -1f));
        }

        /// <summary>
        /// Computed once from the effect's name for the HaveStatusEffect check in DrawSaintChoice.
        /// </summary>
        private static readonly int RestedHash = "Rested".GetStableHashCode();
    }
}
