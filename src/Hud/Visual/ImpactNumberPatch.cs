/*
 * Harmony patches on DamageText route the game's floating damage numbers into a pooled restyled
 * display. The AddInworldText prefix filters each call. Self-inflicted numbers go to vanilla.
 * Managed and classic kinds are checked for range and numeric text, then drawn by ImpactNumberPool
 * instead of vanilla. The Awake postfix creates that pool, so before it runs, Current is null and
 * vanilla draws everything.
 */
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Hud.Kernel;
using UnityEngine;

namespace PRIRONOR.Hud.Visual;

[HarmonyPatch(typeof(DamageText), "AddInworldText")]
internal static class ImpactNumberPatch
{
    private static bool Prefix(DamageText __instance, ref DamageText.TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        // Custom kind values are rewritten to Normal before vanilla handles a mySelf number.
        if (mySelf)
        {
            if ((int)type >= (int)CombatNumberKind.Normal)
                type = DamageText.TextType.Normal;
            return true;
        }

        // Managed kinds are the custom range Normal..Frost; classic ones are the vanilla types
        // this patch restyles. Other types only keep the native distance limit; restyled numbers
        // beyond the configured range from the local player are dropped.
        bool managed = (int)type >= (int)CombatNumberKind.Normal && (int)type <= (int)CombatNumberKind.Frost; bool classic = (int)type == 0 || type == DamageText.TextType.Weak || type == DamageText.TextType.Resistant || type == DamageText.TextType.Bonus;
        if (!managed && !classic)
            return ImpactNumberPool.Current == null || distance <= ImpactNumberPool.Current.NativeRange; var p=Player.m_localPlayer; float r=MTHudPlugin.DamageNumberRange.Value; if(p==null || (p.transform.position-pos).sqrMagnitude>r*r)return false;
        // Text that is not a finite positive number, such as "0" or "-5", is dropped and shows
        // nothing at all.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float d) || float.IsNaN(d) || float.IsInfinity(d) || d <= 0f)
            return false;

        ImpactNumberPool pool = ImpactNumberPool.Current;
        // If there is no pool, or this DamageText is not the one the pool was built from, vanilla
        // draws the number.
        if (pool == null || pool.Owner != __instance)
            return true;

        // Bonus is shown as Critical, while the other classic types (0, Weak, Resistant) are shown
        // as Normal.
        CombatNumberKind kind = managed ? (CombatNumberKind)type : type == DamageText.TextType.Bonus ? CombatNumberKind.Critical : CombatNumberKind.Normal;
        pool.Show(pos, text, kind, distance);
        // Returning false skips the original method, so only the pooled copy appears.
        return false;
    }
}

[HarmonyPatch(typeof(DamageText), "Awake")]
internal static class ImpactNumberPoolPatch
{
    private static void Postfix(DamageText __instance)
    {
        // No pool or cloned text objects are built when running headless.
        if (!Jotunn.Managers.GUIManager.IsHeadless())
            __instance.gameObject.AddComponent<ImpactNumberPool>().Initialize(__instance);
    }
}
