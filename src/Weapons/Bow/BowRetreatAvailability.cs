/*
 * Retreat availability; unlike the other bow results, it has no AlreadyPrepared.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal enum BowRetreatAvailability
    {
        Ready,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
