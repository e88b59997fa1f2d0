/*
 * Scales a weapon art's damage by surplus rank and a clamped skill factor.
 */
namespace PRIRONOR.Weapons.WeaponArts;

/// <summary>Forms fix authored mechanics; excess weapon rank scales effect potency.</summary>
internal static class WeaponArtPowerRules {
    /// <summary>
    /// excessRank is clamped to 0..5, adding 8% each, so at most +40%. skillFactor is clamped to
    /// 0..1, with NaN or infinity giving 0, mapping to 0.6..1.0. For example, damage 100, rank 7
    /// (clamped to 5, ×1.4) and factor 0.5 (×0.8) gives 112.
    /// </summary>
    internal static float Scale(float damage, int excessRank, float skillFactor) {
        float effect = float.IsNaN(skillFactor) || float.IsInfinity(skillFactor)
            ? 0f : System.Math.Max(0f, System.Math.Min(1f, skillFactor));
        return damage
            * (1f + 0.08f * System.Math.Max(0, System.Math.Min(5, excessRank)))
            * (0.6f + 0.4f * effect);
    }
}
