/*
 * Availability result for the atgeir reap technique; zero is Ready.
 */
using BepInEx;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal enum AtgeirReapAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
