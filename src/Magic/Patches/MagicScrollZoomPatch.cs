using HarmonyLib;

namespace PRIRONOR.Magic.Patches
{
    /// <summary>Keep the single mouse wheel for selector work without changing zoom.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class MagicScrollZoomPatch
    {
        private static void Postfix(ref float __result)
        {
            // Only nonzero input is swallowed, so zoom is lost only while the selector is
            // consuming the wheel.
            if (__result != 0f && (PRIRONOR.Magic.Kernel.MTMagicPlugin.Current?.ScrollSelector?.ConsumesScroll ?? false))
                __result = 0f;
        }
    }
}
