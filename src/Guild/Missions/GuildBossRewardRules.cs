/*
 * Maps boss-defeat keys to reward points and to localization tokens for their display names.
 * BossKeys and Points are parallel arrays matched by position.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    public static class GuildBossRewardRules
    {
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        public static readonly int[] Points = { 50, 100, 200, 400, 600, 800, 1000 };

        public static int GetReward(string key)
        {
            // Matching ignores case; an unknown or null key earns 0.
            for (int i = 0; i < BossKeys.Length; i++)
                if (string.Equals(BossKeys[i], key, StringComparison.OrdinalIgnoreCase)) return Points[i];
            return 0;
        }

        public static string GetBossDisplayName(string key)
        {
            // The key is lowercased before matching, and an unknown key is returned unchanged as
            // its own display name.
            switch (key.ToLowerInvariant())
            {
                case "defeated_eikthyr": return "$enemy_eikthyr";
                case "defeated_gdking":  return "$enemy_gdking";
                case "defeated_bonemass": return "$enemy_bonemass";
                case "defeated_dragon":  return "$enemy_dragon";
                case "defeated_goblinking": return "$enemy_goblinking";
                case "defeated_queen":   return "$enemy_seekerqueen";
                case "defeated_fader":   return "$enemy_fader";
                default:                 return key;
            }
        }
    }
}
