/*
 * Holds the fixed values of the fletching action: its id, the required rank, range, cooldown, a
 * three-second channel, the arrow count per rank, and the wood prefabs that can be spent.
 */
using System;

namespace PRIRONOR.Weapons.Bow;
internal static class BowFletchingRules
{
    internal const string ActionId = "bow_fletching";
    internal const int RequiredRank = 1;
    internal const float Range = 10f;
    internal const float Cooldown = 0f;
    internal const float ChannelSeconds = 3f;

    // Base four plus current Power, at least one.
    internal static int ArrowCount(int rank) => 4 + Math.Max(1, BowMasteryRules.Power(rank));

    /// <summary>
    /// FindWood tries these from first to last, so earlier entries are spent before later ones.
    /// </summary>
    internal static readonly string[] WoodPrefabs = { "Wood", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood", "Blackwood" };
}
