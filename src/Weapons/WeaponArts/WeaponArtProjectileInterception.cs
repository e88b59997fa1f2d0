/*
 * Gives forms one call that removes projectiles near a point, forwarding to
 * SwordTechniqueVfx.DestroyProjectilesInRadius; WindmillForm uses it every pulse.
 */
using PRIRONOR.Weapons.Techniques.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal static class WeaponArtProjectileInterception {
    internal static void Break(Player player, Vector3 center, float radius, Color color)
        => SwordTechniqueVfx.DestroyProjectilesInRadius(player, center, radius, color);
}
