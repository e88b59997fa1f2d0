namespace PRIRONOR.Villages.World
{
    // Pure decisions for the village farm, kept apart from the spawning. A bare crop plot is replanted
    // two days after it was first seen empty; the livestock pen is topped up to its cap, one animal
    // every five days.
    internal static class VillageFarmRules
    {
        internal const int LivestockCap = 2;
        internal const int LivestockIntervalDays = 5;
        internal const int RegrowDays = 2;
        // A tend interval, not a game rate — no frame rate may redefine it.
        internal const float TickSeconds = 30f;
        // How close another one of the species has to be to count as "this plot is already growing".
        internal const float PlotRadius = 0.8f;
        internal const float PenSearchRadius = 12f;

        internal static bool ShouldRaiseAnimal(int livingAnimals, long lastRaisedDay, long today)
        {
            int target = LivestockCap;
            // Negative counts or days never raise; lastRaisedDay -1 means no animal has been
            // raised yet, so the first one comes at once. For example, with raising on day 4, the
            // next can come on day 9.
            return livingAnimals >= 0
                && livingAnimals < target
                && today >= 0
                && (lastRaisedDay < 0 || (today - lastRaisedDay) >= LivestockIntervalDays);
        }

        // Returns the plot's next remembered state: -1 once a crop is growing (or when the plot is
        // being replanted), otherwise the day the plot was first seen empty. The caller replants only
        // when this answers with "replant" set.
        internal static long NextPlotState(bool cropPresent, long harvestedDay, long today, out bool replant)
        {
            replant = false;
            if (cropPresent)
            {
                return -1;
            }

            if (harvestedDay < 0)
            {
                return today;
            }

            // For example, a plot first seen empty on day 7 is replanted on day 9 or later.
            if ((today - harvestedDay) >= RegrowDays)
            {
                replant = true;
                return -1;
            }

            // The first empty day is kept, not today's, so the two-day wait is not reset on each
            // tick.
            return harvestedDay;
        }
    }
}
