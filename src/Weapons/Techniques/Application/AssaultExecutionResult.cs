/*
 * Outcomes of running an assault; Started is zero, and the others, MovementRejected among them,
 * are refusals.
 */
using PRIRONOR.Foundation.Public.Movement;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Application
{
    internal enum AssaultExecutionResult
    {
        Started,
        Unavailable,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        MovementRejected
    }
}
