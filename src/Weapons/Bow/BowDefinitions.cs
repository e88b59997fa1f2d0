/*
 * Availability results for the bow bind and rain techniques; both have the same members in the
 * same order, with Ready as zero.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal enum BowBindAvailability
    {
        Ready,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        AlreadyPrepared,
        InvalidState
    }

    internal enum BowRainAvailability
    {
        Ready,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        AlreadyPrepared,
        InvalidState
    }
}
