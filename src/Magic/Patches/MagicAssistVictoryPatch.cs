using HarmonyLib;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Progression;

namespace PRIRONOR.Magic.Patches
{
    /// <summary>Credits an enemy assisted by the local player's own damage.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class MagicAssistVictoryPatch
    {
        /// <summary>
        /// Runs before death handling so the victim is still valid when the local player's assist
        /// is checked.
        /// </summary>
        private static void Prefix(Character __instance) =>
            MagicProgressionRuntime.RecordAssist(Player.m_localPlayer, __instance);
    }
}
