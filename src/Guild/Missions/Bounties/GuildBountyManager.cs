/*
 * Holds the bounty catalog and each player's hunt progress, stored as string entries in the
 * player's custom data. AcceptBounty checks registration, rank and past results, starts the hunt
 * through GuildBountyHunt and records the active bounty id. A kill reported to OnPrefabDefeated is
 * matched against that bounty's prefab and passed to OnOutlawDefeated. That method closes the
 * bounty, records the reward as pending and tries to pay it at once through TryClaimGold. Gold
 * that does not fit stays pending for a later TryClaimGold call, and RegisterPrefabs builds one
 * boss creature per catalog entry.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Guild.Kernel;

namespace PRIRONOR.Guild.Missions.Bounties
{
    public static class GuildBountyManager
    {
        public const string KeyActiveBounty = "mt_guild_active_bounty";
        public const string KeyBountyDefeated  = "mt_guild_bounty_defeated_";
        /// <summary>
        /// Filled once by the static constructor; the lookups below ignore case and return the
        /// first match.
        /// </summary>
        public static readonly System.Collections.Generic.List<GuildBountyDefinition> Catalog;

        static GuildBountyManager()
        {
            Catalog = new System.Collections.Generic.List<GuildBountyDefinition>
            {
                new GuildBountyDefinition("garreth","guild_bounty_garreth_name","guild_bounty_garreth_title","guild_bounty_garreth_desc", "MT_Bounty_Garreth","guild_biome_BlackForest",1,140, 90,350f,"Battleaxe",8),
                new GuildBountyDefinition("malakor","guild_bounty_malakor_name","guild_bounty_malakor_title","guild_bounty_malakor_desc", "MT_Bounty_Malakor","guild_biome_Swamp",3,280,180,650f,"MaceIron",10),
                new GuildBountyDefinition("valen","guild_bounty_valen_name","guild_bounty_valen_title","guild_bounty_valen_desc", "MT_Bounty_Valen","guild_biome_Mountain",4,480,300,1100f,"SwordSilver",4),
                new GuildBountyDefinition("kira","guild_bounty_kira_name","guild_bounty_kira_title","guild_bounty_kira_desc", "MT_Bounty_Kira","guild_biome_Plains",5,850,500,1600f,"KnifeBlackMetal",1),
                new GuildBountyDefinition("vane","guild_bounty_vane_name","guild_bounty_vane_title","guild_bounty_vane_desc", "MT_Bounty_LordVane","guild_biome_Mistlands",6,1800,900,2800f,"THSwordKrom",15)
            };
        }

        public static GuildBountyDefinition GetBountyById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < Catalog.Count; i++)
                if (string.Equals(Catalog[i].Id, id, StringComparison.OrdinalIgnoreCase))
                    return Catalog[i];
            return null;
        }

        /// <summary>
        /// Matches kill prefabs against catalog prefab names, ignoring case.
        /// </summary>
        public static GuildBountyDefinition GetBountyByPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            for (int i = 0; i < Catalog.Count; i++)
                if (string.Equals(Catalog[i].PrefabName, prefabName, StringComparison.OrdinalIgnoreCase))
                    return Catalog[i];
            return null;
        }

        /// <summary>
        /// Returns null when no hunt is active or custom data is missing.
        /// </summary>
        public static string GetActiveBountyId(Player player) { if (player == null || player.m_customData == null) return null; string value; return player.m_customData.TryGetValue(KeyActiveBounty, out value) ? value : null; }
        public static bool WasDefeated(Player player, GuildBountyDefinition def) { return player != null && def != null && player.m_customData != null && player.m_customData.ContainsKey(def.DefeatedKey); }
        /// <summary>
        /// Missing, unparsable or non-positive entries all read as 0.
        /// </summary>
        public static int PendingGold(Player player, GuildBountyDefinition def) { string value; return player != null && def != null && player.m_customData != null && player.m_customData.TryGetValue(def.PendingGoldKey, out value) ? GuildBountyRewardRules.ReadPending(value) : 0; }
        public static bool TryClaimGold(Player player, string bountyId)
        {
            GuildBountyDefinition def = GetBountyById(bountyId);
            // Only the local, owning, living player can collect.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || def == null) return false;
            int owed = PendingGold(player, def); if (owed <= 0) return false;
            Inventory inventory = player.GetInventory();
            UnityEngine.GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            string name = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            // Nothing is added unless the whole pending amount fits.
            if (inventory == null || string.IsNullOrEmpty(name) || !inventory.CanAddItem(prefab, owed)) return false;
            int before = inventory.CountItems(name);
            // The finally block rewrites the pending record from the coins actually added, so a
            // partial add or an exception still keeps the unpaid rest; owed 140 with 10 before and
            // 60 after stores 90.
            try { inventory.AddItem(prefab, owed); }
            finally
            {
                int remaining = GuildBountyRewardRules.Remaining(owed, before, inventory.CountItems(name));
                // When nothing remains, the key is removed rather than stored as 0.
                if (remaining == 0) player.m_customData.Remove(def.PendingGoldKey);
                else player.m_customData[def.PendingGoldKey] = remaining.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // True only when no positive pending amount is left.
            return PendingGold(player, def) == 0;
        }

        public static bool CanHunt(Player player, GuildBountyDefinition def, int playerRank)
        {
            // A player one rank below the requirement may still hunt, so rank 2 can take a rank 3
            // bounty.
            return player != null && def != null && playerRank + 1 >= def.RequiredRank;
        }

        public static bool AcceptBounty(Player player, string bountyId, int playerRank)
        {
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || !PRIRONOR.Guild.World.GuildServiceAccess.IsRegistered(player)) return false;
            // Only one bounty can be active at a time.
            if (!string.IsNullOrEmpty(GetActiveBountyId(player))) return false;
            int currentRank; bool ascended; System.Collections.Generic.List<GuildMissionContract> contracts;
            // If the saved contract data cannot be loaded, the bounty is refused.
            if (!GuildMissionContractPersistence.TryLoad((System.Collections.Generic.IDictionary<string, string>)player.m_customData, out contracts, out currentRank, out ascended)) return false;
            // The caller's rank argument is replaced by the rank derived from the stored contracts
            // and ascent state.
            playerRank = PRIRONOR.Guild.Runtime.GuildAscent.Rank(player, currentRank, ascended);
            GuildBountyDefinition def = GetBountyById(bountyId); if (def == null) return false;
            // Checks run in order: already defeated, unpaid gold, then rank, each with its own
            // notice.
            if (WasDefeated(player, def)) { player.Message(MessageHud.MessageType.Center, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_closed")); return false; }
            if (PendingGold(player, def) > 0) { player.Message(MessageHud.MessageType.Center, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_collect_first")); return false; }
            if (!CanHunt(player, def, playerRank)) { player.Message(MessageHud.MessageType.Center, PRIRONOR.Guild.Localization.Tr.Get("guild_rank_too_low")); return false; }
            // On failure the out string is shown as the reason; on success it is inserted into the
            // chat clue line.
            string biome; if (!GuildBountyHunt.StartHunt(player, def, out biome)) { player.Message(MessageHud.MessageType.Center, biome); return false; }
            // The active id is written only after the hunt starts, so a failed start leaves no
            // active bounty.
            player.m_customData[KeyActiveBounty] = def.Id;
            player.Message(MessageHud.MessageType.Center, string.Format(System.Globalization.CultureInfo.InvariantCulture, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_accepted"), PRIRONOR.Guild.Localization.Tr.Get(def.NameKey), PRIRONOR.Guild.Localization.Tr.Get(def.BiomeNameKey), def.GoldReward));
            ((Terminal)Chat.instance)?.AddString(string.Format(System.Globalization.CultureInfo.InvariantCulture, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_chat_clues"), biome));
            return true;
        }

        internal static bool AbandonBounty(Player player, string bountyId)
        {
            // The id must match the active one, ignoring case; the hunt is ended before the key is
            // removed.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || string.IsNullOrEmpty(bountyId) || !string.Equals(GetActiveBountyId(player), bountyId, StringComparison.OrdinalIgnoreCase)) return false;
            GuildBountyHunt.EndHunt(player); player.m_customData.Remove(KeyActiveBounty); return true;
        }

        /// <summary>
        /// Only checks that the id is in the catalog, not that it is the active bounty.
        /// </summary>
        public static bool TrackBounty(Player player, string bountyId) { if (player == null || GetBountyById(bountyId) == null) return false; GuildBountyHunt.ShowOnMap(player); return true; }

        public static void OnPrefabDefeated(Player player, string prefab)
        {
            if (player == null || string.IsNullOrEmpty(prefab)) return;
            string active = GetActiveBountyId(player); if (string.IsNullOrEmpty(active)) return;
            GuildBountyDefinition def = GetBountyById(active);
            if (def != null && string.Equals(def.PrefabName, prefab, StringComparison.OrdinalIgnoreCase)) OnOutlawDefeated(player, def);
        }

        public static void OnOutlawDefeated(Player player, GuildBountyDefinition def)
        {
            // Once the active key is removed below, a repeated call for the same bounty stops at
            // this check, so the reward is granted once.
            if (player == null || def == null || player != Player.m_localPlayer || !player.IsOwner() || !string.Equals(GetActiveBountyId(player), def.Id, StringComparison.OrdinalIgnoreCase)) return;
            player.m_customData.Remove(KeyActiveBounty);
            player.m_customData[def.DefeatedKey] = "1";
            GuildBountyHunt.EndHunt(player);
            // Pending gold is written before the payment attempt, so coins that do not fit remain
            // claimable later.
            if (def.GoldReward > 0) player.m_customData[def.PendingGoldKey] = def.GoldReward.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A zero reward counts as paid without touching the inventory.
            bool paid = def.GoldReward <= 0 || TryClaimGold(player, def.Id);
            // Standing points are granted whether or not the gold was paid.
            if (PRIRONOR.Guild.Kernel.MTGuildPlugin.Current != null) PRIRONOR.Guild.Kernel.MTGuildPlugin.Current.AddStandingPoints(player, def.PointsReward, GuildHistoryKind.Hunt, def.Id);
            string name = PRIRONOR.Guild.Localization.Tr.Get(def.NameKey);
            // When payment falls short, the notice shows the amount still pending instead, and no
            // chat line is posted.
            if (paid) player.Message(MessageHud.MessageType.Center, string.Format(System.Globalization.CultureInfo.InvariantCulture, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_defeated"), name, def.GoldReward, def.PointsReward));
            else player.Message(MessageHud.MessageType.Center, string.Format(System.Globalization.CultureInfo.InvariantCulture, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_chat_pending"), name, PendingGold(player, def)));
            if (paid) ((Terminal)Chat.instance)?.AddString(string.Format(System.Globalization.CultureInfo.InvariantCulture, PRIRONOR.Guild.Localization.Tr.Get("guild_bounty_chat_defeated"), name, player.GetPlayerName(), def.GoldReward));
        }

        public static void RegisterPrefabs(BepInEx.Logging.ManualLogSource logger)
        {
            for (int i = 0; i < Catalog.Count; i++)
                RegisterSingleBounty(Catalog[i], logger);
        }

        /// <summary>
        /// Builds a CustomCreature from a Draugr base and applies humanoid body visuals from the
        /// foundation plugin. Then it sets the name, health, boss flag, speeds and weapon before
        /// registering the creature.
        /// </summary>
        private static void RegisterSingleBounty(GuildBountyDefinition def, BepInEx.Logging.ManualLogSource logger)
        {
            // Bounties requiring rank 5 or more use the elite base.
            string baseDraugr = def.RequiredRank >= 5 ? "Draugr_Elite" : "Draugr";
            // A missing base prefab skips only this bounty, with a warning.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(baseDraugr) == null) { logger?.LogWarning("[GuildBounty] Base prefab '" + baseDraugr + "' not found for " + def.PrefabName + "."); return; }

            var config = new Jotunn.Configs.CreatureConfig
            {
                Name = PRIRONOR.Guild.Localization.Tr.Token(def.NameKey),
                Faction = Character.Faction.Boss,
                Group = "ForajidosGremio"
            };
            // The creature joins the Boss faction and the group named in the config.
            var creature = new Jotunn.Entities.CustomCreature(def.PrefabName, baseDraugr, config);
            var prefab = creature.Prefab;
            if (prefab == null) return;
            Foundation.Public.Npc.INpcHumanoidVisualService visuals;
            // Failure here throws, which stops RegisterPrefabs before the remaining catalog
            // entries.
            if (!Foundation.Kernel.MTFoundationPlugin.TryGetNpcHumanoidVisuals(out visuals) || !visuals.ApplyHumanBody(prefab))
                throw new InvalidOperationException("Could not prepare humanoid presentation for " + def.PrefabName);

            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = PRIRONOR.Guild.Localization.Tr.Token(def.NameKey);
                humanoid.m_health = def.BaseHealth;
                humanoid.m_boss = true;
                humanoid.m_speed = 5.2f;
                humanoid.m_runSpeed = 9.5f;
                // An unknown weapon prefab falls back to SwordIron; if neither exists, the base
                // prefab's items are kept.
                var weapon = Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.WeaponPrefab)
                             ?? Jotunn.Managers.PrefabManager.Instance.GetPrefab("SwordIron");
                if (weapon != null)
                {
                    humanoid.m_defaultItems = new UnityEngine.GameObject[] { weapon };
                    humanoid.m_randomWeapon = new UnityEngine.GameObject[] { weapon };
                }
            }

            // Ensure GuildBandit component is present
            if (prefab.GetComponent<PRIRONOR.Guild.Encounters.GuildBandit>() == null)
                prefab.AddComponent<PRIRONOR.Guild.Encounters.GuildBandit>();

            Jotunn.Managers.CreatureManager.Instance.AddCreature(creature);
            logger?.LogInfo("[PRIRONOR.Guild] Registered bounty outlaw '" + def.PrefabName + "' (" + def.Id + ").");
        }
    }
    internal static class GuildBountyRewardRules
    {
        internal static int ReadPending(string raw)
        {
            int value;
            // Non-numeric or non-positive text reads as 0.
            return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0 ? value : 0;
        }
        internal static int Remaining(int owed, int before, int after)
        {
            if (owed <= 0) return 0;
            // Only an increase in coins counts, computed in long to avoid overflow; coins added
            // beyond the owed amount cannot make the result negative, so owed 140 with 200 added
            // returns 0.
            long added = Math.Max(0L, (long)after - before);
            return (int)Math.Max(0L, owed - Math.Min((long)owed, added));
        }
    }
}
