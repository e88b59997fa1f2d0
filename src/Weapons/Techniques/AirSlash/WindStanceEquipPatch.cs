/*
 * Reruns WindStanceEquipment.Check after native EquipItem, UnequipItem and HideHandItems on any
 * Humanoid. For EquipItem on the session's player, the prefix raises EquipmentChangeDepth and the
 * finalizer lowers it before checking. Checks from nested calls are therefore deferred until the
 * outermost equip finishes.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Techniques.AirSlash {
    [HarmonyPatch(typeof(Humanoid),"EquipItem")]
    internal static class WindStanceEquipPatch {
        /// <summary>
        /// __state carries the session to the finalizer. It is null when the humanoid is not the
        /// session's player, so the depth is left unchanged.
        /// </summary>
        private static void Prefix(Humanoid __instance,out SwordPlayerSession __state) {
            __state=MTSwordPlugin.Current?.Session;
            if(__state==null||!ReferenceEquals(__state.Player,__instance)) {
                __state=null;
                return;
            }
            __state.EquipmentChangeDepth++;
        }
        /// <summary>
        /// The finalizer runs even if EquipItem throws, so the depth is always restored. Returning
        /// __exception rethrows the original exception.
        /// </summary>
        private static System.Exception Finalizer(Humanoid __instance,SwordPlayerSession __state,System.Exception __exception) {
            if(__state!=null) __state.EquipmentChangeDepth--;
            WindStanceEquipment.Check(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid),"UnequipItem")]
    internal static class WindStanceUnequipPatch {
        private static void Postfix(Humanoid __instance) => WindStanceEquipment.Check(__instance);
    }

    [HarmonyPatch(typeof(Humanoid),"HideHandItems")]
    internal static class WindStanceHidePatch {
        private static void Postfix(Humanoid __instance) => WindStanceEquipment.Check(__instance);
    }
}
