/*
 * Turns the options collected for a conversation, together with the fixed talk answers, into the
 * root menu list. Options are sorted by Order, then split into loose entries, named groups and a
 * "more" list. The result always starts with the talk submenu and ends with the goodbye item.
 * Between them come the groups, then the loose entries, then the more submenu.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Dialogue.Localization;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Dialogue.Conversation
{
    /// El menú es la raíz de la conversación: reúne las respuestas de charla,
    /// las órdenes agrupadas, las opciones sueltas y la despedida.
    internal static class ConversationMenu
    {
        /// <summary>
        /// Indexed in step with the talk array passed to Build, so that array must not be longer
        /// than these five keys; entry 0 gets the talk icon and the rest get the question icon.
        /// </summary>
        internal static readonly string[] TalkKeys =
            { "conv_chat", "conv_ask_who", "conv_ask_zone", "conv_ask_state", "conv_ask_guild" };

        /// <summary>
        /// Clears into before filling it, and sorts the caller's options list in place by Order.
        /// Example: Order 1 in group orders, 2 without group, 3 in group orders, 4 with InMore
        /// yields talk, an orders submenu with two items, the loose item, more with one item, then
        /// goodbye.
        /// </summary>
        internal static void Build(List<ConversationOption> options, Func<Player, string>[] talk, List<MenuItem> into)
        {
            into.Clear();
            options.Sort(ByOrder);

            // Charlar responde y vuelve, así que no necesita despedida propia.
            var answers = new List<MenuItem>(4);
            for (var i = 0; i < talk.Length; i++)
                answers.Add(new MenuItem { Title = Tr.Get(TalkKeys[i]), IconId = i == 0 ? "hablar" : "preguntar", Choose = talk[i] });
            into.Add(new MenuItem { Title = Tr.Get("conv_talk"), Detail = Tr.Get("conv_talk_d"), IconId = "hablar", Children = answers });

            // Las órdenes se agrupan para que el abanico no crezca con cada
            // misión: cada grupo pasa a ser un único submenú.
            var groups = new List<string>();
            // groups records group names in the order they first appear, because dictionary
            // enumeration order is not guaranteed; members maps each name to its items.
            var members = new Dictionary<string, List<MenuItem>>(System.StringComparer.Ordinal);
            var roots = new List<MenuItem>();
            var extra = new List<MenuItem>();
            for (var i = 0; i < options.Count; i++)
            {
                var option = options[i];
                if (option == null || string.IsNullOrEmpty(option.Title)) continue;

                var item = From(option);
                if (option.InMore) { extra.Add(item); continue; }
                if (string.IsNullOrEmpty(option.Group)) { roots.Add(item); continue; }

                List<MenuItem> bucket;
                if (!members.TryGetValue(option.Group, out bucket))
                {
                    bucket = new List<MenuItem>();
                    members.Add(option.Group, bucket);
                    groups.Add(option.Group);
                }
                bucket.Add(item);
            }

            for (var i = 0; i < groups.Count; i++)
            {
                var bucket = members[groups[i]];
                // Una orden suelta no necesita submenú: se abre directa.
                if (bucket.Count == 1) { into.Add(bucket[0]); continue; }

                // The submenu title and detail come from keys built from the group name, and only
                // the orders group gets an icon.
                into.Add(new MenuItem
                {
                    Title = Tr.Get("conv_group_" + groups[i]),
                    Detail = Tr.Get("conv_group_" + groups[i] + "_d"),
                    IconId = groups[i] == "orders" ? "guardia" : null,
                    Children = bucket
                });
            }

            into.AddRange(roots);
            if (extra.Count > 0)
                into.Add(new MenuItem { Title = Tr.Get("conv_more"), IconId = "mas", Children = extra });
            into.Add(new MenuItem { Title = Tr.Get("conv_goodbye"), IconId = "adios", Goodbye = true });
        }

        /// <summary>
        /// An item is available only when the option is available and also has a Choose callback,
        /// so an option without a callback is shown but cannot be picked.
        /// </summary>
        private static MenuItem From(ConversationOption o)
        {
            return new MenuItem
            {
                Title = o.Title, Detail = o.Detail, Icon = o.Icon, IconId = o.IconId, Status = o.Status,
                Available = o.Available && o.Choose != null, Choose = o.Choose
            };
        }

        private static readonly Comparison<ConversationOption> ByOrder =
            (a, b) => a.Order.CompareTo(b.Order);
    }
}
