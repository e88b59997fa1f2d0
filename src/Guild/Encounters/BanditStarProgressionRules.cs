/*
 * Converts experience into star levels from 2 to 8 and maps each level to a rank letter.
 */
using System;

namespace PRIRONOR.Guild.Encounters {
    // Pure progression rules for the star level and its rank.
    public static class BanditStarProgressionRules {
        public const int MaximumLevel = 8, PracticeIntervalSeconds = 6;
        static readonly int[] NextStar = { 100, 200, 400, 800, 1600, 3200 };
        static readonly string[] Ranks = { "F", "E", "D", "C", "B", "A", "S" };

        /// <summary>
        /// Level 2 needs 100 to advance, and the requirement doubles up to 3200 at level 7; level 8
        /// needs nothing.
        /// </summary>
        public static int Required(int level) { return level < MaximumLevel ? NextStar[Math.Max(0, Math.Min(NextStar.Length - 1, level - 2))] : 0; }
        public static int Rank(int level) { return Math.Max(0, Math.Min(6, level - 2)); }
        public static string RankName(int level) { return Ranks[Rank(level)]; }
        /// <summary>
        /// Levels 6 and above migrate to 8; otherwise, for example, level 3 with old rank 4 becomes
        /// 6.
        /// </summary>
        public static int MigrateLevel(int level, int oldRank) { return Math.Max(2, Math.Min(MaximumLevel, Math.Max(level, (level >= 6 ? 6 : Math.Max(oldRank, level - 1)) + 2))); }
        public static int PracticePoints(int enemyLevel) { return 5 * Math.Max(1, Math.Min(MaximumLevel, enemyLevel)); }

        public static void Add(int level, int experience, int points, out int nextLevel, out int remaining) {
            nextLevel = Math.Max(2, Math.Min(MaximumLevel, level));
            long total = (long)Math.Max(0, experience) + Math.Max(0, points);
            // Level 2 with 90 experience plus 30 points passes 100 and reaches level 3 with 20
            // left; at the top level any leftover is dropped.
            while (nextLevel < MaximumLevel && total >= Required(nextLevel)) { total -= Required(nextLevel); nextLevel++; }
            remaining = nextLevel >= MaximumLevel ? 0 : (int)Math.Min(int.MaxValue, total);
        }
    }
}
