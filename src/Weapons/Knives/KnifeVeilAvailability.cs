/*
 * Knife veil availability; it has no WrongWeapon or AlreadyPrepared.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal enum KnifeVeilAvailability
    {
        Ready,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
