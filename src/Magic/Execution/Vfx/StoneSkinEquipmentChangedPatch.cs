using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>
/// Rebuilds the optional shell clones when Valheim swaps a piece mesh. The
/// existing components only enable the new renderer if every state check says
/// the original can be drawn safely; otherwise the shell remains hidden.
/// </summary>
[HarmonyPatch]
internal static class StoneSkinEquipmentChangedPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(VisEquipment), "SetChestEquipped");
        yield return AccessTools.DeclaredMethod(typeof(VisEquipment), "SetLegEquipped");
        yield return AccessTools.DeclaredMethod(typeof(VisEquipment), "SetShoulderEquipped");
        yield return AccessTools.DeclaredMethod(typeof(VisEquipment), "SetHelmetEquipped");
    }

    private static void Postfix(VisEquipment __instance, bool __result)
    {
        // A false result means no renderer changed, so no rebuild is needed.
        if (!__result) return; // only when Valheim actually redirects the cached renderers
        // A postfix runs after Valheim has replaced the mesh, so the rebuild sees the new
        // sharedMesh.
        __instance.GetComponentInParent<Character>()?.GetComponent<StoneSkinVisual>()?.RefreshMeshes();
        __instance.GetComponentInParent<Character>()?.GetComponent<IceBodyVisual>()?.RefreshMeshes();
    }
}
