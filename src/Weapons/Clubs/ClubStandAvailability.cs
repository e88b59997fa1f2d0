/*
 * Availability result for the club stand technique; zero means Ready.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    internal enum ClubStandAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
