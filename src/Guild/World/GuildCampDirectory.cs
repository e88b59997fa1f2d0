/*
 * Finds the guild camp nearest a point on the flat XZ plane. Registered location instances named
 * MT_Guild_Camp_v2 count as exact positions. Planned sites of camp cells in a 7×7 block around the
 * point are then compared. A planned site replaces the best result only when strictly closer, and
 * it counts as exact once its cell's global key shows the camp was spawned. Returns false when
 * nothing was found.
 */
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    internal sealed class GuildCampDirectory : IGuildDirectoryProvider
    {
        /// <summary>
        /// Cells searched on each side of the start cell: 3 gives a 7×7 block of 49 cells.
        /// </summary>
        private const int CellSearchRadius = 3;

        public bool TryFindNearest(Vector3 from, out Vector3 position, out bool exact)
        {
            position = Vector3.zero;
            exact = false;
            var bestDistance = float.MaxValue;
            var zones = ZoneSystem.instance;
            if (zones != null)
            {
                foreach (var location in zones.GetLocationList())
                {
                    if (location.m_location == null
                        || location.m_location.m_prefabName != "MT_Guild_Camp_v2")
                    {
                        continue;
                    }

                    var distance = FlatDistanceSq(from, location.m_position);
                    // The strict comparison keeps the earlier entry on ties.
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    bestDistance = distance;
                    position = location.m_position;
                    exact = true;
                }
            }

            var zNet = ZNet.instance;
            var world = WorldGenerator.instance;
            if (zNet == null || world == null)
            {
                // Without ZNet or a world generator, only location results count.
                return bestDistance < float.MaxValue;
            }

            var worldId = zNet.GetWorldUID();
            var fromCellX = GuildCampCellRules.Cell(GuildCampCellRules.Zone(from.x));
            var fromCellZ = GuildCampCellRules.Cell(GuildCampCellRules.Zone(from.z));
            for (var dx = -CellSearchRadius; dx <= CellSearchRadius; dx++)
            {
                for (var dz = -CellSearchRadius; dz <= CellSearchRadius; dz++)
                {
                    var cellX = fromCellX + dx;
                    var cellZ = fromCellZ + dz;
                    if (!GuildCampCellRules.HasCamp(worldId, cellX, cellZ)
                        || !TryCellSite(worldId, cellX, cellZ, world, out var site))
                    {
                        continue;
                    }

                    var distance = FlatDistanceSq(from, site);
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    bestDistance = distance;
                    position = site;
                    // Otherwise the position is the prediction from TryGetPlannedSite, the site
                    // the spawner tries first.
                    exact = zones != null
                        && zones.GetGlobalKey(GuildCampCellRules.GlobalKey(cellX, cellZ));
                }
            }

            return bestDistance < float.MaxValue;
        }

        private static bool TryCellSite(
            long worldId,
            int cx,
            int cz,
            WorldGenerator world,
            out Vector3 site)
        {
            return GuildCampCellSpawner.TryGetPlannedSite(worldId, cx, cz, world, out site);
        }

        /// <summary>
        /// Squared distance keeps the same ordering without a square root.
        /// </summary>
        private static float FlatDistanceSq(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
