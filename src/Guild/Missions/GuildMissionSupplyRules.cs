/*
 * Caps a delivery at what the contract still needs: progress 3 of 10 with 4 on hand delivers 4,
 * and with 9 on hand delivers 7; bad or finished inputs deliver 0.
 */
namespace PRIRONOR.Guild.Missions
{
    public static class GuildMissionSupplyRules
    {
        public static int DeliverableAmount(int progress, int objectiveCount, int available)
        {
            if (objectiveCount <= 0
                || progress < 0
                || progress >= objectiveCount
                || available <= 0)
            {
                return 0;
            }

            int needed = objectiveCount - progress;
            return available < needed ? available : needed;
        }
    }
}
