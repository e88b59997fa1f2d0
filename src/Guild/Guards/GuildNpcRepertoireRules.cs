/*
 * Works out guard rank by occupation and world stage, how many guards each occupation gets, and
 * how many bandits go with a given rank.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Guild.Guards {
    public static class GuildNpcRepertoireRules {
        public static int GuardRank(GuildGuardOccupation occupation, int worldStage) {
            // Negative stages are treated as 0.
            int stage = Math.Max(0, worldStage);
            switch (occupation) {
                // One rank is gained for every two stages, up to a cap. Stage 5 gives infantry 1 +
                // 2 = 3, and stage 6 or higher gives 4.
                case GuildGuardOccupation.Infantry: return Math.Min(4, 1 + (stage / 2));
                case GuildGuardOccupation.Archer: return Math.Min(4, 1 + (stage / 2));
                // Captains start one rank above infantry and cap at 5; the master is always 6.
                case GuildGuardOccupation.Captain: return Math.Min(5, 2 + (stage / 2));
                case GuildGuardOccupation.Master: return 6;
                default: return Math.Min(4, 1 + (stage / 2));
            }
        }

        public static int GuardCount(GuildGuardOccupation occupation) {
            switch (occupation) {
                case GuildGuardOccupation.Captain: return 2;
                case GuildGuardOccupation.Master: return 3;
                default: return 1;
            }
        }

        public static int BanditCount(int rank, bool leader) {
            // A negative rank gives no bandits. A leader gives 2, and otherwise rank 1 or higher
            // gives 1 while rank 0 gives 0.
            if (rank < 0) return 0;
            return leader ? 2 : (rank >= 1 ? 1 : 0);
        }
    }

}
