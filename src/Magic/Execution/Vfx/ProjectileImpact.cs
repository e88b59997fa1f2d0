namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Trail codes published with a projectile's look (see ElementalProjectileVisual): 3 is a fire
    /// trail in the given colour, 1 a fire trail in the default colour, 2 an air trail, and 4 an
    /// air trail that also tints an ice lance. 0 adds no trail.
    /// </summary>
    internal static class ProjectileImpact
    {
        internal const int Default = 0;
        internal const int Fire = 1;
        internal const int Ice = 2;
        internal const int Fireball = 3;
        internal const int IceLance = 4;
    }
}
