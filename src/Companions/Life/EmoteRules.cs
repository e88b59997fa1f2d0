/*
 * Lists the idle emotes and picks one from a set with a roll.
 */
namespace PRIRONOR.Companions.Life
{
    // Gestos de ocio de los compañeros.
    internal static class EmoteRules
    {
        internal static bool IsLoop(string emote)
        {
            return emote == "sit" || emote == "rest" || emote == "relax" || emote == "kneel";
        }

        internal static readonly string[] Solo = { "relax", "rest", "sit", "challenge", "kneel" };
        internal static readonly string[] Chat = { "laugh", "shrug", "thumbsup", "toast", "challenge", "cheer" };

        /// <summary>
        /// The roll is clamped below 1, so the index stays in range: with the five Solo emotes, 0.5
        /// gives index 2, "sit".
        /// </summary>
        internal static string Pick(string[] set, float roll)
        {
            return set[(int)(LifePlanRules.Clamp(roll, 0f, 0.9999f) * set.Length)];
        }
    }
}
