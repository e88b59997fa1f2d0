/*
 * Pure checks for terrain foundation requests: finite inputs, a radius in (0, 64] and a blend in
 * [0, 32], a covering radius for a rectangular footprint, and whether floor and ground heights
 * meet within 0.2.
 */
using System;

namespace PRIRONOR.Foundation.Public.World;

public static class TerrainFoundationRules
{
    public const float MaximumRadius = 64f;

    public static bool IsValid(float x, float y, float z, float radius, float blend)
        => Finite(x) && Finite(y) && Finite(z) && Finite(radius) && Finite(blend) &&
            radius > 0f && radius <= MaximumRadius && blend >= 0f && blend <= 32f;

    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Half-diagonal plus margin: halves of 3 and 4 give 5 plus the margin.
    /// </summary>
    public static float CoverRadius(float halfWidth, float halfDepth, float margin)
        => (float)Math.Sqrt(halfWidth * halfWidth + halfDepth * halfDepth) + margin;

    public static bool HasContact(float floor, float ground)
        => Finite(floor) && Finite(ground) && Math.Abs(floor - ground) <= 0.2f;
}
