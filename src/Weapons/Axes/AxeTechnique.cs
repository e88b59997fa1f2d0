/*
 * Availability results for four axe techniques, each listing Ready or a reason a use is refused.
 * Only Cleave adds AlreadyPrepared. Ready is zero in every enum, so a default value reads as Ready
 * rather than as a refusal.
 */
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes
{
    internal enum AxeWhirlAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }

    internal enum AxeBoomerangAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }

    internal enum AxeCleaveAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        AlreadyPrepared,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }

    internal enum AxeThirstAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
