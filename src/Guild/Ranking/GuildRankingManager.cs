/*
 * Builds the guild leaderboard: simulated adventurers generated from the world id and the current
 * in-game day, plus the local player when enrolled, sorted by points and given 1-based position
 * text. GetCombinedRanking keeps two static caches. The raw simulated snapshots are regenerated
 * only when the world or the day changes. The combined entry list is rebuilt whenever the world or
 * day, any player value, enrolment or the UI text revision changes. FindPlayerPosition then looks
 * up the player's row in a list it returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Guild.UI;

namespace PRIRONOR.Guild.Ranking
{
    // Named adventurers are simulated deterministically per world and day;
    // the local player is merged in among them when enrolled.
    public sealed class GuildRankingEntry
    {
        public string Name { get; }
        public bool IsPlayer { get; }
        public int Rank { get; }
        public int Points { get; }
        public int Kills { get; }
        /// <summary>
        /// Left null by the constructor; GetCombinedRanking fills it with the 1-based position once
        /// the list has been sorted.
        /// </summary>
        public string PositionText { get; internal set; }
        // Formatted once per entry so redraws do not allocate number strings.
        public string PointsText { get; }
        public string KillsText { get; }

        public GuildRankingEntry(string name, bool isPlayer, int rank, int points, int kills)
        {
            Name = name ?? string.Empty;
            IsPlayer = isPlayer;
            Rank = rank;
            Points = points;
            Kills = kills;
            PointsText = points.ToString(CultureInfo.InvariantCulture);
            KillsText = kills.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps Rank 6 down to 1 onto S through E; any other value, including 0, negatives and
        /// anything above 6, shows as F.
        /// </summary>
        public string RankString
        {
            get
            {
                switch (Rank)
                {
                    case 6: return "S";
                    case 5: return "A";
                    case 4: return "B";
                    case 3: return "C";
                    case 2: return "D";
                    case 1: return "E";
                    default: return "F";
                }
            }
        }
    }

    public static class GuildRankingManager
    {
        /// <summary>
        /// Returns the shared static list itself, so a later call that misses the cache clears and
        /// refills the same instance a caller may still hold. A missing ZNet gives world 0 and time
        /// 0, and a missing, NaN or sub-second day length falls back to 1800 seconds.
        /// </summary>
        public static IReadOnlyList<GuildRankingEntry> GetCombinedRanking(Player player, int playerPoints, int playerRank, int playerKills)
        {
            long worldId = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            double timeSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            float dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            if (float.IsNaN(dayLength) || dayLength < 1f) dayLength = 1800f;
            // Whole days elapsed, with negative time clamped to 0: at 5400 s with 1800 s days the
            // day is 3, and it stays 3 until 7200 s.
            long worldDay = (long)Math.Floor(Math.Max(0d, timeSeconds) / dayLength);
            bool needsRebuild = worldId != _cachedWorldId || worldDay != _cachedWorldDay;
            long pid = player != null ? player.GetPlayerID() : 0L;
            string pname = player != null ? player.GetPlayerName() : string.Empty;
            // PositionText is assigned after the sort, so it is not part of this fingerprint.
            bool enrolled = player != null && Kernel.MTGuildPlugin.Current != null && Kernel.MTGuildPlugin.Current.Membership.IsEnrolled(player);
            // A cache hit needs an unchanged world and day, a non-empty list, and every player
            // value, the enrolment flag and GuildUiText.Revision equal to the previous call; a
            // revision change alone forces the entries to be rebuilt.
            if (!needsRebuild && CombinedList.Count > 0 && pid == _playerId && pname == _playerName && playerPoints == _points && playerRank == _rank && playerKills == _kills && enrolled == _enrolled && _revision == GuildUiText.Revision)
                return CombinedList;
            // Stored before rebuilding so the next call compares against these inputs.
            _playerId = pid; _playerName = pname; _points = playerPoints; _rank = playerRank; _kills = playerKills; _enrolled = enrolled; _revision = GuildUiText.Revision;

            if (needsRebuild || RawSnapshots.Count == 0)
            {
                _cachedWorldId = worldId; _cachedWorldDay = worldDay;
                // The 64-bit world id is folded into a 32-bit seed by XOR of its low and high
                // halves, and RawSnapshots is refilled in place from that seed, the day and
                // Thresholds.
                GuildRankingRules.GenerateSimulated((int)worldId ^ (int)(worldId >> 32), worldDay, Thresholds, RawSnapshots);
            }

            CombinedList.Clear();
            for (int i = 0; i < RawSnapshots.Count; i++)
            {
                GuildRankingRules.MemberSnapshot m = RawSnapshots[i];
                string name = GuildRankingRules.GetAdventurerName(m.Seed, m.Rank);
                CombinedList.Add(new GuildRankingEntry(name, false, m.Rank, m.Points, m.Kills));
            }

            if (enrolled)
            {
                // An enrolled player with an empty name is still listed, under a fixed fallback
                // name.
                if (string.IsNullOrEmpty(pname)) pname = "Aventurero";
                CombinedList.Add(new GuildRankingEntry(pname, true, playerRank, playerPoints, playerKills));
            }

            // Descending by points; List.Sort is not stable, so entries with equal points have no
            // guaranteed order between them.
            CombinedList.Sort((GuildRankingEntry a, GuildRankingEntry b) => b.Points.CompareTo(a.Points));
            for (int i = 0; i < CombinedList.Count; i++) CombinedList[i].PositionText = (i + 1).ToString(CultureInfo.InvariantCulture);
            return CombinedList;
        }

        /// <summary>
        /// Returns the 1-based position of the first player-flagged entry whose name matches the
        /// player's name ignoring case, or -1 when the player or list is null or nothing matches; a
        /// row listed under the fallback name does not match an empty player name.
        /// </summary>
        public static int FindPlayerPosition(Player player, IReadOnlyList<GuildRankingEntry> list)
        {
            if (player == null || list == null) return -1;
            string name = player.GetPlayerName();
            for (int i = 0; i < list.Count; i++)
                if (list[i].IsPlayer && string.Equals(list[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i + 1;
            return -1;
        }

        /// <summary>
        /// Seven ascending values passed unchanged to GuildRankingRules.GenerateSimulated on each
        /// snapshot rebuild.
        /// </summary>
        private static readonly int[] Thresholds = { 0, 300, 1200, 3000, 7500, 18000, 40000 };
        private static readonly List<GuildRankingRules.MemberSnapshot> RawSnapshots = new List<GuildRankingRules.MemberSnapshot>(400);
        private static readonly List<GuildRankingEntry> CombinedList = new List<GuildRankingEntry>(405);
        // World identity never matches a real value until the first rebuild, and
        // other fingerprints start at sentinel values.
        private static long _cachedWorldId = long.MinValue, _cachedWorldDay = long.MinValue;
        private static long _playerId;
        private static string _playerName;
        private static int _points = -1, _rank = -1, _kills = -1;
        private static bool _enrolled;
        private static int _revision = -1;
    }
}
