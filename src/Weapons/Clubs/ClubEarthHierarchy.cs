/*
 * Quake availability states and three damage factors for earth club moves.
 */
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    internal enum ClubQuakeAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }

    /// <summary>
    /// Ordered from Demolishing at 1.35 over Landslide at 1 to Expansive at 0.8.
    /// </summary>
    internal static class ClubEarthBalanceRules
    {
        internal const float DemolishingDamage = 1.35f;
        internal const float LandslideDamage = 1f;
        internal const float ExpansiveDamage = 0.8f;
    }
}
