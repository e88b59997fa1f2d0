/*
 * Solves the launch slope (rise over run) that carries a projectile of a given speed across a
 * horizontal distance to a height under gravity. It reports failure instead of returning a
 * fallback aim.
 */
namespace PRIRONOR.Magic.Definitions;

/// <summary>An unreachable target is lost, not clamped to level
/// aim. The smaller root is the direct low arc.</summary>
public static class MagicBallisticAimRules
{
    public static bool TrySlope(float horizontal, float height, float speed,
        float gravity, out float slope)
    {
        slope = 0f;
        if (!Finite(horizontal) || !Finite(height) || !Finite(speed) ||
            !Finite(gravity) || horizontal < .01f || speed <= 0f || gravity < 0f)
        {
            return false;
        }
        // With near-zero gravity the path is a straight line, so the slope is just height over
        // distance.
        if (gravity < .001f)
        {
            slope = height / horizontal;
            return true;
        }

        double v2 = (double)speed * speed;
        double discriminant = v2 * v2 - gravity * ((double)gravity *
            horizontal * horizontal + 2d * height * v2);
        // A negative discriminant means this speed cannot reach the point. The method then returns
        // false, and slope stays 0.
        if (discriminant < 0d) return false;
        slope = (float)((v2 - System.Math.Sqrt(discriminant)) /
            (gravity * horizontal));
        return Finite(slope);
    }

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
}
