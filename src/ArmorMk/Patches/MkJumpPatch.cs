using HarmonyLib;
using PRIRONOR.ArmorMk.Kernel;
using PRIRONOR.ArmorMk.Runtime;

namespace PRIRONOR.ArmorMk.Patches
{
    /// <summary>
    /// Marks a jump that left the ground, so the landing after it can strike (ArmorMkSession.MarkJump).
    /// </summary>
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class MkJumpPatch
    {
        private static void Postfix(Character __instance)
        {
            ArmorMkSession session = ArmorMkPlugin.Current?.Session;
            if (session != null && session.Player == __instance && !__instance.IsOnGround()) session.MarkJump();
        }
    }
}
