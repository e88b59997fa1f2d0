/*
 * Gives the conversation for any NPC that carries a BadigadiMaster. Collect first sets the caption
 * and badge on the NPC's presentation component. Outside a duel it then adds a follow or stay
 * order, but only once he is defeated and the player may lead him. It also adds a duel challenge
 * whether or not he was defeated. Greeting supplies a salute only to a player who could lead him
 * but is not yet followed.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>The Badigadi's conversation.</summary>
    internal sealed class BadigadiConversation : IConversationProvider
    {
        /// <summary>
        /// The class has no state besides this field, so one shared object serves every NPC.
        /// </summary>
        internal static readonly BadigadiConversation Instance = new BadigadiConversation();

        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            BadigadiMaster master = npc.GetComponent<BadigadiMaster>();
            // NPCs without a BadigadiMaster get no caption and no options.
            if (master == null) return;

            // The presentation component is added the first time it is needed and reused on later
            // calls.
            NpcConversationPresentation presentation = npc.GetComponent<NpcConversationPresentation>()
                ?? npc.gameObject.AddComponent<NpcConversationPresentation>();
            presentation.Caption = Tr.Get("rank_title", 3, Tr.Get("title_" + 3));
            presentation.Badge = PowerBadges.Of(npc);

            // During a duel the caption and badge are still set, but no options are offered.
            if (master.InDuel) return;

            if (master.Defeated && master.CanLead(player))
            {
                // The state is read when options are collected, and Choose passes its negation, so
                // one option toggles following. For example, if following is true the title is the
                // stay line and choosing calls RequestFollow(p, false).
                bool following = master.Following(player);
                options.Add(new ConversationOption
                {
                    Title = Tr.Get(following ? "badigadi_stay_here" : "badigadi_follow_me"),
                    IconId = following ? "guardia" : "seguir",
                    Group = "orders",
                    Order = 0,
                    Choose = p => { master.RequestFollow(p, !following); return null; }
                });
            }

            // Order 1 places the challenge after the follow order, which has order 0.
            options.Add(new ConversationOption
            {
                Title = Tr.Get("duel_death"),
                Detail = Tr.Get("badigadi_duel_detail"),
                IconId = "combatir",
                Order = 1,
                Choose = p => { master.Challenge(p, true); return null; }
            });
        }

        public string Greeting(Character npc, Player player)
        {
            BadigadiMaster master = npc.GetComponent<BadigadiMaster>();
            // Returns null, meaning no greeting, when he has no master, is undefeated, cannot be
            // led by this player or already follows him.
            return master != null && master.Defeated && master.CanLead(player) && !master.Following(player)
                ? Tr.Get("badigadi_salute")
                : null;
        }
    }
}
