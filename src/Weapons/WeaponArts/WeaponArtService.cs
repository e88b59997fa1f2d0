/*
 * Weapon art settings in four enums: how strikes charge stamina, whether duration is fixed or
 * talent-scaled, the recovery kind and the equipment rule. The first member of each is its zero
 * default.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    internal enum WeaponArtStrikeCharge
    {
        SplitAcrossPulses,
        FullStamina,
        FullStaminaWithCooldown
    }

    internal enum WeaponArtUsageDuration
    {
        Fixed,
        TalentScaled
    }

    internal enum WeaponArtRecovery
    {
        ModifiedCooldown,
        CoverEffectWindow
    }

    internal enum WeaponArtEquipment
    {
        MatchingSkill,
        AnyWeapon
    }
}
