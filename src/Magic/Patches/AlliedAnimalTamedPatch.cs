using HarmonyLib;

namespace PRIRONOR.Magic.Patches {
/// <summary>Presentation-only reflection of Animal Friend's authoritative tame state.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.IsTamed), new[] { typeof(float) })]
internal static class AlliedAnimalTamedPatch {
    // Observes the result after the game computes it and never changes the tame state.
    private static void Postfix(Character __instance, bool __result) {
        PRIRONOR.Magic.Execution.SupportParity.AlliedAnimalBuff.Observe(__instance, __result);
    }
}

/// <summary>Leash only a present-frame Harmony navigation command.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
internal static class AlliedAnimalNavigationPatch {
    private static void Postfix(BaseAI __instance, UnityEngine.Vector3 dir) {
        PRIRONOR.Magic.Execution.SupportParity.AlliedAnimalBuff.Navigate(__instance, dir);
    }
}
}
