/*
 * Maps a contract state to what the player should do next: keep working while it is Accepted or
 * InProgress, go back to the board once it is ObjectiveComplete, and nothing in any other state.
 */
namespace PRIRONOR.Guild.Missions
{
    public static class GuildMissionGuidanceRules
    {
        public static GuildMissionNextAction NextAction(
            GuildMissionContractState state)
        {
            switch (state)
            {
                case GuildMissionContractState.Accepted:
                case GuildMissionContractState.InProgress:
                    return GuildMissionNextAction.ContinueObjective;
                case GuildMissionContractState.ObjectiveComplete:
                    return GuildMissionNextAction.ReturnToBoard;
                default:
                    return GuildMissionNextAction.None;
            }
        }
    }
}
