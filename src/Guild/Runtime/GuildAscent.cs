/*
 * Works out a player's guild ascent state and drives the rank events built on it. The state holds
 * a rank floor, exam boss flags and exam kill counts, read from the player's custom data and world
 * global keys. State reads the saved floors and seeds missing ones when the player owns the
 * character, and Rank passes that state to GuildAscentRules. EvaluateEntry writes a one-time
 * placement and compares the rank before and after it. RecordKill adds a kill to the first exam
 * the kill counts for and announces a pass. Every stored value is an invariant-culture integer
 * string.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Progression;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Missions;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    internal static class GuildAscent
    {
        internal const string FloorKey = "PRIRONOR.Guild.Ascent.v1";
        internal const string ThresholdFloorKey = "PRIRONOR.Guild.Ascent.v2";
        internal const string PlacementKey = "PRIRONOR.Guild.Placement.v1";
        internal const string KillsPrefix = "PRIRONOR.Guild.Ascent.Kills.";
        internal const string BossSeenPrefix = "PRIRONOR.Guild.BossSeen.";
        /// <summary>
        /// Indexed by rank, so 0 is "F", 3 is "C" and 6 is "S".
        /// </summary>
        private static readonly string[] Names = new[] { "F", "E", "D", "C", "B", "A", "S" };

        /// <summary>
        /// Each later source can only raise Floor through Math.Max, so the saved floor, the
        /// placement and the v2 floor act as lower bounds.
        /// </summary>
        internal static GuildAscentState State(Player player, int halfPoints, bool merit)
        {
            var state = new GuildAscentState { HasHighRiskMerit = merit };
            if (player == null || player.m_customData == null) return state;
            var data = player.m_customData;
            // When the key is missing the TryParse is skipped. When parsing fails, Floor is left
            // at 0. Either way it is replaced by the rank derived from half points.
            if (!data.TryGetValue(FloorKey, out var savedFloor)
                || !int.TryParse(savedFloor, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Floor))
            {
                state.Floor = GuildRankProgressionRules.RankFromHalfPoints(halfPoints, merit);
                // Only the owner writes the seed, so on another peer it is recomputed on every
                // call.
                if (player.IsOwner()) data[FloorKey] = state.Floor.ToString(CultureInfo.InvariantCulture);
            }
            if (data.TryGetValue(PlacementKey, out var savedPlacement)
                && int.TryParse(savedPlacement, NumberStyles.Integer, CultureInfo.InvariantCulture, out var placement))
                state.Floor = Math.Max(state.Floor, GuildAscentRules.PlacementRank(placement));
            var zoneSystem = ZoneSystem.instance;
            // Covers ranks 3 to 6 inclusive. A missing or unparsable kill entry leaves that count
            // at 0, because a failed TryParse writes 0.
            for (var rank = 3; rank <= 6; rank++)
            {
                string key = GuildAscentRules.ExamBossKey(rank);
                state.BossDefeated[rank] = zoneSystem != null && zoneSystem.GetGlobalKey(key);
                if (data.TryGetValue(KillsPrefix + rank.ToString(CultureInfo.InvariantCulture), out var saved))
                    int.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.ExamKills[rank]);
            }
            // A saved v2 floor wins. Without one, the legacy rank is used, with S (6) lowered to A
            // (5) when there is no merit and then capped by ExamCap. For example, legacy 6 with
            // merit and a cap of 4 gives max(Floor, 4).
            if (data.TryGetValue(ThresholdFloorKey, out var saved2) && int.TryParse(saved2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var legacyFloor))
            {
                state.Floor = Math.Max(state.Floor, legacyFloor);
            }
            else
            {
                int legacy = GuildRankProgressionRules.LegacyRankFromHalfPoints(halfPoints);
                if (legacy == 6 && !merit) legacy = 5;
                state.Floor = Math.Max(state.Floor, Math.Min(legacy, GuildAscentRules.ExamCap(state)));
                // Stored only when the zone system exists, since the boss flags above read false
                // without it.
                if (player.IsOwner() && zoneSystem != null) data[ThresholdFloorKey] = state.Floor.ToString(CultureInfo.InvariantCulture);
            }
            return state;
        }

        /// <summary>
        /// Builds a fresh state on every call, so custom data written just before is reflected.
        /// </summary>
        internal static int Rank(Player player, int halfPoints, bool merit) => GuildAscentRules.Rank(halfPoints, State(player, halfPoints, merit));

        internal static void EvaluateEntry(Player player, int halfPoints, bool merit)
        {
            // Runs at most once per character, because the placement key stays set after the first
            // evaluation and the call also needs a best threat from the combat ladder.
            if (player == null || !player.IsOwner() || player.m_customData == null || player.m_customData.ContainsKey(PlacementKey) || !CombatLadder.TryGetBest(player, out var threat)) return;
            int before = Rank(player, halfPoints, merit);
            int placed = GuildAscentRules.PlacementRank(threat);
            // Written before the second Rank call, so 'after' includes the placement through
            // State.
            player.m_customData[PlacementKey] = placed.ToString(CultureInfo.InvariantCulture);
            int after = Rank(player, halfPoints, merit);
            string name = ExamRankName(after);
            player.Message(MessageHud.MessageType.TopLeft, Tr.Format(after > before ? "guild_entry_placed" : "guild_entry_evaluated", name));
            // The message is always shown. The history entry and the rank-up notice follow only
            // when the rank actually rose.
            if (after <= before) return;
            GuildHistory.Record(player, GuildHistoryKind.Promotion, 0, name);
            UI.GuildRankUpNotice.Show(player, after);
        }

        /// <summary>
        /// Needs a loadable contract save to get half points and merit.
        /// </summary>
        internal static void RecordKill(Player player, string prefab)
        {
            if (player == null || !player.IsOwner() || player.m_customData == null || !GuildMissionContractPersistence.TryLoad(player.m_customData, out _, out int half, out bool merit)) return;
            var state = State(player, half, merit);
            // Checks ranks 3, 4 and 5 only. The return at the end of the loop body stops after the
            // first rank that counts the kill.
            for (int rank = 3; rank < 6; rank++)
            {
                if (!GuildAscentRules.CountsForExam(rank, half, state, prefab)) continue;
                // Starts from the count read at the beginning. A saved 4 becomes 5, and the exam
                // passes once the count reaches ExamPreyCount.
                int kills = state.ExamKills[rank] + 1;
                player.m_customData[KillsPrefix + rank.ToString(CultureInfo.InvariantCulture)] = kills.ToString(CultureInfo.InvariantCulture);
                player.Message(MessageHud.MessageType.TopLeft, Tr.Format("guild_exam_progress", ExamRankName(rank), kills.ToString(CultureInfo.InvariantCulture), GuildAscentRules.ExamPreyCount(rank).ToString(CultureInfo.InvariantCulture)));
                if (kills >= GuildAscentRules.ExamPreyCount(rank))
                {
                    player.Message(MessageHud.MessageType.TopLeft, Tr.Format("guild_exam_passed", ExamRankName(rank)));
                    GuildHistory.Record(player, GuildHistoryKind.Exam, 0, ExamRankName(rank));
                    // State is rebuilt after the write so the new count applies. A promotion is
                    // recorded only if the rank now reaches this exam's rank.
                    if (GuildAscentRules.Rank(half, State(player, half, merit)) >= rank)
                    {
                        GuildHistory.Record(player, GuildHistoryKind.Promotion, 0, ExamRankName(rank));
                        UI.GuildRankUpNotice.Show(player, rank);
                    }
                    Mail.GuildMailService.CheckRankAdvancement(player, GuildAscentRules.Rank(half, State(player, half, merit)));
                }
                return;
            }
        }

        /// <summary>
        /// Accepts either the prefixed presence marker or a bare entry under the boss key itself.
        /// </summary>
        internal static bool SawBoss(Player player, string bossKey) => player != null && player.m_customData != null && (player.m_customData.ContainsKey(BossSeenPrefix + bossKey) || player.m_customData.ContainsKey(bossKey));
        /// <summary>
        /// Ranks outside 0 to 6 show as "?".
        /// </summary>
        internal static string ExamRankName(int rank) => rank >= 0 && rank < Names.Length ? Names[rank] : "?";
    }
}
