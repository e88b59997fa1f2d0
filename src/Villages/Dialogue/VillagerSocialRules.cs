using System.Collections.Generic;
using PRIRONOR.Villages.Villagers;

namespace PRIRONOR.Villages.Dialogue;

/// <summary>Cosy small talk. Local cosmetics only.</summary>
internal static class VillagerSocialRules
{
    internal const float IntervalSeconds = 30;
    /// <summary>
    /// Ranges in metres; callers pass squared distances, so these are squared before comparing.
    /// </summary>
    internal const float PairRange = 5, HearRange = 20;
    internal const int RoleLines = 3, WetLines = 2;

    internal static bool CanChat(VillagerActivity activity, bool anyInDanger,
        float pairDistanceSquared, float playerDistanceSquared)
        => activity == VillagerActivity.Gather && !anyInDanger
            && pairDistanceSquared <= PairRange * PairRange
            && playerDistanceSquared <= HearRange * HearRange;

    /// <summary>Rain bias: every other pick is a wet line. Role lines rotate by turn,
    /// and a repeat of the previous key moves on to the next role line.</summary>
    internal static string LineKey(VillagerRole role, bool wet, int turn, string? lastKey)
    {
        // Same negative folding as the favor offer hash, so a wrapped turn counter still gives
        // valid indexes.
        if (turn < 0) turn = -(turn + 1);
        string key = wet && turn % 2 == 0
            ? "social_wet_" + (turn / 2 % WetLines)
            : "social_" + VillagerRoutineRules.RoleKey(role) + "_" + (turn % RoleLines);
        // The fallback always picks a role line, so a repeated wet line also changes.
        if (key == lastKey) key = "social_" + VillagerRoutineRules.RoleKey(role) + "_" + ((turn + 1) % RoleLines);
        return key;
    }

    internal static void AllKeys(List<string> keys)
    {
        // Assumes the first four role values are 0 to 3.
        for (int r = 0; r < 4; r++)
            for (int i = 0; i < RoleLines; i++) keys.Add("social_" + VillagerRoutineRules.RoleKey((VillagerRole)r) + "_" + i);
        for (int i = 0; i < WetLines; i++) keys.Add("social_wet_" + i);
    }
}
