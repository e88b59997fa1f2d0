using System;

namespace PRIRONOR.Companions.World
{
    /// <summary>Pure placement rules for cell-owned adventurer rests.</summary>
    internal static class AdventurerRestRules
    {
        // One candidate cell is 16x16 Valheim zones (1024x1024 m).
        internal const int ZonesPerCell = 16;
        private const int Margin = 3;
        /// <summary>
        /// Spots stay 3 zones away from each cell edge, leaving a 10 by 10 zone interior, so rests
        /// in neighbouring cells are at least 6 zones apart.
        /// </summary>
        private const int Inner = ZonesPerCell - 2 * Margin;
        internal const int Denominator = 2;
        internal const int AdventurersPerSpot = 2;

        // ZoneSystem.GetZone stores i + 32 and then divides by 64. The zone grid
        // is therefore offset by half a zone, not by half of a 1024 m cell.
        internal static int Zone(float coordinate) => (int)Math.Floor((coordinate + 32f) / 64f);
        internal static int Cell(int zone) => (int)Math.Floor(zone / (double)ZonesPerCell);

        internal static bool HasSpot(long worldId, int cellX, int cellZ)
        {
            // The cell at the origin and a zero world id never get a rest. Otherwise about half of
            // all cells get one, since the denominator is 2.
            if (worldId == 0 || cellX == 0 && cellZ == 0) return false;
            return Mix(worldId, cellX, cellZ, 11) % (uint)Denominator == 0;
        }

        internal static void SpotZone(long worldId, int cellX, int cellZ, int attempt, out int zoneX, out int zoneZ)
        {
            // Each attempt moves the pick by 37 positions through the 100 interior zones. Attempt
            // 1 on hash value 0 gives 37, which is zone offset (7,3) inside the margin.
            uint value = (uint)((Mix(worldId, cellX, cellZ, 12) + (uint)attempt * 37U) % (uint)(Inner * Inner));
            zoneX = cellX * ZonesPerCell + Margin + (int)(value % Inner);
            zoneZ = cellZ * ZonesPerCell + Margin + (int)(value / Inner);
        }

        internal static string GlobalKey(int cellX, int cellZ)
            => "mt_companions_rest_" + cellX + "_" + cellZ;

        private static ulong Mix(long worldId, int cellX, int cellZ, int salt)
        {
            unchecked
            {
                long value = worldId * -7046029254386353131L
                    ^ (uint)cellX * -4417276706812531889L
                    ^ (uint)cellZ * 1609587929392839161L
                    ^ (uint)salt * 2870177450012600261L;
                // A splitmix-style finaliser makes nearby cells and different salts give unrelated
                // hash values.
                long mixed = (value ^ (long)((ulong)value >> 31)) * -4658895280553007687L;
                return (ulong)(mixed ^ (long)((ulong)mixed >> 29));
            }
        }
    }
}
