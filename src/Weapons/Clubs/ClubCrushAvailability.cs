/*
 * Availability result for the club crush technique; Ready is the zero value.
 */
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    internal enum ClubCrushAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
