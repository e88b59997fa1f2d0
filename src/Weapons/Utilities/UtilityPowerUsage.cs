/*
 * Rewrites the displayed usage of util_-prefixed actions, taking the resource cost and cooldown
 * from the session's matching utility. Every other field is copied from the given usage.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Utilities
{
    internal static class UtilityPowerUsage
    {
        /// <summary>
        /// Ordinal prefix match; a null id is unsupported.
        /// </summary>
        internal static bool Supports(string id)
        {
            return id != null && id.StartsWith("util_", System.StringComparison.Ordinal);
        }

        internal static bool TryProject(string id, ActionUsage usage,
            SwordPlayerSession session, out ActionUsage projected)
        {
            projected = usage;
            if (!Supports(id))
                return false;

            var ability = Find(session, id);
            // A util_ id is treated as handled even when no usage or ability is found, with
            // projected left as the input.
            if (usage == null || ability == null)
                return true;

            projected = new ActionUsage(usage.CastKind, usage.ResourceIconId,
                ability.Mana > 0f ? ability.Mana : ability.Stamina,
                (float)ability.Cooldown, usage.CastSeconds, usage.DurationSeconds,
                usage.PreparationSeconds, usage.Attacks, usage.Blocks,
                usage.TickIntervalSeconds);
            return true;
        }

        /// <summary>
        /// Returns the first utility whose Ability.Id equals id, or null without a session or
        /// utilities.
        /// </summary>
        internal static UtilityAbility Find(SwordPlayerSession session, string id)
        {
            var utilities = session == null ? null : session.Utilities;
            if (utilities == null)
                return null;
            for (var index = 0; index < utilities.Length; index++)
                if (utilities[index].Ability.Id == id)
                    return utilities[index].Ability;
            return null;
        }
    }
}
