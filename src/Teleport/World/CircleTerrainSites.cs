/*
 * Finds dry, level land for circles from world-generator height and biome, so unloaded terrain can
 * be sampled. It also flattens terrain through TerrainSettle. Find samples a 5×5 grid at 10-unit
 * spacing around the zone centre. Only if that yields nothing does it move on to 3×3 grids at
 * 20-unit spacing in neighbouring zones, stopping at the first neighbour that gives any site.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Teleport.World;

internal static class CircleTerrainSites
{
    internal static void Find(int zx, int zz, List<Vector3> sites)
    {
        sites.Clear();
        Sample(zx, zz, 2, 10f, sites);
        for (int dx = -1; dx <= 1 && sites.Count == 0; dx++)
        {
            for (int dz = -1; dz <= 1 && sites.Count == 0; dz++)
            {
                if (dx == 0 && dz == 0)
                {
                    continue;
                }
                Sample(zx + dx, zz + dz, 1, 20f, sites);
            }
        }
    }

    private static void Sample(int zx, int zz, int steps, float spacing, List<Vector3> sites)
    {
        for (int dx = -steps; dx <= steps; dx++)
        {
            for (int dz = -steps; dz <= steps; dz++)
            {
                // Zone centres lie at multiples of 64. For zx = 2 with steps 2 and spacing 10, x
                // runs 108, 118, 128, 138, 148.
                Vector3 point = new Vector3(zx * 64f + dx * spacing, 0f, zz * 64f + dz * spacing);
                if (IsDryFlat(ref point))
                {
                    sites.Add(point);
                }
            }
        }
    }

    /// <summary>
    /// The point passes if it is in an allowed land biome and at least 3 above water. All eight
    /// points 7 units away must also be non-ocean, at least 2 above water, and within 1.5 of the
    /// centre height. On success point.y receives the height.
    /// </summary>
    internal static bool IsDryFlat(ref Vector3 point)
    {
        WorldGenerator world = WorldGenerator.instance;
        float ocean = ZoneSystem.instance.m_waterLevel;
        Heightmap.Biome biome = world.GetBiome(point.x, point.z, 0.02f, true);
        if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest
            && biome != Heightmap.Biome.Swamp && biome != Heightmap.Biome.Mountain
            && biome != Heightmap.Biome.Plains && biome != Heightmap.Biome.Mistlands)
        {
            return false;
        }
        float height = world.GetHeight(point.x, point.z);
        if (height < ocean + 3f)
        {
            return false;
        }
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            float x = point.x + Mathf.Sin(angle) * 7f;
            float z = point.z + Mathf.Cos(angle) * 7f;
            if (world.GetBiome(x, z, 0.02f, true) == Heightmap.Biome.Ocean)
            {
                return false;
            }
            float slopeSample = world.GetHeight(x, z);
            if (slopeSample < ocean + 2f || Mathf.Abs(slopeSample - height) > 1.5f)
            {
                return false;
            }
        }
        point.y = height;
        return true;
    }

    internal static bool Level(Vector3 center, float flatRadius, float smoothRadius, float paving)
    {
        // The smoothing band is the gap between the radii, clamped to 0..32. For example, Level(p,
        // 3.2, 9, 2.6) smooths 5.8 units.
        if (!TerrainSettle.TrySettle(center, flatRadius, false, Mathf.Clamp(smoothRadius - flatRadius, 0f, 32f)))
        {
            return false;
        }
        // The second pass runs only for a positive paving radius.
        return paving <= 0f || TerrainSettle.TrySettle(center, paving, true, 0f);
    }
}
