/*
 * Keeps a cache of localized strings for a fixed key list and reloads it only after a language
 * change. A Harmony postfix on the game's Localization.SetupLanguage marks the cache dirty. The
 * next RefreshLanguage call reloads every listed key and bumps Revision, which consumers such as
 * the scout grid compare to know when to rebuild their own text. Get serves cached values and
 * passes other keys to Tr.Get on each call. Until RefreshLanguage runs after a change, Get keeps
 * returning the old values.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Guild.Localization;

namespace PRIRONOR.Guild.UI
{
    internal static class GuildUiText
    {
        private static readonly string[] Keys =
        {
            "guild_guard_infantry", "guild_guard_archer", "guild_guard_captain", "guild_board_name", "guild_board_action",
            "guild_board_unavailable", "guild_mission_meadows_spring_herbs",
            "guild_mission_meadows_summer_boars", "guild_mission_meadows_autumn_berries",
            "guild_mission_blackforest_autumn_copper", "guild_mission_blackforest_summer_resin", "guild_mission_swamp_winter_draugr",
            "guild_mission_swamp_summer_guck", "guild_mission_swamp_autumn_bloodbags", "guild_mission_mountain_winter_supplies",
            "guild_mission_mountain_spring_expedition", "guild_mission_mountain_autumn_wolves", "guild_mission_plains_autumn_lox",
            "guild_mission_plains_summer_barley", "guild_mission_mistlands_winter_seeker", "guild_mission_mistlands_spring_magecaps",
            "guild_journal_title", "guild_journal_intro", "guild_journal_standing_title", "guild_journal_rank",
            "guild_journal_rank_title", "guild_journal_next_rank", "guild_journal_find_contracts", "guild_journal_reputation",
            "guild_journal_standing_reward", "guild_journal_rank_guidance", "guild_journal_hunt_reputation", "guild_journal_rank_max",
            "guild_exam_title", "guild_exam_merit", "guild_exam_hint_prey", "guild_exam_hint_boss",
            "guild_perks_title", "guild_perks_slots", "guild_perks_pay", "guild_perks_rank_0",
            "guild_perks_rank_1", "guild_perks_rank_2", "guild_perks_rank_3", "guild_perks_rank_4",
            "guild_perks_rank_5", "guild_perks_rank_6", "guild_journal_s_merit_pending", "guild_journal_s_merit_earned",
            "guild_journal_s_merit_rule", "guild_journal_no_character", "guild_journal_no_contracts",
            "guild_journal_objective", "guild_journal_board", "guild_journal_origin", "guild_journal_destination",
            "guild_journal_expiration", "guild_journal_reward", "guild_journal_progress", "guild_journal_next_objective",
            "guild_journal_next_claim", "guild_journal_no_expiration", "guild_journal_no_local_offers", "guild_journal_active_title",
            "guild_journal_offers_title", "guild_journal_offers_intro", "guild_journal_accept",
            "guild_journal_board_refresh_required", "guild_journal_accept_failed", "guild_journal_accept_success",
            "guild_journal_claim_reward", "guild_journal_supply_instruction", "guild_journal_deliver_supplies",
            "guild_journal_supply_delivered", "guild_journal_supply_missing", "guild_journal_supply_failed",
            "guild_journal_reward_claim_success", "guild_journal_reward_inventory_full", "guild_journal_reward_claim_failed",
            "guild_journal_state_accepted", "guild_journal_state_progress", "guild_journal_state_complete",
            "guild_journal_state_unknown", "guild_journal_day_range",
            "guild_journal_coins", "guild_objective_Dandelion",
            "guild_objective_Boar",
            "guild_objective_Raspberry",
            "guild_objective_CopperOre",
            "guild_objective_Resin",
            "guild_objective_Draugr",
            "guild_objective_Guck",
            "guild_objective_Bloodbag",
            "guild_objective_MeadFrostResist",
            "guild_objective_Mountain",
            "guild_objective_Wolf",
            "guild_objective_Lox",
            "guild_objective_Barley",
            "guild_objective_Seeker",
            "guild_objective_Magecap",
            "guild_biome_Meadows", "guild_biome_BlackForest", "guild_biome_Swamp",
            "guild_biome_Mountain", "guild_biome_Plains", "guild_biome_Mistlands",
            "expedition_title", "expedition_news", "expedition_destination", "expedition_destination_stone_circle",
            "expedition_no_destination", "expedition_accept", "expedition_pin", "expedition_accepted",
            "expedition_found", "expedition_resolve", "expedition_resolved", "expedition_other_world_active",
            "guild_ui_title", "guild_ui_back", "guild_ui_hint", "guild_ui_quantity", "guild_ui_contract_limit", "guild_bounties_title",
            "guild_bounty_abandon", "guild_bounty_abandon_confirm", "guild_bounty_keep", "guild_ranking_title", "guild_news_title",
            "guild_ranking_desc", "guild_bounties_desc", "guild_news_desc",
            "guild_news_empty", "guild_news_map", "guild_news_day", "guild_board_tab_missions", "guild_board_tab_contracts",
            "guild_board_tab_expeditions", "core_ui_list_empty", "guild_bounties_activa", "guild_bounties_linea", "guild_rank_too_low", "scout_all_away",
            "scout_back_in", "scout_company", "scout_days", "scout_destination", "scout_intro",
            "scout_none_today", "scout_resting", "scout_snowed_in", "scout_title", "scout_unknown_hint", "scout_waiting"
        };
        /// <summary>
        /// Pre-sized to the key count; filled only by RefreshLanguage.
        /// </summary>
        private static readonly Dictionary<string, string> Text = new Dictionary<string, string>(Keys.Length, StringComparer.Ordinal);
        /// <summary>
        /// Starts dirty so the first RefreshLanguage call fills the cache.
        /// </summary>
        private static bool _dirty = true;

        /// <summary>
        /// Incremented on each reload. Callers store the last value they saw and rebuild when it
        /// differs.
        /// </summary>
        internal static int Revision { get; private set; }
        internal static bool RefreshLanguage()
        {
            if (!_dirty) return false;
            // Every listed key is reloaded in one pass, overwriting the previous language's
            // values.
            for (int i = 0; i < Keys.Length; i++) Text[Keys[i]] = Tr.Get(Keys[i]);
            _dirty = false;
            Revision++;
            return true;
        }
        /// <summary>
        /// Null or empty keys return an empty string. Keys outside the list, such as
        /// "scout_risk_tip" or the per-destination "scout_motive_" keys, are looked up through
        /// Tr.Get every time.
        /// </summary>
        internal static string Get(string key) { if (string.IsNullOrEmpty(key)) return string.Empty; string value; return Text.TryGetValue(key, out value) ? value : Tr.Get(key); }
        /// <summary>
        /// Only marks the cache dirty; reloading waits for the next RefreshLanguage call.
        /// </summary>
        internal static void Invalidate() { _dirty = true; }
    }

    [HarmonyPatch]
    internal static class GuildUiLanguageChangePatch
    {
        /// <summary>
        /// Resolves the patch target by name: the Localization type's SetupLanguage overload that
        /// takes one string.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() { return AccessTools.Method("Localization:SetupLanguage", new Type[] { typeof(string) }); }
        /// <summary>
        /// Runs after the game sets up a language, so the next RefreshLanguage call reloads the
        /// cache.
        /// </summary>
        private static void Postfix() { GuildUiText.Invalidate(); }
    }
}
