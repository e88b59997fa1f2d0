/*
 * Harmony patch around a projectile attack that lets the local player's bow mastery take back part
 * of the durability a shot costs. The prefix acts only when the active session's own local player
 * fires a bow that uses durability; it records the weapon, its durability and the wear multiplier
 * in ShotWear. The postfix reads that state after the original method has run and refunds part of
 * whatever durability was lost.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;

using Kernel;
using Progression;
using WeaponArts;

[HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
internal static class BowDurabilityPatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    internal struct ShotWear
    {
        internal ItemDrop.ItemData Item;
        internal float Before;
        internal float Multiplier;
    }

    private static void Prefix(Attack __instance, out ShotWear __state)
    {
        __state = default;
        var session = MTSwordPlugin.Current?.Session;
        var actor = Actor(__instance);
        var weapon = Weapon(__instance);
        if (session is null || actor != Player.m_localPlayer || actor != session.Player
            || !actor.IsOwner() || weapon?.m_shared?.m_skillType != Skills.SkillType.Bows
            || !weapon.m_shared.m_useDurability) return;
        __state.Item = weapon;
        __state.Before = weapon.m_durability;
        __state.Multiplier = BowMasteryRules.WearMultiplier(session.WeaponMastery
            .Rank(WeaponMasteryKind.Bows));
    }

    private static void Postfix(ShotWear __state)
    {
        // A default state with a null Item means the prefix returned early, so nothing is changed.
        if (__state.Item == null) return;

        // The refund is loss × (1 − multiplier). With a multiplier of 0.8, a loss of 1 gets 0.2
        // back, for a net wear of 0.8. Zero or negative loss leaves durability alone.
        float loss = __state.Before - __state.Item.m_durability;
        if (loss > 0f)
            __state.Item.m_durability += loss * (1f - __state.Multiplier);
    }
}
