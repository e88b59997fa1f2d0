/*
 * Holds the local player's single expedition and moves it through accept, discovery and resolve.
 * Each step reads the current expedition through the cache in Get and asks GuildExpeditionRules
 * for the next one. It then passes the result to Save, which writes custom data and saves the
 * player profile. On any failure Save puts back both the earlier payload and the earlier cached
 * value. All three steps share the cache, which is keyed by player ID.
 */
using System;
using System.Globalization;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Persistence;
using PRIRONOR.Guild.News;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    /// <summary>
    /// Commits one expedition update immediately after the expedition rules accept it; a rejected save leaves the
    /// visible state unchanged.
    /// </summary>
    internal sealed class GuildExpeditionService
    {
        private readonly GuildMembershipStore _membership = new GuildMembershipStore();
        private long _cachedPlayerId;
        /// <summary>
        /// Kept separate from the ID so that a null expedition read for a player stays cached.
        /// </summary>
        private bool _hasCachedPlayer;
        private GuildExpedition _cachedExpedition;

        internal void ResetCache()
        {
            _cachedPlayerId = 0L;
            _hasCachedPlayer = false;
            _cachedExpedition = null;
        }

        internal GuildExpedition Get(Player player)
        {
            // Returns null for anyone except the owned local player with custom data.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.m_customData == null) return null;
            long id = player.GetPlayerID();
            // The cache is bound to the player and is refreshed by ResetCache() and every commit.
            if (!_hasCachedPlayer || id != _cachedPlayerId)
            {
                _cachedPlayerId = id;
                _hasCachedPlayer = true;
                // A failed read caches null, and it is not retried until the player ID changes or
                // ResetCache runs.
                if (!GuildExpeditionPersistence.TryRead(player.m_customData, out _cachedExpedition)) _cachedExpedition = null;
            }
            return _cachedExpedition;
        }

        internal bool TryAccept(Player player, string worldId, string locationId, Vector3 position, out GuildExpedition expedition)
        {
            expedition = null;
            GuildExpedition current = Get(player);
            // Rejects non-members, blank IDs, NaN or infinite x or z, and any case where the rules
            // refuse a new expedition given the current one.
            if (!_membership.IsEnrolled(player) || string.IsNullOrWhiteSpace(worldId) || string.IsNullOrWhiteSpace(locationId)
                || !IsFinite(position.x) || !IsFinite(position.z) || !GuildExpeditionRules.CanAccept(current)) return false;
            // The "N" format gives 32 hex digits without hyphens.
            var next = new GuildExpedition(System.Guid.NewGuid().ToString("N"), worldId, locationId, position.x, position.z, GuildExpeditionState.Accepted);
            if (!Save(player, next)) return false;
            expedition = next;
            return true;
        }

        internal bool TryRecordDiscovery()
        {
            Player player = Player.m_localPlayer;
            GuildExpedition current = Get(player);
            long worldId;
            // Get returns non-null only for the local player, so player is non-null by the time
            // IsDead runs.
            if (current == null || current.State != GuildExpeditionState.Accepted || player.IsDead()
                || ZNet.instance == null || !long.TryParse(current.WorldId, NumberStyles.Integer, CultureInfo.InvariantCulture, out worldId)
                || worldId != ZNet.instance.GetWorldUID()) return false;
            Vector3 receiver = player.transform.position;
            Location location = Location.GetLocation(receiver, true);
            // With no location at the player's position there is nothing to record.
            if (location == null) return false;
            Vector3 loc = location.transform.position;
            // The rules judge from the player's and the location's x/z. News is posted only after
            // the new state is saved.
            if (!GuildExpeditionRules.TryRecordDiscovery(current, current.WorldId, current.LocationId, receiver.x, receiver.z, loc.x, loc.z, out GuildExpedition next) || !Save(player, next)) return false;
            string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(loc).ToString() : string.Empty;
            GuildNewsManager.RecordWorldNews(
                "circulo",
                biome,
                loc.x.ToString("0", CultureInfo.InvariantCulture) + ":" + loc.z.ToString("0", CultureInfo.InvariantCulture) + ":" + player.GetPlayerName());
            return true;
        }

        internal bool TryResolve(Player player, string worldId, out GuildExpedition resolved)
        {
            resolved = null;
            GuildExpedition current = Get(player);
            // Unlike discovery, the world ID here is compared as an ordinal string.
            if (current == null || !string.Equals(current.WorldId, worldId, StringComparison.Ordinal)
                || !GuildExpeditionRules.TryResolve(current, out GuildExpedition next) || !Save(player, next)) return false;
            resolved = next;
            return true;
        }

        private bool Save(Player player, GuildExpedition expedition)
        {
            GuildExpedition before;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.m_customData == null
                || !GuildExpeditionPersistence.TryRead(player.m_customData, out before)) return false;
            // The raw string is captured so that Restore can bring back either the old text or its
            // absence exactly.
            bool previousExists = player.m_customData.TryGetValue("PRIRONOR.Guild.v2.Expedition", out string previous);
            if (!GuildExpeditionPersistence.TryWrite(player.m_customData, expedition)) return false;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null) { Restore(player, previousExists, previous); return false; }
            // Counts as success only when profile.Save returns true, and only then points the
            // cache at the new expedition.
            try { profile.SavePlayerData(player); if (profile.Save()) { _cachedPlayerId = player.GetPlayerID(); _hasCachedPlayer = true; _cachedExpedition = expedition; return true; } }
            catch (Exception ex) { Debug.LogWarning("PRIRONOR Guild could not persist an expedition: " + ex.GetType().Name); }
            // On failure or an exception, the old payload is restored, the player data is saved
            // again so the profile holds it, and the cache is reset to 'before'.
            Restore(player, previousExists, previous);
            try { profile.SavePlayerData(player); }
            catch (Exception ex) { Debug.LogWarning("PRIRONOR Guild could not restore the expedition save: " + ex.GetType().Name); }
            _cachedExpedition = before;
            return false;
        }

        private static void Restore(Player player, bool hadPrevious, string previousPayload)
        {
            if (hadPrevious) player.m_customData["PRIRONOR.Guild.v2.Expedition"] = previousPayload;
            else player.m_customData.Remove("PRIRONOR.Guild.v2.Expedition");
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
