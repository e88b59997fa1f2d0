/*
 * Spear lunge availability; AlreadyPrepared comes before Cooldown in its order.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal enum SpearLungeAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        AlreadyPrepared,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
