/*
 * Hooks Humanoid through Harmony so the armory's Arm runs for non-player humanoids after their
 * default items are given and before they pick their best weapon. It also reports a full draw for
 * armed monsters using a draw-type weapon.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Monsters.Armory
{
  [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
  internal static class MonsterArmoryDefaultItemsPatch
  {
    private static void Postfix(Humanoid __instance)
    {
      if (__instance != null && !__instance.IsPlayer())
      {
        MonsterArmory.Arm(__instance);
      }
    }
  }

  [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
  internal static class MonsterArmoryBestWeaponPatch
  {
    private static void Prefix(Humanoid __instance)
    {
      if (__instance != null && !__instance.IsPlayer())
      {
        MonsterArmory.Arm(__instance);
      }
    }
  }
  [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
  internal static class MonsterArmoryBowDrawPatch
  {
    /// <summary>
    /// Leaves the result alone when the draw is already full or the character is a player. It is
    /// also left alone unless the creature carries a MonsterArmory component and its current weapon
    /// uses bow draw.
    /// </summary>
    private static void Postfix(Humanoid __instance, ref float __result)
    {
      if (__result >= 1f || __instance == null || __instance.IsPlayer())
      {
        return;
      }
      ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
      if (weapon != null && weapon.m_shared.m_attack.m_bowDraw && __instance.GetComponent<MonsterArmory>() != null)
      {
        __result = 1f;
      }
    }
  }
}
