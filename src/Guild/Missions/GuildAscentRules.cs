/*
 * Decides guild rank from reputation and permanent ascent progress. GuildAscentState holds the
 * stored floor and per-rank exam progress. The rank tables are read through Bound, so a rank
 * outside 0 to 6 reads the nearest end. Rank combines the reputation rank, the exam cap and the
 * floor, and CountsForExam and PendingExam build on Rank to decide which kills advance an open
 * exam.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    public sealed class GuildAscentState
    {
        public int Floor;
        /// <summary>
        /// Indexed by rank; these rules read only indices 3 to 6.
        /// </summary>
        public readonly bool[] BossDefeated = new bool[7];
        public readonly int[] ExamKills = new int[7];
        public bool HasHighRiskMerit;
    }

    public static class GuildAscentRules
    {
        private static readonly string[] BossKeys =
        {
            "", "", "", "defeated_gdking", "defeated_bonemass",
            "defeated_goblinking", "defeated_queen"
        };
        private static readonly string[] Prey =
        {
            "", "", "", "Troll", "Draugr_Elite", "GoblinBrute", ""
        };
        /// <summary>
        /// Prey quota per rank. Rank 6 has no prey and is passed through HasHighRiskMerit instead.
        /// </summary>
        private static readonly int[] PreyCount = { 0, 0, 0, 2, 3, 3, 0 };
        private static readonly int[] Slots = { 1, 1, 2, 2, 3, 3, 4 };
        // Reward bonus in percent per rank.
        private static readonly int[] PayBonus = { 0, 5, 10, 15, 20, 25, 30 };
        public const int FirstExamRank = 3;
        public const int FirstContractTypeBonus = 50;
        public const float BossPresenceRange = 50f;

        private static int Bound(int rank) { return Math.Max(0, Math.Min(6, rank)); }
        public static bool HasExam(int rank) { return rank >= 3 && rank <= 6; }
        public static string ExamBossKey(int rank) { return BossKeys[Bound(rank)]; }
        public static string ExamPrey(int rank) { return Prey[Bound(rank)]; }
        public static int ExamPreyCount(int rank) { return PreyCount[Bound(rank)]; }
        public static int ContractSlots(int rank) { return Slots[Bound(rank)]; }
        public static int PayBonusPercent(int rank) { return PayBonus[Bound(rank)]; }

        public static int PaidReward(int reward, int rank)
        {
            // Non-positive rewards pass through unchanged. Otherwise the bonus is applied in long
            // arithmetic, truncated, and capped at int.MaxValue: 1000 at rank 4 gives 1000 * 120 /
            // 100 = 1200.
            return reward > 0
                ? (int)Math.Min(
                    int.MaxValue,
                    (long)reward * (100L + PayBonusPercent(rank)) / 100L)
                : reward;
        }

        public static bool ExamPassed(int rank, GuildAscentState state)
        {
            // Ranks without an exam pass, which also keeps the direct array indexing below within
            // 3 to 6.
            if (!HasExam(rank)) return true;
            if (state == null || !state.BossDefeated[rank]) return false;
            return rank == 6 ? state.HasHighRiskMerit
                             : state.ExamKills[rank] >= PreyCount[rank];
        }

        /// <summary>Permanent progress never regresses. Each extra rank requires
        /// that rank's boss and either its prey kills or, at the top rank,
        /// high-risk merit.</summary>
        public static int ExamCap(GuildAscentState state)
        {
            // Starts at rank 2 or the stored floor, whichever is higher, then climbs while each
            // next exam passes. With floor 0, the rank 3 boss down, 2 Troll kills and the rank 4
            // boss not down, the cap is 3. A null state gives 2.
            int floor = Math.Max(FirstExamRank - 1, state != null ? Bound(state.Floor) : 0);
            for (int rank = floor + 1; rank <= 6 && ExamPassed(rank, state); rank++) floor = rank;
            return floor;
        }

        /// <summary>Leaderboard placement for a ladder rank.</summary>
        public static int PlacementRank(int ladderRank) { return Bound(ladderRank); }

        public static int RankFromReputation(int halfPoints)
        {
            return GuildRankProgressionRules.RankFromHalfPoints(halfPoints, true);
        }

        public static int Rank(int halfPoints, GuildAscentState state)
        {
            // The exam cap limits the reputation rank, but the result never drops below the floor:
            // reputation rank 5, cap 3 and floor 4 give 4.
            return Math.Max(state != null ? Bound(state.Floor) : 0,
                            Math.Min(RankFromReputation(halfPoints), ExamCap(state)));
        }

        /// <summary>Whether a kill of the given prefab counts toward a pending prey exam.</summary>
        public static bool CountsForExam(int examRank, int halfPoints, GuildAscentState state,
                                         string prefab)
        {
            // Only the prey exams for ranks 3 to 5 count. A kill counts only while that rank is
            // not yet held, its reputation is reached, its boss is down and its quota is unfilled.
            if (!HasExam(examRank) || examRank == 6 || state == null ||
                Rank(halfPoints, state) >= examRank) return false;
            return RankFromReputation(halfPoints) >= examRank && state.BossDefeated[examRank] &&
                   state.ExamKills[examRank] < PreyCount[examRank] &&
                   string.Equals(prefab, Prey[examRank], StringComparison.Ordinal);
        }

        /// <summary>The lowest sequential promotion under exam that already has merit.</summary>
        public static int PendingExam(int halfPoints, GuildAscentState state)
        {
            int next = Rank(halfPoints, state) + 1;
            // With current rank 2 and reputation rank 4 this returns 3; -1 means no exam is
            // waiting.
            return next <= 6 && HasExam(next) && RankFromReputation(halfPoints) >= next ? next : -1;
        }
    }
}
