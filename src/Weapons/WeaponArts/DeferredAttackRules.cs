/*
 * Turns a deferred-attack charge policy into a starting charge count, an upper cap and a timing
 * window. DeferredWeaponAttacks.ChargesFor chains BaseCharges, then talent adjustment, then Cap.
 */
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Techniques.Rules;

namespace PRIRONOR.Weapons.WeaponArts;

internal static class DeferredAttackRules
{
    internal static int BaseCharges(DeferredAttackCharges charges, int rank, int physical) => charges switch
    {
        DeferredAttackCharges.Fan => ChargedArtRules.FanCharges(rank),
        DeferredAttackCharges.Bell => ClubGravityRules.BellCharges(rank),
        DeferredAttackCharges.Posture => 1,
        DeferredAttackCharges.Single => 1,
        _ => physical
    };
    internal static int Cap(DeferredAttackCharges charges, int count) => charges switch
    {
        DeferredAttackCharges.Fan => System.Math.Min(10, count),
        DeferredAttackCharges.Bell => System.Math.Min(8, count),
        _ => count
    };
    /// <summary>
    /// Single and Posture always get a zero window, and every other policy keeps the seconds passed
    /// in; for example, Window(Fan, 4f) stays 4f.
    /// </summary>
    internal static float Window(DeferredAttackCharges charges, float seconds) =>
        charges is DeferredAttackCharges.Single or DeferredAttackCharges.Posture ? 0 : seconds;
}
