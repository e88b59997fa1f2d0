using System;

namespace PRIRONOR.Trade.Market;

/// <summary>A demand factor with the text key that explains it; an empty key means no adjustment.</summary>
internal readonly struct MarketDemand
{
    public double Factor { get; }
    public string ReasonKey { get; }

    public MarketDemand(double factor, string reasonKey)
    {
        Factor = factor;
        ReasonKey = reasonKey ?? string.Empty;
    }
}

/// <summary>
/// Demand by the merchant's biome and the world day. A category the biome lacks costs more, one it
/// has in plenty costs less, and otherwise the category in season (each in turn for five days)
/// costs a little more. Categories are "Food", "Medicine" and "Building"; any other has no demand.
/// </summary>
internal static class MarketDemandRules
{
    public const double ScarceFactor = 1.25;
    public const double PlentyFactor = 0.85;
    public const double SeasonFactor = 1.10;
    public const int SeasonDays = 5;
    private static readonly string[] Seasons = { "Food", "Medicine", "Building" };

    public static MarketDemand Resolve(string category, string biome, long day)
    {
        if (Array.IndexOf(Seasons, category) < 0)
            return new MarketDemand(1.0, string.Empty);
        if (Scarce(category, biome))
            return new MarketDemand(ScarceFactor, "market_demand_scarce");
        if (Plenty(category, biome))
            return new MarketDemand(PlentyFactor, "market_demand_plenty");
        // Example: days 0-4 are the food season, 5-9 medicine, 10-14 building, 15 food again.
        if (Seasons[(int)(Math.Max(0L, day) / SeasonDays % Seasons.Length)] == category)
            return new MarketDemand(SeasonFactor, "market_demand_season");
        return new MarketDemand(1.0, string.Empty);
    }

    public static double Factor(string category, string biome, long day)
        => Resolve(category, biome, day).Factor;

    /// <summary>The price times the factor (clamped to 0.5..2), rounded, at least 1; no price stays 0.</summary>
    public static int ApplyToPrice(int price, double factor)
    {
        if (price <= 0)
            return 0;
        if (double.IsNaN(factor) || double.IsInfinity(factor))
            factor = 1.0;
        factor = Math.Max(0.5, Math.Min(2.0, factor));
        return (int)Math.Max(1.0, Math.Min(2000000000.0, Math.Round(price * factor)));
    }

    private static bool Scarce(string category, string biome)
    {
        switch (category)
        {
            case "Food": return biome == "Mountain" || biome == "DeepNorth" || biome == "AshLands";
            case "Medicine": return biome == "Swamp" || biome == "Mistlands";
            default: return biome == "Plains" || biome == "Ocean";
        }
    }

    private static bool Plenty(string category, string biome)
    {
        return category == "Food" ? biome == "Meadows" : category == "Building" && biome == "BlackForest";
    }
}
