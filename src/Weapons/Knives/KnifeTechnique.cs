/*
 * Availability results for the knife dance and fan techniques. Only Dance has AlreadyPrepared,
 * placed before Cooldown, so from Cooldown on its numeric values are one higher than Fan's.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal enum KnifeDanceAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        AlreadyPrepared,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }

    internal enum KnifeFanAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
