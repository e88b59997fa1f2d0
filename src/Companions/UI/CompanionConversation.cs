/*
 * Builds the companion's entries in the kernel's nameplate conversation from the live CompanionNpc
 * each time the conversation is collected. Collect first writes the caption, rank meter and
 * portrait badge onto an NpcConversationPresentation component on the NPC, then adds options. An
 * unhired companion gets only a hire entry that opens CompanionWindow. A hired one that the player
 * may command gets order entries grouped under "orders", a profile entry and a dismissal tucked
 * under "more". Every order entry goes through Issue, which hands the order to CompanionCommands
 * and has the NPC speak a successful reply.
 */
using System.Collections.Generic;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.UI
{
    /// <summary>
    /// The companion's options in the kernel's nameplate conversation (a <see cref="IConversationProvider"/>): hire,
    /// follow/guard/regroup/rest, the explorer's expedition and dismissal. The options are rebuilt from live state on each open.
    /// </summary>
    internal sealed class CompanionConversation : IConversationProvider
    {
        internal static readonly CompanionConversation Instance = new CompanionConversation();

        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            // A character without the companion component, without a body, or turned hostile
            // contributes no options and no caption.
            CompanionNpc c = npc.GetComponent<CompanionNpc>();
            if (c == null || c.Body == null || c.Hostile) return;
            // A companion with its own recruitment flag and no leader also offers nothing here.
            if (c.OwnRecruitment && c.LeaderId == 0L) return;
            // The presentation component is added on first use and reused afterwards, so every
            // field below is overwritten on each collect.
            NpcConversationPresentation presentation = npc.GetComponent<NpcConversationPresentation>()
                ?? npc.gameObject.AddComponent<NpcConversationPresentation>();
            // The caption shows ShownRank, clamped to the ladder, while the meter below uses the
            // real Rank and Experience.
            string rank = Tr.Get("rank", StrengthRules.Ranks[StrengthRules.ClampRank(c.ShownRank)]);
            presentation.Caption = c.IsAdventurer ? rank + " · " + Tr.Get("role_" + (int)c.Role) : Tr.Get("job_" + (int)c.Job);
            // Outlaws are workers by job but still show their rank after the job name.
            if (c.Job == CompanionJob.Outlaw) presentation.Caption += " · " + rank;

            // Progress to the next rank only exists below the top of the ladder (no meter when maxed/worker).
            int need = c.IsAdventurer ? EvolutionRules.Needs(c.Rank) : 0;
            presentation.ShowProgress = need > 0;
            // Example: Experience 30 with Needs = 120 gives a fill of 0.25; experience above the
            // need stays clamped at 1.
            presentation.Progress = need > 0 ? Mathf.Clamp01(c.Experience / (float)need) : 0f;
            // Null for non-adventurers, so workers show no portrait badge.
            presentation.PortraitBadgeIconId = CompanionBadges.IconId(c);
            // LeaderId 0 means nobody has hired the companion yet.
            if (c.LeaderId == 0L)
            {
                options.Add(new ConversationOption
                {
                    Title = Tr.Get("hire") + "…",
                    Detail = CompanionText.WageLine(c),
                    IconId = "contratar",
                    Order = 10,
                    Choose = p => OpenWindow(c, p)
                });
                // Returning here keeps an unhired companion from getting any order entries.
                return;
            }

            // A hired companion that belongs to someone else the player may not command shows
            // caption and greeting only.
            if (!c.CanBeCommandedBy(player)) return;
            // Explore needs the player to be the leader itself, not just allowed to command, and
            // is hidden while an expedition is running.
            if (c.IsAdventurer && c.Role == AdventurerRole.Explorer && c.LeaderId == player.GetPlayerID() && !c.Scouting)
                Add(options, c, CompanionOrder.Explore, "order_explore", 3);
            // Follow and Regroup share slot 0, so only one of them appears; a scouting companion
            // is offered Follow even if it is flagged as following.
            if (!c.Following || c.Scouting) Add(options, c, CompanionOrder.Follow, "order_follow", 0);
            else Add(options, c, CompanionOrder.Regroup, "order_regroup", 0);
            Add(options, c, CompanionOrder.Guard, "order_guard", 1);
            Add(options, c, CompanionOrder.Rest, "order_rest", 2);
            options.Add(new ConversationOption
            {
                Title = Tr.Get("conv_companion"),
                IconId = "contratar",
                Order = 10,
                Choose = p => OpenWindow(c, p)
            });
            // Order 90 with InMore sorts dismissal last and out of the main list.
            options.Add(new ConversationOption
            {
                Title = Tr.Get("order_dismiss"),
                Detail = Tr.Get("order_dismiss_confirm"),
                IconId = "despedir",
                InMore = true,
                Order = 90,
                Choose = p => Issue(c, p, CompanionOrder.Dismiss)
            });
        }

        public string Greeting(Character npc, Player player)
        {
            CompanionNpc c = npc.GetComponent<CompanionNpc>();
            if (c == null || c.Hostile) return null;
            // Hired companions stay silent toward players who cannot command them.
            if (c.LeaderId != 0L && !c.CanBeCommandedBy(player)) return null;
            string line = RandomLine(c.LeaderId == 0L ? "greet_free" : "greet_leader");
            // When the localized list is empty, a hired companion falls back to the orders line
            // and a free one has no greeting.
            return string.IsNullOrEmpty(line)
                ? (c.LeaderId != 0 ? Tr.Get("talk_orders") : null)
                : line;
        }

        // One greeting line picked from the localized list with Unity's random.
        private static string RandomLine(string key)
        {
            string[] lines = Tr.GetList(key);
            // The int overload of Random.Range excludes the upper bound, so the index is always
            // within the list.
            return lines == null || lines.Length == 0 ? null : lines[UnityEngine.Random.Range(0, lines.Length)];
        }

        private static void Add(List<ConversationOption> options, CompanionNpc c, CompanionOrder order, string key, int at)
        {
            // Explore reuses the companion's badge icon, Rest and Guard have their own icons, and
            // Follow and Regroup share one.
            options.Add(new ConversationOption
            {
                Title = Tr.Get(key),
                IconId = order == CompanionOrder.Explore ? CompanionBadges.IconId(c)
                    : order == CompanionOrder.Rest ? "descansar"
                    : order == CompanionOrder.Guard ? "guardia"
                    : "seguir",
                Group = "orders",
                Order = at,
                Choose = p => Issue(c, p, order)
            });
        }

        // A successful order is also spoken by the NPC itself.
        private static string Issue(CompanionNpc c, Player p, CompanionOrder order)
        {
            // The reply is spoken only when the command succeeds, but it is returned either way.
            if (CompanionCommands.Issue(c, p, order, out string reply)) CompanionText.Say(c, reply);
            // An empty reply is replaced by the orders line.
            return string.IsNullOrEmpty(reply) ? Tr.Get("talk_orders") : reply;
        }

        // The detailed profile window (wages, contract, backpack, trade) opens from the conversation.
        private static string OpenWindow(CompanionNpc c, Player p)
        {
            // Opens nothing when no window instance exists; the null return gives the conversation
            // no text of its own.
            CompanionWindow.Instance?.Open(c, p);
            return null;
        }
    }
}
