using System.Collections.Generic;
using PRIRONOR.Villages.Villagers;

namespace PRIRONOR.Villages.Dialogue
{
    /// <summary>
    /// Pure keys for villager talk.
    /// Everything the villager SAYS is a localization key; this file only decides
    /// which key a situation selects and lists every key once for the catalog walk.
    /// </summary>
    internal static class VillagerDialogueRules
    {
        /// <summary>Width of the news list under the talk_news_N keys.</summary>
        internal const int NewsCount = 20;

        internal static string GreetingKey(VillagerRole role, bool metBefore, bool inDanger)
        {
            return GreetingKey(role, metBefore, inDanger, false);
        }

        /// <summary>A villager who just took the player's small job opens with thanks,
        /// which overrules first/again.</summary>
        internal static string GreetingKey(VillagerRole role, bool metBefore, bool inDanger, bool recentlyHelped)
        {
            // Danger overrides every other greeting.
            if (inDanger)
            {
                return "talk_danger";
            }
            if (recentlyHelped)
            {
                // Thanks take priority over first or again greetings.
                return "talk_greet_" + VillagerRoutineRules.RoleKey(role) + "_thanks";
            }
            return "talk_greet_" + VillagerRoutineRules.RoleKey(role) + (metBefore ? "_again" : "_first");
        }

        /// <summary>What the work menu entry answers: the role's line for the current
        /// activity of the village clock.</summary>
        internal static string WorkKey(VillagerRole role, VillagerActivity activity)
        {
            string word;
            switch (activity)
            {
                case VillagerActivity.Gather: word = "_gather"; break;
                case VillagerActivity.Work: word = "_work"; break;
                default: word = "_rest"; break;
            }
            return "talk_role_" + VillagerRoutineRules.RoleKey(role) + word;
        }

        internal static string NewsKey(int index)
        {
            return "talk_news_" + index;
        }

        /// <summary>Fold negatives away and never answer the line already said.</summary>
        internal static int NextNews(int seed, int lastIndex)
        {
            // Maps -1 to 0 and -n to n-1, so int.MinValue folds without overflowing.
            if (seed < 0)
            {
                seed = -(seed + 1);
            }
            var picked = seed % NewsCount;
            // With 20 lines a repeat moves forward one, so 19 becomes 0.
            if (picked == lastIndex)
            {
                picked = (picked + 1) % NewsCount;
            }
            return picked;
        }

        /// <summary>
        /// Must cover every key the methods above can return, including the thanks variant, so the
        /// catalog check sees them all.
        /// </summary>
        internal static void AllKeys(List<string> keys)
        {
            keys.Add("talk_danger");
            for (var role = 0; role < VillagerRoutineRules.RoleCount; role++)
            {
                var r = (VillagerRole)role;
                keys.Add(GreetingKey(r, false, false));
                keys.Add(GreetingKey(r, true, false));
                // The met flag is ignored when recentlyHelped is true, so this one call covers the
                // thanks key.
                keys.Add(GreetingKey(r, true, false, true));
                keys.Add(WorkKey(r, VillagerActivity.Work));
                keys.Add(WorkKey(r, VillagerActivity.Gather));
                keys.Add(WorkKey(r, VillagerActivity.Rest));
            }
            for (var n = 0; n < NewsCount; n++)
            {
                keys.Add(NewsKey(n));
            }
        }
    }
}
