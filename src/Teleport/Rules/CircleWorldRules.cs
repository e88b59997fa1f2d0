using System;

namespace PRIRONOR.Teleport.Rules
{
    /// <summary>
    /// Seeded layout of ancient circles: the world is split into cells of 8x8 zones, about one
    /// cell in two holds a circle in one of its inner zones, one in three of those is a guild temple.
    /// </summary>
    internal static class CircleWorldRules
    {
        internal const int ZonesPerCell = 8;
        private const int InnerZoneWidth = 6;
        private static readonly string[] Runes =
        {
            "Fehu", "Uruz", "Thurisaz", "Ansuz", "Raido", "Kaunan", "Gebo", "Wunjo", "Hagalaz", "Naudiz",
            "Isaz", "Jera", "Eihwaz", "Perth", "Algiz", "Sowilo", "Tiwaz", "Berkanan", "Ehwaz", "Mannaz",
            "Laguz", "Ingwaz", "Dagaz", "Othala"
        };

        /// <summary>Zones are 64 m wide and centred on multiples of 64.</summary>
        internal static int Zone(float coordinate) => (int)Math.Floor((coordinate + 32f) / 64f);

        internal static int Cell(int zone) => (int)Math.Floor((double)zone / ZonesPerCell);

        /// <summary>Also the blueprint operation id, whose prefix keeps the ruin standing.</summary>
        internal static string GlobalKey(int cellX, int cellZ) => "mt_circulo_c_" + cellX + "_" + cellZ;

        internal static bool HasCircle(long world, int cellX, int cellZ) => world != 0L && Mix(world, cellX, cellZ, 1) % 2UL == 0UL;

        internal static bool IsGuild(long world, int cellX, int cellZ) => Mix(world, cellX, cellZ, 2) % 3UL == 0UL;

        /// <summary>Boss-altar ruins use synthetic cells offset by a million.</summary>
        internal static bool IsBossCell(int cellX, int cellZ) => cellX >= 500000 || cellZ >= 500000;

        /// <summary>One of the inner 6x6 zones, so a zone of margin separates neighbouring cells.</summary>
        internal static void SelectedZone(long world, int cellX, int cellZ, out int zoneX, out int zoneZ)
        {
            int zone = (int)(Mix(world, cellX, cellZ, 3) % (InnerZoneWidth * InnerZoneWidth));
            zoneX = cellX * ZonesPerCell + 1 + zone % InnerZoneWidth;
            zoneZ = cellZ * ZonesPerCell + 1 + zone / InnerZoneWidth;
        }

        /// <summary>Index of the ruin blueprint among count; -1 when there is none.</summary>
        internal static int Ruin(long world, int cellX, int cellZ, int count) =>
            count <= 0 ? -1 : (int)(Mix(world, cellX, cellZ, 4) % (ulong)count);

        /// <summary>Weathering: about one raised stone in four of a plain ruin is missing.</summary>
        internal static bool RemoveStone(long world, int cellX, int cellZ, int piece, float height) =>
            height > 0.5f && Mix(world, cellX, cellZ, 100 + piece) % 4UL == 0UL;

        internal static string Rune(long world, int cellX, int cellZ) => Runes[(int)(Mix(world, cellX, cellZ, 5) % (ulong)Runes.Length)];

        /// <summary>An ancient circle left by no player and by another build blocks a new site.</summary>
        internal static bool BlocksPlacement(bool ancientCircle, long creator, string operation, string operationId) =>
            ancientCircle && creator == 0L && operation != operationId;

        private static ulong Mix(long world, int cellX, int cellZ, int salt)
        {
            unchecked
            {
                long x = world * -7046029254386353131L ^ (uint)cellX * -4417276706812531889L ^
                    (uint)cellZ * 1609587929392839161L ^ (uint)salt * 2870177450012600261L;
                x = (x ^ (long)((ulong)x >> 31)) * -4658895280553007687L;
                return (ulong)(x ^ (long)((ulong)x >> 29));
            }
        }
    }
}
