/*
 * Computes the fence ring once, in the static initializer, and serves it by index. Build uses
 * floor(2π·28/2) = floor(87.96) = 87 slots, each at bearing 360·i/87 degrees measured from +z
 * toward +x at radius 28. Slots that SiteEntranceRules reports as lying in the opening are
 * dropped, so Count is the number left after removal.
 */
using PRIRONOR.Foundation.Public.World;
using System;
using System.Collections.Generic;

namespace PRIRONOR.Villages.World
{
    /// <summary>
    /// Perimeter positions for the stake-fence wall. Placements are relative
    /// to the hearth. The gate is the gap left where the ring meets the
    /// site's circular opening.
    /// </summary>
    internal static class VillageWallRules
    {
        internal const string Prefab = "stake_wall";
        internal const float Radius = 28f;
        internal const float Step = 2f;
        internal const float ClearRadius = 32f;

        private static readonly VillagePiecePlacement[] Points = Build();

        internal static int Count => Points.Length;

        internal static bool TryGet(int index, out VillagePiecePlacement placement)
        {
            // Out-of-range indexes return false with a default placement instead of throwing.
            if (index < 0 || index >= Points.Length)
            {
                placement = default;
                return false;
            }
            placement = Points[index];
            return true;
        }

        private static VillagePiecePlacement[] Build()
        {
            var count = (int)Math.Floor(2.0 * Math.PI * Radius / Step);
            var points = new List<VillagePiecePlacement>(count);
            for (var i = 0; i < count; i++)
            {
                var degrees = 360.0 * i / count;
                var radians = degrees * Math.PI / 180.0;
                var x = (float)(Math.Sin(radians) * Radius);
                var z = (float)(Math.Cos(radians) * Radius);
                // Skipped slots leave a gap in the ring; indexes of the remaining placements are
                // renumbered contiguously.
                if (SiteEntranceRules.AtCircularOpening(x, z, Radius, Step))
                    continue;
                // Yaw is the bearing plus 90 degrees, so each stake lies along the ring's tangent
                // rather than pointing at the hearth.
                points.Add(new VillagePiecePlacement(VillagePieceKind.Fence, x, z, (float)degrees + 90f));
            }
            return points.ToArray();
        }
    }
}
