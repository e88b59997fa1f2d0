/*
 * Builds three lanes of 13 points each for the Fissures effect. Create allocates the arrays, and
 * Sample fills them in place from an origin and an end point. Sample assumes the 13-point lanes
 * that Create makes.
 */
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder;

/// Creates the three spatially separated electric lanes used by the Fissures
/// presentation.
internal static class ThunderPaths
{
    internal static Vector3[][] Create()
    {
        var paths = new Vector3[3][];
        for (int i = 0; i < paths.Length; i++) paths[i] = new Vector3[13];
        return paths;
    }

    internal static void Sample(Vector3[][] paths, Vector3 origin, Vector3 end)
    {
        var along = end - origin;
        float range = along.magnitude;
        var forward = WeaponArtExecution.Flat(along, Vector3.forward);
        for (int lane = 0; lane < paths.Length; lane++)
        {
            // The lanes fan out at −22°, 0° and +22° around the flattened forward direction.
            var direction = Quaternion.AngleAxis((lane - 1) * 22f, Vector3.up) * forward;
            var side = Vector3.Cross(Vector3.up, direction);
            for (int point = 0; point < 13; point++)
            {
                // Point 0 sits at the origin and point 12 at the full range. Each point is pushed
                // sideways by FissureOffset and set 0.15 above the ground.
                float alongFraction = point / 12f;
                var value = origin + direction * (range * alongFraction)
                    + side * ClubThunderRules.FissureOffset(alongFraction);
                value.y = ClubRockPool.GroundY(value) + 0.15f;
                paths[lane][point] = value;
            }
        }
    }
}
