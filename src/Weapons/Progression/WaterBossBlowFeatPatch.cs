/*
 * After damage reaches the local player, awards Water-school training when the blow came from a
 * boss and the player survived it.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Progression
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WaterBossBlowFeatPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null || __instance != Player.m_localPlayer || __instance.IsDead() || hit.GetTotalDamage() <= 0)
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            if (attacker == null || !attacker.IsBoss())
            {
                return;
            }
            // Every qualifying hit trains Water by BossBlowSchoolFeat, 5 points. With no plugin or
            // session, nothing is awarded.
            MTSwordPlugin.Current?.Session?.Train(SwordStyle.Water, Progression.WeaponSchoolRules.BossBlowSchoolFeat);
        }
    }
}
