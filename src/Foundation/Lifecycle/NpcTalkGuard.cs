/*
 * Skips NpcTalk.Update and disables the component when its MonsterAI, Character or ZNetView field
 * is missing; a disabled component stops receiving Update, so the warning appears once unless
 * something re-enables it.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Lifecycle
{
    [HarmonyPatch(typeof(NpcTalk), "Update")]
    internal static class NpcTalkGuard
    {
        private static readonly AccessTools.FieldRef<NpcTalk, MonsterAI> MonsterAi = AccessTools.FieldRefAccess<NpcTalk, MonsterAI>("m_monsterAI");
        private static readonly AccessTools.FieldRef<NpcTalk, Character> Body = AccessTools.FieldRefAccess<NpcTalk, Character>("m_character");
        private static readonly AccessTools.FieldRef<NpcTalk, ZNetView> View = AccessTools.FieldRefAccess<NpcTalk, ZNetView>("m_nview");
        private static bool Prefix(NpcTalk __instance)
        {
            // True lets the original Update run; false skips it.
            if (MonsterAi(__instance) != null && Body(__instance) != null && View(__instance) != null) return true;
            __instance.enabled = false;
            Debug.LogWarning("[MT.Foundation] NpcTalk without MonsterAI/Character disabled on: " + __instance.gameObject.name);
            return false;
        }
    }
}
