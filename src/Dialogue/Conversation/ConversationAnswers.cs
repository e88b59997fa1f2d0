using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Dialogue.Conversation
{
    /// <summary>Answers of the conversation menu: casual chat, who, where, how are you
    /// and the nearest guild. Each answer is shown as speech and may get a matching
    /// gesture.</summary>
    internal static class ConversationAnswers
    {
        /// <summary>Topics the casual pool is asked for, tried from a random start.</summary>
        private static readonly Rules.Situation[] ChatTopics =
        {
            Rules.Situation.Anecdote, Rules.Situation.Joke, Rules.Situation.Ambient,
        };

        /// <summary>
        /// Adapts Unity's random to the selector's Func&lt;double&gt; signature.
        /// </summary>
        private static readonly System.Func<double> Random01 = () => Random.value;

        /// <summary>
        /// Eight sectors of 45°, clockwise from north. The index is the angle divided by 45,
        /// rounded.
        /// </summary>
        private static readonly string[] Directions = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };

        /// <summary>Casual chat: a line built from the NPC's own memory, an authored topic
        /// line, or the fixed "nothing to say" line.</summary>
        internal static string Chat(Character npc, Player player)
        {
            // Most of the time a line built from the NPC's memory comes first; the
            // authored topics are the fallback.
            if (Random.value < 0.65f)
            {
                // The line is already resolved, so it is sent as "raw:" and every client shows the
                // same words.
                string acquired = Runtime.DynamicPhraseBuilder.Build(npc, player);
                if (!string.IsNullOrEmpty(acquired))
                {
                    // Send the built line to every client as raw text: it is already
                    // resolved, so it skips per-client localisation.
                    ZNetView chatView = npc.GetComponent<ZNetView>();
                    if (chatView != null && chatView.IsValid())
                    {
                        Net.DialogueRpc.Send(chatView.GetZDO().m_uid, "raw:" + acquired, string.Empty, 0);
                    }
                    // Answer also shows a local bubble, next to the one the RPC produces.
                    return Answer(npc, player, acquired, "flex");
                }
            }

            string profile = Runtime.ProfileRecognizer.Of(npc, Runtime.DialogueDirector.Selector) ?? "gen";
            // Starts from a random topic, so no topic is always preferred when several have lines.
            int first = Random.Range(0, ChatTopics.Length);
            for (int i = 0; i < ChatTopics.Length; i++)
            {
                // dueToOngoing is false, meaning this line answers the player rather than an
                // ongoing event.
                string key = Runtime.DialogueDirector.Selector.Pick(profile, ChatTopics[(first + i) % ChatTopics.Length], null, Time.time, mix: false, Random01);
                if (key != null)
                {
                    string spelled = player.GetPlayerName();
                    ZNetView chatView = npc.GetComponent<ZNetView>();
                    if (chatView != null && chatView.IsValid())
                    {
                        // The key and the player's name go out, and each client localizes the line
                        // itself.
                        Net.DialogueRpc.Send(chatView.GetZDO().m_uid, key, spelled, 0);
                    }
                    Face(npc, player, i == 1 ? "laugh" : null); // the second topic tried gets a laugh
                    // Only the gesture is applied here. The bubble comes from the RPC, so Answer
                    // is not called.
                    return Localization.Tr.Get(key, spelled);
                }
            }

            // Last resort: a line built from memory, or the fixed "nothing to say" line.
            string built = Runtime.DynamicPhraseBuilder.Build(npc, player);
            return Answer(npc, player,
                !string.IsNullOrEmpty(built) ? built : Localization.Tr.Get("ask_nothing"), "shrug");
        }

        /// <summary>"Who is this?": the hired one by name, a guard, a companion by name, or
        /// a free NPC speaking for itself.</summary>
        internal static string Who(Character npc, Player player)
        {
            string prefab = Utils.GetPrefabName(npc.gameObject);
            string text;
            if (prefab == "MT_Orsted")
            {
                text = Localization.Tr.Get("ask_who_orsted");
            }
            else if (prefab.IndexOf("guard", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                text = Localization.Tr.Get("ask_who_guard");
            }
            else if (Runtime.ProfileRecognizer.LeaderOf(npc) != 0L)
            {
                // Name line and companion line are joined with a space. The NPC's hover name fills
                // the name line.
                text = Localization.Tr.Get("ask_who_name", npc.GetHoverName()) + " "
                     + Localization.Tr.Get("ask_who_companion");
            }
            else
            {
                text = Localization.Tr.Get("ask_who_generic");
            }
            return Answer(npc, player, text, prefab == "MT_Orsted" ? "challenge" : "flex");
        }

        /// <summary>"Where are you?": the biome they are standing in, or a dungeon when
        /// they are inside one.</summary>
        internal static string Zone(Character npc, Player player)
        {
            string place;
            if (npc.InInterior())
            {
                place = Localization.Tr.Get("ask_area_dungeon");
            }
            else
            {
                Heightmap.Biome biome = global::WorldGenerator.instance != null
                    ? global::WorldGenerator.instance.GetBiome(npc.transform.position)
                    : Heightmap.Biome.None;
                // For an unlisted biome, Get returns the key itself. That is detected by its
                // prefix, and the generic line is used instead.
                place = Localization.Tr.Get("ask_area_" + biome.ToString().ToLowerInvariant());
                if (place.StartsWith("ask_area_", System.StringComparison.Ordinal))
                {
                    place = Localization.Tr.Get("ask_area_generic");
                }
            }
            return Answer(npc, player, place, "point");
        }

        /// <summary>"How are you?": a line chosen from health and a recent loss, with the
        /// matching gesture.</summary>
        internal static string State(Character npc, Player player)
        {
            float health = npc.GetHealthPercentage();
            bool loss = Runtime.RecentLossMemory.HasRecentLoss(npc.GetComponent<ZNetView>());
            string text = Localization.Tr.GetRandom(Rules.ConversationStateRules.Key(health, loss));
            return Answer(npc, player, text, Rules.ConversationStateRules.Gesture(health, loss));
        }

        /// <summary>Nearest guild: direction and distance, or a rumour when the position is
        /// not exact; the spot is marked on the map.</summary>
        internal static string NearestGuild(Character npc, Player player)
        {
            if (!PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetGuildDirectory(out Foundation.Public.World.IGuildDirectoryService directory)
                || !directory.TryFindNearest(player.transform.position, out Vector3 at, out bool exact))
            {
                return Answer(npc, player, Localization.Tr.Get("ask_guild_unknown"), "shrug");
            }
            Vector3 offset = at - player.transform.position;
            offset.y = 0f;
            float metres = offset.magnitude;
            // Within 40 m the answer just says the guild is here. Beyond that it gives a direction
            // and a rounded distance, with rumour wording when the position is not exact.
            string answer = metres < 40f
                ? Localization.Tr.Get("ask_guild_here")
                : Localization.Tr.Get(exact ? "ask_guild_far" : "ask_guild_rumor",
                    Localization.Tr.Get("dir_" + Compass(offset)) + ", " + Localization.Tr.Get("ask_guild_distance", Rounded(metres)));
            // Mark the spot on the map.
            GuildPin.Mark(at, Localization.Tr.Get("guild_pin_name"));
            return Answer(npc, player, answer, "point");
        }

        /// <summary>Eight-point compass from a horizontal offset (0 = north = +z).</summary>
        private static string Compass(Vector3 offset)
        {
            // Atan2(x, z) gives 0° at +z, north, and grows clockwise. For example, an offset of
            // (1,0,1) gives 45°, which is "ne".
            float angle = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            // The % 8 wraps 360° back to "n". For example, 350° divided by 45 rounds to 8, which
            // becomes 0.
            return Directions[Mathf.RoundToInt(angle / 45f) % 8];
        }

        private static string Rounded(float metres)
        {
            if (metres >= 1000f)
            {
                // At 1000 m or more the distance is in km with one decimal. For example, 1234 m
                // gives "1.2 km".
                return (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
            }
            // Below 1000 m it is rounded to 50 m steps. For example, 130 m gives "150 m", because
            // 2.6 rounds to 3.
            return (Mathf.RoundToInt(metres / 50f) * 50) + " m";
        }

        /// <summary>Shows the answer as speech right away; some answers get a matching
        /// body answer immediately too (a laugh for a joke, a challenge for "who").</summary>
        private static string Answer(Character npc, Player player, string text, string gesture)
        {
            // A local-only bubble: 2.2 m up, 20 m range, 6 seconds, with the NPC's name shown.
            global::Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.2f, 20f, 6f, npc.GetHoverName(), text, false);
            Face(npc, player, gesture);
            return text;
        }

        /// <summary>A greeting, a laugh or a shrug answered with the body's own animation —
        /// never on water, in danger, while attacking or off the ground.</summary>
        internal static void Face(Character npc, Player player, string gesture)
        {
            // The danger radius here is 18 m, smaller than the 24 m GesturePresenter uses.
            if (npc == null || player == null || npc.IsSwimming() || string.IsNullOrEmpty(gesture)
                || Runtime.WorldProbe.InDanger(npc, 18f) || npc.InAttack() || !npc.IsOnGround())
            {
                return;
            }
            npc.GetComponent<ZSyncAnimation>()?.SetTrigger("emote_" + gesture);
        }
    }
}
