/*
 * Credits combat practice to a guild bandit after it successfully starts an attack or blocks one,
 * passing the opposing character; humanoids without the bandit component are ignored.
 */
using HarmonyLib;

namespace PRIRONOR.Guild.Encounters {
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class BanditAttackPracticePatch {
        static void Postfix(Humanoid __instance, Character target, bool __result) { if (__result) __instance.GetComponent<GuildBandit>()?.RecordCombatPractice(target); }
    }
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BanditBlockPracticePatch {
        static void Postfix(Humanoid __instance, Character attacker, bool __result) { if (__result) __instance.GetComponent<GuildBandit>()?.RecordCombatPractice(attacker); }
    }
}
