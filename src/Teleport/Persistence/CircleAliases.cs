/*
 * Reads and writes per-player circle aliases kept in the player's custom data, leaving the storage
 * rules to CircleAliasRules. DisplayName falls back to the circle's own name when the alias is
 * empty. Set accepts only the local player and circles that player has activated, and raises the
 * destinations-changed event on success.
 */
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Rules;

namespace PRIRONOR.Teleport.Persistence
{
    internal static class CircleAliases
    {
        internal static string Get(Player player, string id)
        {
            return PRIRONOR.Teleport.Rules.CircleAliasRules.Get((object)player == null ? null : player.m_customData, id);
        }
        internal static string DisplayName(Player player, CircleInfo circle)
        {
            string alias = Get(player, circle.Id);
            return alias.Length > 0 ? alias : circle.Name;
        }
        internal static bool Set(Player player, string id, string text)
        {
            if (player == null || player != Player.m_localPlayer || !CircleDiscovery.IsActivated(player, id)
                || !PRIRONOR.Teleport.Rules.CircleAliasRules.Set(player.m_customData, id, text))
                return false;
            TeleportApi.ChangedDestinations();
            return true;
        }
    }
}
