/*
 * Charge kinds for deferred attacks; Physical is zero and the default.
 */
using System;
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    internal enum DeferredAttackCharges
    {
        Physical,
        Single,
        Posture,
        Bell,
        Fan,
        Reflection
    }
}
