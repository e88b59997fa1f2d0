/*
 * Availability result for the bow god technique; Ready is zero, so a default value reads as Ready.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal enum BowGodAvailability
    {
        Ready,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        AlreadyPrepared,
        InvalidState
    }
}
