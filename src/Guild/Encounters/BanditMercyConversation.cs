/*
 * Supplies conversation choices for a bandit. The bandit's follower owner gets a freedom option,
 * and a surrendered bandit offers spare or execute. The return value tells whether any option was
 * added.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Guild.Localization;
using UnityEngine;
using Jotunn.Managers;
using PRIRONOR.Visuals;

namespace PRIRONOR.Guild.Encounters
{
    internal static class BanditMercyConversation
    {
        internal static bool Collect(Character npc, Player player, List<ConversationOption> options)
        {
            var surrendered = npc != null ? npc.GetComponent<GuildBandit>() : null;
            // Returns false without touching options when the character has no GuildBandit
            // component or no player is given.
            if (surrendered == null || player == null) return false;
            // This branch returns early, so an owned follower never gets the mercy choices, even
            // if it is also surrendered.
            if (surrendered.IsFollower && surrendered.FollowerOwnerId == player.GetPlayerID())
            {
                options.Add(new ConversationOption
                {
                    Title = Tr.Get("bandit_freedom_option"), IconId = "perdonar", Order = -90,
                    Choose = surrendered.OfferFreedom
                });
                return true;
            }

            if (!surrendered.IsSurrendered) return false;
            options.Add(new ConversationOption
            {
                Title = Tr.Get("bandit_mercy_spare"), Detail = Tr.Get("bandit_mercy_free"),
                IconId = "perdonar", Order = -100,
                Choose = surrendered.Spare
            });
            options.Add(new ConversationOption
            {
                Title = Tr.Get("bandit_mercy_execute"), IconId = "ejecutar", Order = -90,
                Choose = surrendered.ExecuteSurrendered
            });
            return true;
        }
    }
}
