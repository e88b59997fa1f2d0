/*
 * Deterministic arithmetic behind village placement. It converts world positions into 64-unit
 * zones and 16-zone cells, and decides from a hash of the world id and cell coordinates whether a
 * cell gets a village. It lists candidate zones inside the cell's inner area from a seeded
 * starting point and derives a yaw. It also builds the global keys that mark a cell as handled and
 * the site keys that record a village position, and parses site keys back into coordinates. Every
 * choice goes through Mix, a salted hash, so different salts give separate values for the same
 * cell.
 */
using System;

namespace PRIRONOR.Villages.World
{
    /// <summary>
    /// World-seeded selection for repeating village settlements.
    ///
    /// A cell is sixteen by sixteen zones (about 1 km). Roughly one cell
    /// in four can contain a village, and cells remain playable between
    /// villages. Village positions and appearance choices are fixed by the
    /// world seed and cell coordinates, so a database reset reproduces them.
    /// </summary>
    internal static class VillageCellRules
    {
        internal const int ZonesPerCell = 16;
        internal const int VillagesPerCellDenominator = 4;

        private const int CellSalt = 7;
        private const int ZoneSalt = 8;
        private const int ZoneMargin = 2;
        /// <summary>
        /// A two-zone margin on each side leaves 16 - 4 = 12 zones across, so 144 candidate zones
        /// per cell.
        /// </summary>
        private const int InnerZoneWidth = ZonesPerCell - ZoneMargin * 2;
        internal const string SiteKeyPrefix = "mt_village_at_";

        internal static int ZoneCount => InnerZoneWidth * InnerZoneWidth;

        /// <summary>
        /// Maps a world coordinate onto its 64 m zone index; zones are
        /// centred on multiples of 64 m.
        /// </summary>
        internal static int Zone(float coordinate)
        {
            // Example: x = 100 gives floor(132 / 64) = 2, and x = -40 gives floor(-8 / 64) = -1.
            return (int)Math.Floor((coordinate + 32f)
                / 64f);
        }

        internal static int Cell(int zone)
        {
            // Floor division keeps negative zones in negative cells: zone -1 maps to cell -1,
            // where integer division would give 0.
            return (int)Math.Floor(zone / (double)ZonesPerCell);
        }

        internal static long CellId(int cellX, int cellZ)
        {
            // The X cell fills the high 32 bits and Z, read as unsigned, fills the low 32 bits, so
            // a negative Z cannot sign-extend over X and each cell pair gets its own id.
            return ((long)cellX << 32) ^ (uint)cellZ;
        }

        internal static bool HasVillage(long worldId, int cellX, int cellZ)
        {
            // A zero world id produces no villages anywhere.
            if (worldId == 0) return false;
            // The origin cell never holds a village.
            if (cellX == 0 && cellZ == 0) return false;
            // A cell qualifies when the hash is divisible by 4, which makes roughly one cell in
            // four a village cell.
            return Mix(worldId, cellX, cellZ, CellSalt) % VillagesPerCellDenominator == 0;
        }

        internal static bool TryGetZone(long worldId, int cellX, int cellZ, int order,
                                        out int zoneX, out int zoneZ)
        {
            // An out-of-range order returns false, which ends the spawner's zone loop.
            if (order < 0 || order >= ZoneCount)
            {
                zoneX = 0;
                zoneZ = 0;
                return false;
            }

            var start = (int)(Mix(worldId, cellX, cellZ, ZoneSalt) % (ulong)ZoneCount);
            // Example: start 140 and order 5 give index 145 % 144 = 1, which is column 1, row 0 of
            // the inner grid, so zoneX = cellX * 16 + 3 and zoneZ = cellZ * 16 + 2.
            var index = (start + order) % ZoneCount;
            zoneX = cellX * ZonesPerCell + ZoneMargin + index % InnerZoneWidth;
            zoneZ = cellZ * ZonesPerCell + ZoneMargin + index / InnerZoneWidth;
            return true;
        }

        internal static float Rotation(long worldId, int cellX, int cellZ)
        {
            // Whole degrees from 0 to 359, taken from a hash with its own salt.
            return Mix(worldId, cellX, cellZ, 15) % 360UL;
        }

        internal static string GlobalKey(int cellX, int cellZ)
        {
            // The spawner sets this key once a cell is built or queued and skips any cell that
            // already has it.
            return "mt_village_v2_" + cellX + "_" + cellZ;
        }

        internal static string SiteKey(float x, float z)
        {
            // Coordinates are rounded to whole units, so the key parses back as two integers.
            return SiteKeyPrefix + (int)Math.Round((double)x) + "_"
                + (int)Math.Round((double)z);
        }

        internal static bool TryParseSiteKey(string key, out float x, out float z)
        {
            x = z = 0f;
            // The prefix is matched case-insensitively, and the remainder must be exactly two
            // integer parts split on underscores.
            if (key == null || !key.StartsWith(SiteKeyPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            var parts = key.Substring(SiteKeyPrefix.Length).Split('_');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int parsedX)
                || !int.TryParse(parts[1], out int parsedZ))
                return false;
            x = parsedX;
            z = parsedZ;
            return true;
        }

        private static ulong Mix(long worldId, int cellX, int cellZ, int salt)
        {
            unchecked
            {
                var value = worldId * unchecked((long)0x9E3779B97F4A7C15UL)
                            ^ ((long)(uint)cellX * unchecked((long)0xC2B2AE3D27D4EB4FUL))
                            ^ ((long)(uint)cellZ * unchecked((long)0x165667B19E3779F9UL))
                            ^ ((long)(uint)salt * unchecked((long)0x27D4EB2F165667C5UL));
                // Shift-xor-multiply rounds spread each input bit over the whole 64-bit value
                // before callers take a remainder.
                value = (value ^ (long)((ulong)value >> 31))
                        * unchecked((long)0xBF58476D1CE4E5B9UL);
                return (ulong)(value ^ (long)((ulong)value >> 29));
            }
        }
    }
}
