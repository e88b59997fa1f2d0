namespace PRIRONOR.Guild.Missions
{
    internal static class GuildBoardLifecycleRules
    {
        // An offer is taken while the matching contract from the same world was
        // accepted today or is still inactive, in progress or awaiting turn-in.
        internal static bool Taken(
            string contractWorld,
            string boardWorld,
            string contractMission,
            string offerMission,
            long acceptedDay,
            long currentDay,
            GuildMissionContractState state)
        {
            // Contracts from another world never block an offer; a contract accepted today blocks
            // it whatever its state.
            return contractWorld == boardWorld && contractMission == offerMission &&
                   (acceptedDay == currentDay || state == GuildMissionContractState.Accepted ||
                    state == GuildMissionContractState.InProgress ||
                    state == GuildMissionContractState.ObjectiveComplete);
        }
    }
}
