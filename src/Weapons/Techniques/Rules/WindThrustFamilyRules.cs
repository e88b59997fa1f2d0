/*
 * Rules for the thrust-style family: sword-wave range scaling, a capsule hit test, and the weapon
 * loadouts that may use these techniques.
 */
using System;

namespace PRIRONOR.Weapons.Techniques.Rules
{
    internal static class SwordWaveRules
    {
        internal static float Range(float baseRange, int rank)
        {
            // Rank is clamped to 9 and each rank above 1 adds 2 units; rank 4 adds 6.
            return baseRange + Math.Max(0, Math.Min(9, rank) - 1) * 2f;
        }
        internal static bool Intersects(float x, float y, float z, float dx, float dy,
                                        float dz, float length, float radius)
        {
            if (length < 0f || radius < 0f) return false;
            // Projects the target offset onto the direction and clamps it to the segment. With a
            // unit direction, p is the distance along the wave to the closest point, and the hit
            // test is the distance from there.
            float p = Math.Max(0f, Math.Min(length, x * dx + y * dy + z * dz));
            float ox = x - dx * p;
            float oy = y - dy * p;
            float oz = z - dz * p;
            return ox * ox + oy * oy + oz * oz <= radius * radius;
        }
    }

    internal static class WindThrustFamilyRules
    {
        internal static readonly string[] Loadouts =
        {
            "weapon.swords", "weapon.knives", "weapon.spears", "weapon.polearms"
        };
        internal static bool Supports(string loadout)
        {
            // Membership needs an exact string match against Loadouts.
            return Array.IndexOf(Loadouts, loadout) >= 0;
        }
    }
}
