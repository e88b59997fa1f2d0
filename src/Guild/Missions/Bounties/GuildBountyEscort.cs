/*
 * Two escort values for guild bounties: Barbarians is 0, Renegades 1.
 */
namespace PRIRONOR.Guild.Missions.Bounties
{
    public enum GuildBountyEscort { Barbarians, Renegades }
}
