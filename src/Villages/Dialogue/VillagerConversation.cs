/*
 * Builds the talk menu entries a villager offers through IConversationProvider and supplies its
 * opening greeting. Collect reads the VillagerBrain on the NPC and adds work and news entries. It
 * then lets VillagerFavorService add its own entries, and adds trade entries only when a trade
 * bridge is registered with VillagesApi. Each entry's Choose callback works out its reply only
 * when the entry is picked, returning a translated line or null. News picks advance one counter on
 * the static Instance, so every conversation shares it.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Villages.Localization;
using PRIRONOR.Villages.Public;
using PRIRONOR.Villages.Villagers;
using UnityEngine;

namespace PRIRONOR.Villages.Dialogue
{
    internal sealed class VillagerConversation : IConversationProvider
    {
        internal static readonly VillagerConversation Instance = new VillagerConversation();
        private static bool _warned;
        private int _lastNews = -1;

        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            var villager = npc.GetComponent<VillagerBrain>();
            // NPCs without a VillagerBrain get no entries from here; the option list is left
            // untouched.
            if (villager == null)
            {
                return;
            }
            // While the villager is in danger every entry is still listed but disabled, with the
            // talk_danger text as its status.
            var available = !villager.InDanger;
            var blocked = available ? null : Tr.Get("talk_danger");
            // The work answer reads the shared VillagerBrain.CurrentActivity when the entry is
            // chosen, not when the menu is collected.
            options.Add(new ConversationOption
            {
                Title = Tr.Get("ask_work"), Order = 0, Available = available, Status = blocked,
                Choose = p => Tr.Get(VillagerDialogueRules.WorkKey(villager.Role, VillagerBrain.CurrentActivity))
            });
            options.Add(new ConversationOption
            {
                Title = Tr.Get("ask_news"), Order = 1, Available = available, Status = blocked,
                Choose = p => News(villager)
            });
            VillagerFavorService.Collect(villager, player, options, available, blocked);
            var trade = VillagesApi.Trade;
            if (trade == null)
            {
                // A missing bridge skips all trade entries; the warning goes out at most once
                // because _warned is static.
                WarnOnce("PRIRONOR.Villages.Trade is not installed: villagers cannot trade.");
                return;
            }
            options.Add(new ConversationOption
            {
                Title = Tr.Get("ask_trade"), Order = 3, Available = available, Status = blocked,
                Choose = p =>
                {
                    var market = villager.Market;
                    if (market == null)
                    {
                        WarnOnce("Villager trade: no village hearth loaded within 40 m of this villager.");
                    }
                    // Null is returned only when a market exists and the bridge opened trade;
                    // every other path, including no hearth in reach, answers trade_closed.
                    return market != null && trade.Open(market, p) ? null : Tr.Get("trade_closed");
                }
            });
            // Extra trade talk is added only when the villager is safe and already has a market at
            // collection time.
            if (available && villager.Market != null)
            {
                trade.CollectTalk(villager.Market, player, options);
            }
        }

        private static void WarnOnce(string message)
        {
            // One flag covers both warnings, so only the first message of either kind is ever
            // logged for the life of the process.
            if (_warned)
            {
                return;
            }
            _warned = true;
            Debug.LogWarning("[PRIRONOR Villages] " + message);
        }

        public string Greeting(Character npc, Player player)
        {
            var villager = npc.GetComponent<VillagerBrain>();
            return villager == null ? null : Tr.Get(VillagerDialogueRules.GreetingKey(
                villager.Role, VillagerDialogueWindow.RememberMeeting(player, villager), villager.InDanger,
                VillagerFavorService.RecentlyHelped(villager, player)));
        }

        private string News(VillagerBrain v)
        {
            // Example: day 3, role value 1, last pick 5 gives 3*7+1 = 22, plus 6 = 28, and
            // NextNews picks 28 % 20 = 8 unless that repeats the last index. Without EnvMan the
            // seed is just last+1, so picks walk forward.
            var seed = EnvMan.instance != null ? (int)(EnvMan.instance.GetDay() * 7 + (int)v.Role) : 0;
            seed += _lastNews + 1;
            _lastNews = VillagerDialogueRules.NextNews(seed, _lastNews);
            return Tr.Get(VillagerDialogueRules.NewsKey(_lastNews));
        }
    }
}
