namespace PRIRONOR.Weapons.Polearms
{
    /// <summary>
    /// Scale applied to the damage of an art that rides the weapon's own attack motion.
    /// </summary>
    internal static class WeaponAttackMotion
    {
        internal const float DamageMultiplier = 1f;
    }
}
