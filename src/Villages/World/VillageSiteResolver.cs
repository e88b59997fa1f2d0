/*
 * Finds a village position for a world cell. TryResolve walks the cell's zones from
 * VillageCellRules in order and tries five candidates in each zone: the zone centre first, then 16
 * m steps along each axis. The first candidate that passes IsValidSite wins, with its y set to the
 * terrain height. It returns false and a zero site when there is no world, no ZoneSystem, no
 * village in the cell, or no candidate passes.
 */
using System;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    internal static class VillageSiteResolver
    {
        private const float SeaClearance = 3f;
        private const float MaxSlope = 1.6f;
        private const float CandidateSpacing = 16f;
        private const float ZoneSize = 64f;

        internal static readonly Vector2[] CandidateOffsets =
        {
            Vector2.zero,
            new Vector2(CandidateSpacing, 0), new Vector2(-CandidateSpacing, 0),
            new Vector2(0, CandidateSpacing), new Vector2(0, -CandidateSpacing)
        };

        /// <summary>
        /// Eight samples around the candidate: four at 12 m along the axes and four diagonals at
        /// (9, 9), about 12.7 m out.
        /// </summary>
        private static readonly Vector2[] SlopeOffsets =
        {
            new Vector2(12, 0), new Vector2(-12, 0), new Vector2(0, 12), new Vector2(0, -12),
            new Vector2(9, 9), new Vector2(-9, 9), new Vector2(9, -9), new Vector2(-9, -9)
        };

        internal static bool TryResolve(long worldId, int cellX, int cellZ, WorldGenerator world, out Vector3 site)
        {
            if (world != null && ZoneSystem.instance != null && VillageCellRules.HasVillage(worldId, cellX, cellZ))
            {
                for (var i = 0; i < VillageCellRules.ZoneCount; i++)
                {
                    // Stops at the first zone TryGetZone rejects instead of skipping past it.
                    if (!VillageCellRules.TryGetZone(worldId, cellX, cellZ, i, out var zoneX, out var zoneZ))
                        break;
                    // Zone coordinates are scaled by 64, so zone (2, -1) gives (128, 0, -64).
                    var zoneCenter = new Vector3(zoneX * ZoneSize, 0f, zoneZ * ZoneSize);
                    for (var o = 0; o < CandidateOffsets.Length; o++)
                    {
                        var candidate = zoneCenter + new Vector3(CandidateOffsets[o].x, 0f, CandidateOffsets[o].y);
                        if (!IsValidSite(candidate, world, out var height))
                            continue;
                        site = new Vector3(candidate.x, height, candidate.z);
                        return true;
                    }
                }
            }
            site = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Rejects None or Ocean biomes, any biome area other than Median, heights less than 3 m
        /// above water level, and no-build locations. It then requires the spread between the
        /// highest and lowest of the candidate and its eight samples to be at most 1.6 m. For a
        /// candidate at 40.0 with samples from 39.5 to 41.0, the 1.5 m spread passes. height is set
        /// even when the result is false.
        /// </summary>
        internal static bool IsValidSite(Vector3 candidate, WorldGenerator world, out float height)
        {
            height = world.GetHeight(candidate.x, candidate.z);
            var biome = world.GetBiome(new Vector3(candidate.x, height, candidate.z));
            if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean)
                return false;

            // candidate is a value-type copy, so setting y does not change the caller's vector.
            candidate.y = height;
            if (world.GetBiomeArea(candidate) != Heightmap.BiomeArea.Median)
                return false;
            if (height < ZoneSystem.instance.m_waterLevel + SeaClearance)
                return false;
            if (Location.IsInsideNoBuildLocation(candidate))
                return false;

            var lowest = height;
            var highest = height;
            for (var i = 0; i < SlopeOffsets.Length; i++)
            {
                var sample = world.GetHeight(
                    candidate.x + SlopeOffsets[i].x,
                    candidate.z + SlopeOffsets[i].y);
                lowest = Math.Min(lowest, sample);
                highest = Math.Max(highest, sample);
            }
            return highest - lowest <= MaxSlope;
        }
    }
}
