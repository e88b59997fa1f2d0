using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Touki.Aura;
using UnityEngine;

namespace PRIRONOR.Touki.Patches
{
    // Al crearse el jugador se le añaden el controlador del Manto y, salvo en un
    // servidor sin pantalla, el calor del aura. Viven en el propio jugador, así que
    // al morir y renacer se pierden con él.
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class ToukiAppearancePatches
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null) return;

            // Each component is only added if missing, so a second Awake does not duplicate it.
            if (__instance.GetComponent<MantleController>() == null)
            {
                __instance.gameObject.AddComponent<MantleController>();
            }

            if (GUIManager.IsHeadless()) return;

            if (__instance.GetComponent<ToukiHeatHaze>() == null)
            {
                __instance.gameObject.AddComponent<ToukiHeatHaze>();
            }
        }
    }
}
