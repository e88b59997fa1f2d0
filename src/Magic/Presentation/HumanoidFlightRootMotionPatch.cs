using HarmonyLib;

namespace PRIRONOR.Magic.Presentation
{
    /// <summary>
    /// Prevents Valheim from double-applying animation root motion while the
    /// original flight clip drives the same humanoid body through Playables.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
    internal static class HumanoidFlightRootMotionPatch
    {
        /// <summary>
        /// Returning false skips the game's root motion while a levitation clip still outputs
        /// weight, so the body is not moved twice.
        /// </summary>
        private static bool Prefix(Character __instance) =>
            !HumanoidLevitationAnimation.OwnsRootMotion(__instance);
    }
}
