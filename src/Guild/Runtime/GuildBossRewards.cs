/*
 * Pays standing points once per boss to the enrolled local player. For each key in
 * GuildBossRewardRules.BossKeys, bosses already listed in the comma-separated ledger are skipped.
 * A boss also needs its world global key set and presence proof from GuildAscent.SawBoss. The
 * ledger is updated before the points are added, and each award then sends a message, posts world
 * news and checks rank mail.
 */
using System;
using System.Globalization;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Mail;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.News;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    public static class GuildBossRewards
    {
        private const string ClaimedCustomDataKey = "mt_guild_boss_rewards";

        /// <summary>
        /// Awards membership points for newly defeated bosses the player was present for. The claim ledger
        /// is kept in the player's custom data.
        /// </summary>
        public static void Check(Player player)
        {
            if (player == null || player != Player.m_localPlayer || MTGuildPlugin.Current == null) return;
            if (!MTGuildPlugin.Current.Membership.IsEnrolled(player)) return;

            string claimed = null;
            if (player.m_customData != null) player.m_customData.TryGetValue(ClaimedCustomDataKey, out claimed);
            claimed = claimed ?? string.Empty;

            var zone = ZoneSystem.instance;
            var bosses = GuildBossRewardRules.BossKeys;
            for (int i = 0; i < bosses.Length; i++)
            {
                string key = bosses[i];
                // Wrapping both sides in commas matches whole entries only. With the ledger
                // "a,bb", key "b" looks for ",b," in ",a,bb," and is not treated as claimed.
                if (("," + claimed + ",").Contains("," + key + ",")) continue;
                if (zone == null || !zone.GetGlobalKey(key) || !GuildAscent.SawBoss(player, key)) continue;
                // Points is read at the same index as the key in BossKeys.
                int points = GuildBossRewardRules.Points[i];
                // The ledger grows in memory first, so later bosses in this loop see this claim.
                claimed = string.IsNullOrEmpty(claimed) ? key : claimed + "," + key;
                if (player.m_customData != null) player.m_customData[ClaimedCustomDataKey] = claimed;
                MTGuildPlugin.Current.AddStandingPoints(player, points, GuildHistoryKind.Boss, key);
                // Falls back to the raw key when no localization instance exists.
                string labelName = global::Localization.instance != null ? global::Localization.instance.Localize(GuildBossRewardRules.GetBossDisplayName(key)) : key;
                player.Message(MessageHud.MessageType.TopLeft, Tr.Format("guild_boss_reward_msg", labelName, points.ToString(CultureInfo.InvariantCulture)));
                GuildNewsManager.RecordWorldNews("jefe", player.GetPlayerName(), labelName);
                if (MTGuildPlugin.Current.TryGetRank(player, out int rank)) GuildMailService.CheckRankAdvancement(player, rank);
            }
        }
    }
}
