/*
 * Turns a kill by an enrolled owner into hunting points and notice rewards. Record scans open
 * contracts for two flags: whether any open mission exists, and whether the kill's biome matches a
 * mission's destination or local biomes. It passes these with the persisted kill log to
 * GuildKillRewardRules. The rules return the hunting points and fill the shared Completed list
 * with finished notices. The log is saved before points are added, and messages appear only when
 * AddStandingPoints returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Persistence;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    internal static class GuildKillRewards
    {
        /// <summary>
        /// Reused between calls and cleared before each claim, so it holds only the notices
        /// completed by this kill.
        /// </summary>
        private static readonly List<GuildHuntNotice> Completed = new List<GuildHuntNotice>(3);

        internal static void Record(Player player, GuildMissionContractStore store, string prefab, string biome, int level, bool bandit, long day)
        {
            var plugin = MTGuildPlugin.Current;
            if (player == null || !player.IsOwner() || player.m_customData == null || store == null) return;
            if (plugin == null || !plugin.Membership.IsEnrolled(player) || !plugin.TryGetRank(player, out int rank)) return;
            bool hasOpenMissions = false;
            bool sameZone = false;
            if (store.TryGetOpenContracts(player, out var contracts))
            {
                for (int i = 0; i < contracts.Count; i++)
                {
                    var m = contracts[i] != null ? contracts[i].Mission : null;
                    if (m == null) continue;
                    hasOpenMissions = true;
                    // The destination check ignores case. Array.IndexOf uses default string
                    // equality, so the local-biome check is case-sensitive.
                    sameZone |= string.Equals(m.DestinationBiome, biome, StringComparison.OrdinalIgnoreCase)
                        || Array.IndexOf(m.LocalBiomes, biome) >= 0;
                }
            }
            var log = Load(player);
            int gainedBeforeNotices = GuildKillRewardRules.Apply(log, day, rank, prefab, biome, level, bandit, sameZone, hasOpenMissions);
            Completed.Clear();
            // Notices are built from player ID, day and rank, and claimed against the same log
            // that the hunting step just updated.
            int gainedByMissions = GuildKillRewardRules.ClaimCompleted(log, GuildKillRewardRules.Notices(player.GetPlayerID(), day, rank), Completed);
            // The log is written whether or not the awards below succeed.
            player.m_customData["PRIRONOR.Guild.KillLog.v1"] = GuildKillRewardRules.Save(log);
            if (gainedBeforeNotices > 0)
            {
                if (plugin.AddStandingPoints(player, gainedBeforeNotices, GuildHistoryKind.Hunting))
                {
                    // Shows the points gained, the log's point total and the daily cap for this
                    // rank and mission state.
                    player.Message(MessageHud.MessageType.TopLeft, Tr.Format("guild_hunt_points",
                        gainedBeforeNotices.ToString(CultureInfo.InvariantCulture), log.Points.ToString(CultureInfo.InvariantCulture),
                        GuildKillRewardRules.DailyCap(rank, hasOpenMissions).ToString(CultureInfo.InvariantCulture)));
                }
            }
            if (gainedByMissions > 0)
            {
                if (plugin.AddStandingPoints(player, gainedByMissions, GuildHistoryKind.Notice))
                {
                    // One centre message per completed notice, shown only when the combined award
                    // succeeded.
                    for (int i = 0; i < Completed.Count; i++)
                    {
                        player.Message(MessageHud.MessageType.Center, Tr.Format("guild_notice_done",
                            CreatureName(Completed[i].Prefab), Completed[i].RewardPoints.ToString(CultureInfo.InvariantCulture)));
                    }
                }
            }
        }

        internal static GuildKillLog Load(Player player)
        {
            string raw = null;
            if (player != null) player.m_customData?.TryGetValue("PRIRONOR.Guild.KillLog.v1", out raw);
            return GuildKillRewardRules.Load(raw);
        }

        /// <summary>
        /// Localizes the Character m_name of the scene prefab and falls back to the prefab name.
        /// </summary>
        internal static string CreatureName(string prefab)
        {
            var scene = ZNetScene.instance;
            var prefabObject = scene != null ? scene.GetPrefab(prefab) : null;
            var character = prefabObject != null ? prefabObject.GetComponent<Character>() : null;
            return character != null && global::Localization.instance != null ? global::Localization.instance.Localize(character.m_name) : prefab;
        }
    }
}
