/*
 * Turns elapsed network time into a world date by counting whole days of the environment's day
 * length. Both it and GetDate hand the day to WorldCalendarRules.
 */
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Foundation.World
{
    internal sealed class WorldCalendarService : IWorldCalendarService
    {
        public WorldDate CurrentDate
        {
            get
            {
                // Without ZNet, elapsed is 0, which gives day 0.
                double elapsed = ZNet.instance != null
                    ? ZNet.instance.GetTimeSeconds()
                    : 0d;
                float length = EnvMan.instance != null
                    ? EnvMan.instance.m_dayLengthSec
                    : 1800f;
                // Day length falls back to 1800 when it is missing, NaN, infinite or below 1.
                if (float.IsNaN(length) || float.IsInfinity(length) || length < 1f)
                    length = 1800f;
                // For example, 5400 seconds at 1800 per day gives day 3. Negative elapsed time
                // counts as day 0.
                long day = (long)System.Math.Floor(
                    System.Math.Max(0d, elapsed) / length
                );
                return WorldCalendarRules.GetDate(day, 20);
            }
        }

        public WorldDate GetDate(long worldDay)
        {
            return WorldCalendarRules.GetDate(worldDay, 20);
        }
    }
}
