/*
 * Derives deterministic camp placement from a world id and cell coordinates through one 64-bit mix
 * function. The same inputs always yield the same presence, zone, yaw and key. Different salts
 * give each decision its own independent stream.
 */
namespace PRIRONOR.Guild.World
{
    using System;

    // The world is split into cells of 8x8 zones. About one cell in three holds
    // a Guild camp, placed in one of the inner 6x6 zones so that a one-zone
    // margin separates it from neighboring cells.
    internal static class GuildCampCellRules
    {
        internal const int ZonesPerCell = 8;
        internal const int CampsPerCellDenominator = 3;

        const int CellSalt = 1;
        const int ZoneSalt = 2;
        const int ZoneMargin = 1;
        const int InnerZoneWidth = 6;

        /// <summary>
        /// Zones are 64 units wide and centered on multiples of 64. For example, 31.9 gives zone 0,
        /// 32 gives zone 1 and -33 gives zone -1.
        /// </summary>
        internal static int Zone(float coordinate) => (int)Math.Floor((coordinate + 32f) / 64f);
        /// <summary>
        /// Floor division keeps negative zones correct: zone -1 maps to cell -1, not 0.
        /// </summary>
        internal static int Cell(int zone) => (int)Math.Floor((double)zone / ZonesPerCell);
        /// <summary>
        /// z is cast to uint so a negative z does not sign-extend over the x bits.
        /// </summary>
        internal static long CellId(int cellX, int cellZ) => ((long)cellX << 32) | (uint)cellZ;
        internal static bool HasCamp(long worldId, int cellX, int cellZ)
        {
            // A world id of 0 yields no camps anywhere; otherwise cell (0,0) always has one.
            if (worldId == 0) return false;
            if (cellX == 0 && cellZ == 0) return true;
            return Mix(worldId, cellX, cellZ, CellSalt) % CampsPerCellDenominator == 0;
        }
        internal static bool TryGetZone(long worldId, int cellX, int cellZ, int order,
            out int zoneX, out int zoneZ)
        {
            if (order < 0 || order >= InnerZoneWidth * InnerZoneWidth)
            {
                zoneX = 0;
                zoneZ = 0;
                return false;
            }

            // Orders 0 to 35 walk the 36 inner zones consecutively from a hashed start and wrap
            // around, so each zone is visited once. For example, first 34 and order 3 give zone 1,
            // which is column 1, row 0, so zoneX = cellX*8+2.
            int first = (int)(Mix(worldId, cellX, cellZ, ZoneSalt) % (InnerZoneWidth * InnerZoneWidth));
            int zone = (first + order) % (InnerZoneWidth * InnerZoneWidth);
            zoneX = cellX * ZonesPerCell + ZoneMargin + zone % InnerZoneWidth;
            zoneZ = cellZ * ZonesPerCell + ZoneMargin + zone / InnerZoneWidth;
            return true;
        }
        internal static float Rotation(long worldId, int cellX, int cellZ) =>
            Mix(worldId, cellX, cellZ, 3) % 360UL;

        internal static string GlobalKey(int cellX, int cellZ) =>
            "mt_guild_camp_v2_" + cellX + "_" + cellZ;

        // Exposed so other systems can reuse the same placement hash.
        internal static ulong Hash(long worldId, int cellX, int cellZ, int salt) =>
            Mix(worldId, cellX, cellZ, salt);

        static ulong Mix(long worldId, int cellX, int cellZ, int salt)
        {
            unchecked
            {
                // The unchecked block lets these multiplications wrap instead of throwing.
                long x = worldId * -7046029254386353131L ^ (uint)cellX * -4417276706812531889L ^
                    (uint)cellZ * 1609587929392839161L ^ (uint)salt * 2870177450012600261L;
                x = (x ^ (long)((ulong)x >> 31)) * -4658895280553007687L;
                return (ulong)(x ^ (long)((ulong)x >> 29));
            }
        }
    }
}
