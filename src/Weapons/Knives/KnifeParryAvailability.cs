/*
 * Availability result for the knife parry; Ready is zero.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal enum KnifeParryAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
