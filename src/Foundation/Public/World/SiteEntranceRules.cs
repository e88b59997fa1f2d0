/*
 * Decides with plain arithmetic whether a wall piece of a generated site sits where a 4-metre
 * entrance gap belongs, for straight walls, circular walls and a rectangle's perimeter.
 * TerrainFootprintGroups merges floor bounds that touch into groups, so each group can get its own
 * terrain cut.
 */
namespace PRIRONOR.Foundation.Public.World;

// Plain-math policy shared by generated-site patches and unit tests.
public static class SiteEntranceRules
{
    public const float ClearWidth = 4f;

    /// <summary>
    /// With 2-metre pieces the limit is 2.99: an offset of 2.5 is in the opening, 3 is not.
    /// </summary>
    public static bool AtRectangleOpening(float along, float pieceWidth = 2f) =>
        System.Math.Abs(along) < (ClearWidth + pieceWidth) * 0.5f - 0.01f;

    public static bool AtCircularOpening(float x, float z, float radius, float pieceWidth = 2f)
    {
        float minCoordinate = System.Math.Min(System.Math.Abs(x), System.Math.Abs(z));
        // Example with radius 10: (9, 1) is on the outer ring and near an axis, so true; (6, 1) is
        // inside the ring, so false.
        return System.Math.Max(System.Math.Abs(x), System.Math.Abs(z)) >= radius - pieceWidth &&
            minCoordinate < (ClearWidth + pieceWidth) * 0.5f;
    }

    public static bool AtPerimeterOpening(float x, float z,
        float minX, float maxX, float minZ, float maxZ)
    {
        float centerX = (minX + maxX) * 0.5f;
        float centerZ = (minZ + maxZ) * 0.5f;
        // A piece within 1.1 of an x edge is tested on z against the centre, and one near a z edge
        // on x, so the openings sit mid-side.
        return ((System.Math.Abs(x - minX) < 1.1f || System.Math.Abs(x - maxX) < 1.1f) &&
            AtRectangleOpening(z - centerZ)) ||
            ((System.Math.Abs(z - minZ) < 1.1f || System.Math.Abs(z - maxZ) < 1.1f) &&
                AtRectangleOpening(x - centerX));
    }
}

public static class TerrainFootprintGroups
{
    // Several floors in one settlement need independent cuts instead of one location-wide bound.
    public static void Add(System.Collections.Generic.List<UnityEngine.Bounds> groups,
        UnityEngine.Bounds bounds, float verticalTolerance = float.PositiveInfinity)
    {
        for (int i = groups.Count - 1; i >= 0; i--)
        {
            var existing = groups[i];
            if (System.Math.Abs(bounds.min.y - existing.min.y) > verticalTolerance) continue;
            bool xContact = bounds.min.x <= existing.max.x + 0.25f &&
                bounds.max.x >= existing.min.x - 0.25f;
            bool zContact = bounds.min.z <= existing.max.z + 0.25f &&
                bounds.max.z >= existing.min.z - 0.25f;
            if (!xContact || !zContact) continue;
            bounds.Encapsulate(existing);
            groups.RemoveAt(i);
            // After a merge the grown bounds may now reach groups already passed, so the scan
            // restarts from the end; e.g. with A at x 0..4 and B at 10..14, a new 4.2..9.9 merges
            // with B, then A, giving 0..14.
            i = groups.Count;
        }
        groups.Add(bounds);
    }
}
