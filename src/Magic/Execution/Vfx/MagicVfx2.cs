/*
 * Projectile looks and gravity cast styles, with Default and Repel at 0.
 */
namespace PRIRONOR.Magic.Execution.Vfx
{
    internal enum ProjectileLook { Default, IceLance, WaterBall }

    internal enum GravityCastStyle
    {
        Repel, Pull, Pressure, Well, Sky, Captured, Gravity
    }
}
