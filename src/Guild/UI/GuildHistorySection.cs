/*
 * Draws the guild history part of the journal: a subtitle, then one log row per entry that the
 * runtime history returns for the player, or a single "empty" paragraph when there are none. Each
 * row joins a localized description from Describe with a relative day label, and puts either the
 * formatted points or a star in the reward column. Describe picks the text by the entry's kind and
 * feeds the entry's Detail into the matching localized template or lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.UI
{
    internal sealed class GuildHistorySection
    {
        internal void Render(IJournalContext context, Player player)
        {
            context.DrawSubtitle(GuildUiText.Get("guild_history_title"));
            List<GuildHistoryEntry> latest = PRIRONOR.Guild.Runtime.GuildHistory.Read(player);
            if (latest.Count == 0)
            {
                context.DrawParagraph(GuildUiText.Get("guild_history_empty"));
                return;
            }

            // Entry days are compared with this value as plain counts. For example, today 120 and
            // entry.Day 117 give "3" to the days-ago template. Any Day at or after today,
            // including one ahead of it, is shown as "today".
            long today = PRIRONOR.Guild.Runtime.GuildHistory.Today();
            for (int i = 0; i < latest.Count; i++)
            {
                GuildHistoryEntry entry = latest[i];
                string day = entry.Day >= today
                    ? GuildUiText.Get("guild_history_today")
                    : string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_history_days_ago"), today - entry.Day);
                // Entries with zero or negative HalfPoints show a star instead of a "+" value.
                string reward = entry.HalfPoints > 0
                    ? "+" + GuildRankProgressionRules.FormatPoints(entry.HalfPoints)
                    : "★";
                context.DrawLogRow(Describe(entry) + " · " + day, reward);
            }
        }

        private static string Describe(GuildHistoryEntry e)
        {
            switch (e.Kind)
            {
                case GuildHistoryKind.Hunt:
                    // Detail holds the bounty id. An id that no longer resolves falls back to the
                    // generic hunt text rather than failing.
                    Missions.Bounties.GuildBountyDefinition bounty = Missions.Bounties.GuildBountyManager.GetBountyById(e.Detail);
                    return bounty == null ? GuildUiText.Get("guild_history_hunt") : GuildUiText.Get(bounty.NameKey) + " · " + GuildUiText.Get("guild_bounty_contract_completed");
                case GuildHistoryKind.Contract:
                case GuildHistoryKind.Bonus:
                    // Detail is used as the suffix of a type key, so its value must match an
                    // existing "guild_history_type_" entry.
                    string type = GuildUiText.Get("guild_history_type_" + e.Detail);
                    return string.Format(CultureInfo.InvariantCulture, GuildUiText.Get(e.Kind == GuildHistoryKind.Bonus ? "guild_history_bonus" : "guild_history_contract"), type);
                case GuildHistoryKind.Boss:
                    string boss = GuildBossRewardRules.GetBossDisplayName(e.Detail);
                    // When no localization instance exists, the raw boss display name is shown
                    // unlocalized.
                    string localized = global::Localization.instance == null ? boss : global::Localization.instance.Localize(boss);
                    return string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_history_boss"), localized);
                case GuildHistoryKind.Exam:
                    return string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_history_exam"), e.Detail);
                case GuildHistoryKind.Promotion:
                    return string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_history_promotion"), e.Detail);
                default:
                    // Any other kind is looked up by its lowercased enum name, such as
                    // "guild_history_" plus the name.
                    return GuildUiText.Get("guild_history_" + e.Kind.ToString().ToLowerInvariant());
            }
        }
    }
}
