using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc
{
    // Non-player characters of the player faction, or those that always show their vitals,
    // get a nameplate whenever they are alive and within the HUD's show distance.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class NameplateHoverPatch
    {
        private static void Postfix(EnemyHud __instance, Character c, ref bool __result)
        {
            if (c == null || c is Player) return;
            // A hidden HUD forces false for every non-player character, not only for the player
            // faction.
            if (c.m_hideHud)
            {
                __result = false;
                return;
            }
            if (c.m_faction != Character.Faction.Players && !NpcVitals.AlwaysShow(c)) return;

            Player local = Player.m_localPlayer;
            // Squared distances avoid a square root. With no HUD instance the limit falls back to
            // 10, compared as 100.
            float maxDistance = __instance != null ? __instance.m_maxShowDistance : 10f;
            __result = local != null && !c.IsDead()
                && (c.transform.position - local.transform.position).sqrMagnitude <= maxDistance * maxDistance;
        }
    }
}
