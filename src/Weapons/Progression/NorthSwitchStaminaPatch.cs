/*
 * Cuts the stamina cost of the local player's attacks with a North-school weapon just after a
 * weapon switch, scaling the discount by North rank.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Progression
{
    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class NorthSwitchStaminaPatch
    {
        /// <summary>
        /// Reads Attack's private m_character field to learn whose attack is being priced.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static void Postfix(Attack __instance, ref float __result)
        {
            // Free attacks, and attacks by anyone other than the local player, keep the game's
            // cost.
            if (__result <= 0f || Owner(__instance) != Player.m_localPlayer)
            {
                return;
            }
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            if (session == null || !session.SwitchedWeaponRecently)
            {
                return;
            }
            ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
            WeaponMasteryKind kind;
            if (weapon?.m_shared == null || !WeaponMasterySkillMap.TryGetKind(weapon.m_shared.m_skillType, out kind) ||
                WeaponSchoolRules.SchoolFor(kind) != SwordStyle.North)
            {
                return;
            }
            // For example, North rank 5 gives a 0.20 discount, so a 20-stamina swing costs 16.
            __result *= 1f - WeaponSchoolRules.NorthSwitchDiscount(session.Progress.RankFor(SwordStyle.North));
        }
    }
}
