/*
 * Clears the target an AI picked when its guild bandit component is surrendered or refuses that
 * target; characters without the component, and empty results, pass through unchanged.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Guild.Encounters;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters {
    // Apply the follower's own alliance to the chosen target.
    internal sealed class BanditFollowerTargetRule : INpcTargetRule {
        internal const int Order = 30;
        public void Filter(BaseAI __instance, ref Character __result) {
            if (__result == null) return;
            var guildBandit = __instance.GetComponent<GuildBandit>();
            if (guildBandit != null && (guildBandit.IsSurrendered || !guildBandit.AdmitsCombatTarget(__result, false))) __result = null;
        }
    }
}
