/*
 * After an armor stand changes its displayed item, attaches an MkArmorStandVisual on first use and
 * refreshes it, except on headless servers.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
    [HarmonyPatch(typeof(ArmorStand), "SetVisualItem")]
    internal static class MkArmorStandPatch
    {
        private static void Postfix(ArmorStand __instance)
        {
            if (GUIManager.IsHeadless()) return;
            MkArmorStandVisual visual = __instance.GetComponent<MkArmorStandVisual>();
            if (visual == null) visual = __instance.gameObject.AddComponent<MkArmorStandVisual>();
            visual.Refresh(__instance);
        }
    }
}
