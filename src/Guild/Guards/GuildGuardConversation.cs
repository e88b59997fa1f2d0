/*
 * Supplies conversation content for guild guards. Bandit mercy options take precedence; otherwise
 * a guard gets a join question, and the greeting prefers a surrendered bandit's plea over the
 * guard's own line.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Guild.Encounters;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.Guards
{
    sealed class GuildGuardConversation : IConversationProvider
    {
        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            // When the bandit mercy handler contributes options, guard options are skipped
            // entirely.
            if (BanditMercyConversation.Collect(npc, player, options)) return;
            // The presentation component is added on first conversation and reused afterwards; its
            // badge is refreshed each time.
            if (npc == null || player == null || npc.GetComponent<GuildGuardInteraction>() == null) return;
            (npc.GetComponent<NpcConversationPresentation>()
                ?? npc.gameObject.AddComponent<NpcConversationPresentation>()).Badge = GuildGuardBadges.Of(npc);
            options.Add(new ConversationOption {
                Title = Tr.Get("guard_ask_join"), IconId = "preguntar", Order = -10,
                Choose = p => Tr.Get("guard_join_board")
            });
        }

        public string Greeting(Character npc, Player player)
        {
            GuildBandit bandit = npc != null ? npc.GetComponent<GuildBandit>() : null;
            // A bandit that has surrendered pleads instead of using any guard greeting.
            if (bandit != null && bandit.IsSurrendered) return Tr.GetRandom("bandit_surrender_plea");
            GuildGuardInteraction guard = npc != null ? npc.GetComponent<GuildGuardInteraction>() : null;
            return guard != null ? guard.Greeting(player) : null;
        }
    }
}
