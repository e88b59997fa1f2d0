/*
 * Shows a rank-up notice, only for the local player, with the rank's badge icon and a title built
 * from the letters F to S.
 */
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    internal static class GuildRankUpNotice
    {
        private static readonly string[] Letters =
        {
            "F", "E", "D", "C", "B", "A", "S"
        };

        internal static void Show(Player player, int rank)
        {
            // Ignores other players and any rank outside the letter table.
            if (player == null || player != Player.m_localPlayer || rank < 0 || rank >= Letters.Length)
            {
                return;
            }
            RankUpNotice.Show(GuildJournalRankArt.BadgeIconId(rank), Tr.Format("guild_journal_rank_title", Letters[rank]), Tr.Get("guild_ui_title"));
        }
    }
}
