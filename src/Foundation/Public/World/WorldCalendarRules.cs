/*
 * Converts a count of world days into a year, a season and a day of the season, with four seasons
 * per year and 20 days per season by default.
 */
using System;

namespace PRIRONOR.Foundation.Public.World;

public enum WorldSeason
{
    Spring,
    Summer,
    Autumn,
    Winter
}

public struct WorldDate
{
    public long Day { get; }
    public int Year { get; }
    public WorldSeason Season { get; }
    public int DayOfSeason { get; }
    public int DaysPerSeason { get; }

    public WorldDate(long day, int year, WorldSeason season, int dayOfSeason, int daysPerSeason)
    {
        Day = day;
        Year = year;
        Season = season;
        DayOfSeason = dayOfSeason;
        DaysPerSeason = daysPerSeason;
    }
}

public static class WorldCalendarRules
{
    public const int DefaultDaysPerSeason = 20;
    public const int SeasonsPerYear = 4;

    public static WorldDate GetDate(long worldDay, int daysPerSeason = DefaultDaysPerSeason)
    {
        int length = Math.Max(1, daysPerSeason);
        long day = Math.Max(0L, worldDay);
        // Example with 20-day seasons: day 85 falls in absolute season 4, which is Spring of year
        // 2, day 6 of the season. Negative days count as day 0, and lengths below 1 as 1.
        long absoluteSeason = day / length;
        int season = (int)(absoluteSeason % SeasonsPerYear);
        long yearZeroBased = absoluteSeason / SeasonsPerYear;
        // Years saturate at int.MaxValue instead of overflowing the cast.
        int year = yearZeroBased >= int.MaxValue - 1L ? int.MaxValue : (int)yearZeroBased + 1;
        int dayOfSeason = (int)(day % length) + 1;
        return new WorldDate(day, year, (WorldSeason)season, dayOfSeason, length);
    }
}
