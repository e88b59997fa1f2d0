/*
 * Holds pure hit-shape tests. InThrust accepts a target inside a capsule along the aim that is
 * widened by the target's radius. InArc accepts a target within range, within height and inside a
 * horizontal cone. Any non-finite or out-of-range input makes both tests return false.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    /// Conservative target selection: a radial thrust has capsule depth plus
    /// the reach's width, while a lateral swing is bounded in range, arc degree
    /// and height. These checks are linear; they never scan the world again.
    internal static class EchoHitRules
    {
        internal static bool InThrust(
            float along,
            float perpendicularSquared,
            float segmentLength,
            float width,
            float radius)
        {
            if (!Finite(along) || !Finite(perpendicularSquared) || !Finite(segmentLength) ||
                !Finite(width) || !Finite(radius) || segmentLength <= 0f || width < 0f ||
                radius < 0f || perpendicularSquared < 0f)
                return false;
            // Example: width 0.5 and radius 0.4 give maxWidth 0.9, so a squared offset up to 0.81
            // hits, and along may reach the segment length plus 0.4.
            float maxWidth = width + radius;
            return along >= 0f && along <= segmentLength + radius &&
                   perpendicularSquared <= maxWidth * maxWidth;
        }

        internal static bool InArc(
            float along,
            float horizontalSquared,
            float height,
            float range,
            float degrees,
            float radius)
        {
            if (!Finite(along) || !Finite(horizontalSquared) || !Finite(height) ||
                !Finite(range) || !Finite(degrees) || !Finite(radius) ||
                horizontalSquared < 0f || range <= 0f || radius < 0f)
                return false;
            float maxRange = range + radius;
            // Targets more than 2.5 units above or below the origin never pass.
            if (horizontalSquared > maxRange * maxRange || Math.Abs(height) > 2.5f)
                return false;
            // Targets within 0.5 horizontal units (squared 0.25) always pass, which also avoids
            // dividing by a near-zero distance. Otherwise along over the horizontal distance must
            // reach the cosine of half the arc; with a unit forward, 120 degrees gives 0.5, which
            // is 60 degrees to each side.
            return horizontalSquared <= 0.25f ||
                   along / (float)Math.Sqrt(horizontalSquared) >=
                   (float)Math.Cos(degrees * 0.5 * Math.PI / 180.0);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
