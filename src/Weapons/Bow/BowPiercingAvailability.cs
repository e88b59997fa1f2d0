/*
 * Availability result for the piercing bow technique, including AlreadyPrepared; the zero value is
 * Ready.
 */
using BepInEx;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal enum BowPiercingAvailability
    {
        Ready,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        AlreadyPrepared,
        InvalidState
    }
}
