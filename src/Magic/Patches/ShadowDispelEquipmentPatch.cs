/*
 * Harmony postfix on VisEquipment.UpdateLodgroup. After the equipment visuals update, it calls
 * EquipmentChanged on any ShadowDispelView component on the same object.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
    internal static class ShadowDispelEquipmentPatch
    {
        private static void Postfix(VisEquipment __instance)
        {
            ShadowDispelView view = __instance.GetComponent<ShadowDispelView>();
            if (view != null)
            {
                view.EquipmentChanged();
            }
        }
    }
}
