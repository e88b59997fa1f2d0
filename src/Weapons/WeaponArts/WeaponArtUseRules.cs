/*
 * Policy helpers that turn a definition's charge, duration, equipment and recovery settings into
 * stamina costs, cooldown flags, durations, permissions and recovery times.
 */
namespace PRIRONOR.Weapons.WeaponArts;

internal static class WeaponArtUseRules {
    /// <summary>
    /// The divisor is floored at 1 and the result at 6. Stamina 20 with divisor 3 gives 10; stamina
    /// 8 with divisor 4 gives 3, raised to 6.
    /// </summary>
    internal static float StrikeCost(float stamina, int divisor)
        => System.Math.Max(6f,
            stamina / System.Math.Max(1, divisor) * 1.5f);

    internal static float StrikeCost(WeaponArtStrikeCharge charge, float stamina, int divisor)
        => charge != default(WeaponArtStrikeCharge) ? stamina : StrikeCost(stamina, divisor);

    internal static bool StrikeStartsCooldown(WeaponArtStrikeCharge charge)
        => charge == WeaponArtStrikeCharge.FullStaminaWithCooldown;

    internal static float ProjectedDuration(WeaponArtUsageDuration policy,
        float duration, float multiplier) => policy == WeaponArtUsageDuration.TalentScaled
            ? duration * multiplier : duration;

    /// <summary>
    /// A weapon is always required; AnyWeapon skips the skill match.
    /// </summary>
    internal static bool Allows(WeaponArtEquipment equipment, bool hasWeapon, bool matchingSkill)
        => hasWeapon && (equipment == WeaponArtEquipment.AnyWeapon || matchingSkill);

    /// <summary>
    /// CoverEffectWindow delegates to the talent timing rules with the effect length; any other
    /// policy just scales seconds.
    /// </summary>
    internal static double Recovery(WeaponArtRecovery policy, double seconds,
        float multiplier, float effectSeconds) => policy == WeaponArtRecovery.CoverEffectWindow
            ? Talents.WeaponTalentTimingRules.Recovery(seconds, multiplier, effectSeconds)
            : seconds * multiplier;
}
