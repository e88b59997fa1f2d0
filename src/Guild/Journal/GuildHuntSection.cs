/*
 * Draws the journal's hunt section from cached text. The text is rebuilt only when the world day,
 * the rank, the stored kill log string or the UI text revision changes. Rebuild parses and rolls
 * the kill log for the day, then formats a summary plus one line per notice.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Guild.UI;

namespace PRIRONOR.Guild.Journal
{
    // Lists the capped daily hunt notices and their kill progress in the journal.
    internal sealed class GuildHuntSection
    {
        private readonly List<string> _lines = new List<string>(4);
        private string _raw;
        /// <summary>
        /// The -1 sentinels guarantee that the first Render always rebuilds.
        /// </summary>
        private long _day = -1;
        private int _rank = -1;
        private int _revision = -1;
        private string _summary = string.Empty;

        internal void Render(IJournalContext context, Player player, int rank)
        {
            if (context == null || player == null || player.m_customData == null) return;
            long day = GuildMissionHuntEvidencePatch.CurrentWorldDay();
            // The raw string stays null when the player has no kill log, and that null is cached
            // and compared like any other value.
            string raw; player.m_customData.TryGetValue("PRIRONOR.Guild.KillLog.v1", out raw);
            if (day != _day || rank != _rank || raw != _raw || _revision != GuildUiText.Revision) Rebuild(player, raw, day, rank);
            context.DrawSpace(10f);
            context.DrawSubtitle(GuildUiText.Get("guild_hunt_title"));
            context.DrawParagraph(_summary);
            for (int i = 0; i < _lines.Count; i++) context.DrawParagraph(_lines[i]);
        }

        private void Rebuild(Player player, string raw, long day, int rank)
        {
            _raw = raw; _day = day; _rank = rank; _revision = GuildUiText.Revision;
            GuildKillLog log = GuildKillRewardRules.Load(raw);
            GuildKillRewardRules.Roll(log, day);
            // The zone text key is built from the minimum tier allowed at this rank.
            string zone = GuildUiText.Get("guild_hunt_zone_" + GuildKillRewardRules.MinimumTier(rank).ToString(CultureInfo.InvariantCulture));
            _summary = string.Format(CultureInfo.InvariantCulture, GuildUiText.Get("guild_hunt_summary"), zone,
                log.Points, GuildKillRewardRules.DailyCap(rank, false), 10);
            _lines.Clear();
            List<GuildHuntNotice> notices = GuildKillRewardRules.Notices(player.GetPlayerID(), day, rank);
            for (int i = 0; i < notices.Count; i++)
            {
                GuildHuntNotice notice = notices[i]; bool done = log.Claimed.Contains(notice.Index);
                // A notice claimed today uses the "done" text. Kill progress is clamped to the
                // notice count, so 7 kills on a 5-kill notice shows 5/5.
                _lines.Add(string.Format(CultureInfo.InvariantCulture, GuildUiText.Get(done ? "guild_notice_line_done" : "guild_notice_line"),
                    GuildKillRewards.CreatureName(notice.Prefab), System.Math.Min(notice.Count, log.KillsOf(notice.Prefab)), notice.Count,
                    GuildUiText.Get("guild_hunt_biome_" + notice.Biome),
                    notice.RewardPoints));
            }
        }
    }
}
