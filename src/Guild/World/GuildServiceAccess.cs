/*
 * Limits guild services to the local player while the running plugin reports that player as a full
 * member. RequireRegistration also shows a centred localized refusal, and a null player simply
 * gets false with no message.
 */
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Missions;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    public static class GuildServiceAccess
    {
        public static bool IsRegistered(Player player)
        {
            return player != null && player == Player.m_localPlayer && MTGuildPlugin.Current != null &&
                MTGuildPlugin.Current.Membership.State(player) == GuildEnrollmentState.Member;
        }

        public static bool RequireRegistration(Player player)
        {
            if (IsRegistered(player)) return true;
            player?.Message(MessageHud.MessageType.Center, Tr.Get("guild_registration_required"));
            return false;
        }
    }
}
