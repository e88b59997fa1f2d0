/*
 * Holds two small pieces of weapon-technique bookkeeping: a class that compares a current rank
 * against a required rank, and a static table of retired action IDs with a successor for a few of
 * them.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed class WeaponPowerRequirement
    {
        internal readonly int Current;
        internal readonly int Required;
        internal readonly bool Condition;
        internal readonly bool OnLadder;

        internal WeaponPowerRequirement(int current, int required, bool condition = true, bool onLadder = true)
        {
            Current=current;
            Required=required;
            Condition=condition;
            OnLadder=onLadder;
        }

        /// <summary>
        /// Met needs both the rank check and Condition; for example Current 3 and Required 3 give
        /// RankMet true, so Met then equals Condition, which defaults to true.
        /// </summary>
        internal bool RankMet => Current>=Required;
        internal bool Met => RankMet&&Condition;
    }

    internal static class ActionRetirementRules
    {
        private static readonly string[] Removed =
        {
            "wind_step","util_battle_roar","mana_break","iron_guard","steel_edge",
            "knife_shadow","iai","spear_lunge","crescent_moon","spear_phantom","bow_cover",
            "bow_snare","bow_hunter","bow_storm","knife_thousand","knife_lastbreath",
            "spear_horizon","spear_guard","spear_pin","fist_guard","fist_breaker",
            "knife_venom","knife_parry","knife_counter","spear_tide","river_cut",
            "knife_shadowstep","polearm_trip","polearm_contain","polearm_undertow",
            "polearm_eye","knife_feather","club_debt","club_spin","club_giant",
            "sword_interdict","sword_mirror","sword_dust","spear_echo",
            "bleeding_edge","fist_bastion","club_polar_cage","club_faraday",
            "club_thunderclap","club_spark_leap","club_earthrod","atgeir_mill"
        };

        internal static bool IsRemoved(string id)
        {
            // Linear, ordinal, case-sensitive scan of the retired IDs on every call; a null id
            // matches no entry and returns false.
            return Array.IndexOf(Removed,id)>=0;
        }

        internal static string Replacement(string id)
        {
            // Only four IDs map to a successor, and each of them is also listed in Removed; every
            // other id, including null, yields null.
            switch(id)
            {
                case "bow_cover": return "bow_volley";
                case "spear_phantom": return "spear_fire";
                case "spear_lunge": return "wind_thrust";
                case "fist_breaker": return "fist_finale";
                default: return null;
            }
        }
    }
}
