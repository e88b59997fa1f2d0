/*
 * Floats the localized fletching gain text, formatted with the arrow count, above a point in the
 * world. It uses DamageText's non-public in-world text method with the heal text type. It does
 * nothing when there is no DamageText instance or main camera, when the user has hidden the HUD,
 * or when the count is zero or less.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;
internal static class BowFletchingReceiptText
{
    private static readonly Action<DamageText, DamageText.TextType, Vector3, float, string, bool> AddText =
        AccessTools.MethodDelegate<Action<DamageText, DamageText.TextType, Vector3, float, string, bool>>(
            AccessTools.Method(typeof(DamageText), "AddInworldText"), null, true);

    internal static void Show(Vector3 origin, int count)
    {
        if (DamageText.instance == null || global::Hud.IsUserHidden() || count <= 0)
        {
            return;
        }
        Camera camera = Utils.GetMainCamera();
        if (camera == null)
        {
            return;
        }
        string text = string.Format(PRIRONOR.Weapons.Localization.Tr.Get("bow_fletching_gain"), count);
        // The text is placed 0.3 units above the origin, and the camera-to-origin distance is
        // passed as the method's distance argument.
        AddText(DamageText.instance, DamageText.TextType.Heal, origin + Vector3.up * 0.3f, Vector3.Distance(camera.transform.position, origin), text, true);
    }
}
