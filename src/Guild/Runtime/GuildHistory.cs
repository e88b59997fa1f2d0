/*
 * Keeps the player's guild history as one serialized string in custom data. Record reads the list,
 * appends an entry through GuildHistoryRules stamped with the current in-game day, and writes the
 * whole list back. Only the owner writes.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.Runtime
{
    internal static class GuildHistory
    {
        internal static List<GuildHistoryEntry> Read(Player player)
        {
            string raw = null;
            // A null player or missing custom data leaves raw null for the parser.
            if (player != null) player.m_customData?.TryGetValue("PRIRONOR.Guild.History.v1", out raw);
            return GuildHistoryRules.Parse(raw);
        }

        internal static void Record(Player player, GuildHistoryKind kind, int halfPoints, string detail)
        {
            if (player == null || player.m_customData == null || !player.IsOwner()) return;
            var list = Read(player);
            GuildHistoryRules.Add(list, Today(), kind, halfPoints, detail);
            player.m_customData["PRIRONOR.Guild.History.v1"] = GuildHistoryRules.Serialize(list);
        }

        /// <summary>
        /// Floors world seconds divided by day length; 5400 seconds with 1800-second days gives day
        /// 3. Without ZNet, time is 0. A missing EnvMan, a NaN length or one under 1 falls back to
        /// 1800. Negative time is clamped to 0.
        /// </summary>
        internal static long Today()
        {
            double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            if (float.IsNaN(day) || day < 1f) day = 1800f;
            return (long)Math.Floor(Math.Max(0, time) / day);
        }
    }
}
