/*
 * Harmony postfixes on hand-equip changes and on ShowHandItems re-sync the active session with the
 * local player's weapon: they check the weapon, refresh the preparation visual and prepare the
 * melee echo.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace PRIRONOR.Weapons.UI;
[HarmonyPatch]
internal static class PreparedWeaponEquipmentPatch
{
    private static IEnumerable<MethodBase>TargetMethods()
    {
        yield return AccessTools.Method(typeof(VisEquipment),"SetRightHandEquipped");
        yield return AccessTools.Method(typeof(VisEquipment),"SetLeftHandEquipped");
    }
    private static void Postfix(VisEquipment __instance,bool __result)
    {
        // Skips the call when the equip method reports false.
        if(!__result)return;
        var session=MTSwordPlugin.Current?.Session;
        // Only the local session player's VisEquipment counts, so equipment changes on other
        // characters are ignored.
        if(session?.Player!=null&&session.Player.GetVisEquipment()==__instance)
        {
            session.CheckWeapon();
            session.RefreshPreparationVisual();
            MeleeArtEcho.Prepare(session.Player);
        }
    }
}
[HarmonyPatch(typeof(Humanoid),"ShowHandItems")]
internal static class PreparedWeaponShowHandsPatch
{
    private static void Postfix(Humanoid __instance)
    {
        var session=MTSwordPlugin.Current?.Session;
        // Reference comparison limits this to the session's own player.
        if(session!=null&&session.Player==__instance)
        {
            session.CheckWeapon();
            session.RefreshPreparationVisual();
            MeleeArtEcho.Prepare(session.Player);
        }
    }
}
