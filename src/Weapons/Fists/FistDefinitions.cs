/*
 * Fist availability results, cast kinds and visual kinds. FistAvailability names its stamina
 * refusal Stamina rather than InsufficientStamina and adds NoCombo; Ready is zero.
 */
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    internal enum FistAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        Stamina,
        InvalidState,
        NoCombo
    }

    internal enum FistCast
    {
        Step,
        Prepared,
        Palm,
        Guard,
        Flurry
    }

    internal enum FistVisualKind
    {
        Punch,
        Palm,
        Guard,
        Step,
        Impact,
        Projectile,
        StopProjectile,
        BodyEcho,
        Prepare,
        FutureEcho,
        CadenceEcho,
        Expansion,
        Finale,
        CadenceAround
    }
}
