/*
 * Works out the world stage from boss global keys: the position of the latest set key in the list,
 * counted from 1, or 0 when no ZoneSystem exists yet.
 */
namespace PRIRONOR.Guild.Guards {
    /// <summary>
    /// World-progression stage derived from the defeated-boss global keys.
    /// </summary>
    internal static class GuildGuardMagicWorld {
        private static readonly string[] BossKeys = {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        internal static int Stage() {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return 0;
            int stage = 0;
            for (int i = 0; i < BossKeys.Length; i++) {
                // Later keys overwrite earlier ones, so the result is the highest set index and
                // not a count: with only defeated_bonemass set, the stage is 3.
                if (zones.GetGlobalKey(BossKeys[i])) stage = i + 1;
            }
            return stage;
        }
    }
}
