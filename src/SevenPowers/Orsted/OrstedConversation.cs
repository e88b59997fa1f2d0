/*
 * Adds Orsted's options to the list the conversation window shows, and does nothing unless the NPC
 * has an OrstedBrain. It first sets the caption and badge, then adds a trade option when the
 * commerce API is available and the merchant identity accepts this player. While any duel is
 * running nothing further is added. An unrecruited Orsted offers both duels and, once a player
 * holds seat 2 or this player has won a friendly duel, a recruit option; a recruited one offers
 * follow or guard only to its leader, or to anyone when no leader is recorded.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// What the conversation window offers while the player stands near Orsted: a trade
    /// when he can act as a merchant, a friendly or a lethal duel while he is not
    /// recruited, and recruiting or the orders themselves for whoever may give them.
    /// </summary>
    internal sealed class OrstedConversation : IConversationProvider
    {
        /// <summary>
        /// One shared instance; it holds no state, since everything comes from the npc and player
        /// passed in.
        /// </summary>
        internal static readonly OrstedConversation Instance = new OrstedConversation();

        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            var brain = npc.GetComponent<OrstedBrain>();
            if (brain == null) return;

            // Reuses the presentation component when present and adds one otherwise, so repeated
            // calls do not stack components.
            var presentation = npc.GetComponent<NpcConversationPresentation>() ??
                               npc.gameObject.AddComponent<NpcConversationPresentation>();
            presentation.Caption = Tr.Get("rank_title", 2, Tr.Get("title_" + 2));
            presentation.Badge = PowerBadges.Of(npc);

            var merchant = npc.GetComponent<PowersMerchantIdentity>();
            if (PowersCommerceApi.IsAvailable && merchant != null && merchant.CanTrade(player))
            {
                // Its Choose returns null when the shop opens and an error text otherwise.
                options.Add(new ConversationOption
                {
                    Title = Tr.Get("trade"),
                    IconId = "comerciar",
                    Order = 10,
                    Choose = p => PowersCommerceApi.TryOpen(p, merchant) ? null : Tr.Get("trade_unavailable")
                });
            }

            if (OrstedDuel.Mode(brain) != OrstedDuelMode.None) return;

            string title;
            if (!brain.IsRecruited)
            {
                options.Add(new ConversationOption
                {
                    Title = Tr.Get("duel_friendly"),
                    Detail = Tr.Get("duel_friendly_detail"),
                    IconId = "combatir",
                    Order = 1,
                    Choose = p => OrstedDuel.Start(brain, p, OrstedDuelMode.Friendly)
                });
                options.Add(new ConversationOption
                {
                    Title = Tr.Get("duel_death"),
                    Detail = Tr.Get("duel_death_detail"),
                    IconId = "combatir",
                    Order = 2,
                    Choose = p => OrstedDuel.AskDeath(brain, p)
                });

                // Recruiting is offered only once a player holds the seat, or once this
                // player has won the friendly duel.
                if (!PowerRanking.ClaimedByPlayer(2) && !OrstedDuel.WonFriendly(player)) return;
                title = Tr.Get("hover_recruit");
            }
            else
            {
                var leader = brain.LeaderPlayerId;
                if (leader != 0 && leader != player.GetPlayerID()) return;
                // The title names the order a press would switch to: Follow shows the guard
                // command, any other order the follow command.
                title = Tr.Get(brain.Order == OrstedOrder.Follow ? "cmd_guard" : "cmd_follow");
            }

            options.Add(new ConversationOption
            {
                Title = title,
                IconId = brain.IsAllied && brain.Order == OrstedOrder.Follow ? "guardia" : "seguir",
                Group = "orders",
                Order = 0,
                Choose = p =>
                {
                    // Interact performs the switch; the reply reads the order afterwards, so it
                    // names the order now in force.
                    if (!brain.Interact(p, false, false)) return Tr.Get("cannot_recruit");
                    return Tr.Get(brain.Order == OrstedOrder.Follow ? "cmd_follow" : "cmd_guard");
                }
            });
        }

        public string Greeting(Character npc, Player player) { return null; }
    }
}
