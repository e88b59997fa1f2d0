/*
 * Atgeir mill availability, with the same members, order and values as the other atgeir results.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal enum AtgeirMillAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
