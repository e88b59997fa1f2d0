/*
 * Stores at most one guild expedition per player as a single string under a fixed key. The string
 * is "GEX1|" followed by six pipe-separated fields: the three identifiers as Base64 of their UTF-8
 * bytes, X and Z in round-trip float form, and the state as an integer, all in invariant culture.
 * TryRead and TryWrite both apply GuildExpeditionRules.IsValid and the 1024-character limit.
 * TryClear re-reads the stored expedition and removes the key only when its id matches and it is
 * Resolved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Guild.Missions
{
    internal static class GuildExpeditionPersistence
    {
        internal const string SaveKey = "PRIRONOR.Guild.v2.Expedition";
        internal const int MaximumPayloadLength = 1024;
        private const string Prefix = "GEX1|";

        internal static bool TryRead(IDictionary<string, string> playerData, out GuildExpedition expedition)
        {
            expedition = null;
            if (playerData == null) return false;
            // A missing key is success with a null expedition, meaning none is active; false means
            // no dictionary or an unusable entry.
            if (!playerData.TryGetValue(SaveKey, out string payload)) return true;
            if (string.IsNullOrEmpty(payload) || payload.Length > MaximumPayloadLength || !payload.StartsWith(Prefix, StringComparison.Ordinal)) return false;

            string[] fields = payload.Substring(Prefix.Length).Split('|');
            // Base64 output never contains '|', so a well-formed payload splits into exactly six
            // fields.
            if (fields.Length != 6) return false;
            if (!TryDecode(fields[0], out string id) || !TryDecode(fields[1], out string worldId) || !TryDecode(fields[2], out string locationId) ||
                !float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
                !int.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawState)) return false;

            // The state integer is cast without a range check; IsValid on the next line rejects
            // values outside Accepted to Resolved.
            var result = new GuildExpedition(id, worldId, locationId, x, z, (GuildExpeditionState)rawState);
            if (!GuildExpeditionRules.IsValid(result)) return false;
            expedition = result;
            return true;
        }

        internal static bool TryWrite(IDictionary<string, string> playerData, GuildExpedition expedition)
        {
            if (playerData == null || !GuildExpeditionRules.IsValid(expedition)) return false;
            string payload = Prefix
                + Encode(expedition.Id) + "|"
                + Encode(expedition.WorldId) + "|"
                + Encode(expedition.LocationId) + "|"
                + expedition.X.ToString("R", CultureInfo.InvariantCulture) + "|"
                + expedition.Z.ToString("R", CultureInfo.InvariantCulture) + "|"
                + ((int)expedition.State).ToString(CultureInfo.InvariantCulture);
            // Length is checked after encoding because Base64 grows the ids: a 64-character ASCII
            // id becomes 88 characters.
            if (payload.Length > MaximumPayloadLength) return false;
            playerData[SaveKey] = payload;
            return true;
        }

        internal static bool TryClear(IDictionary<string, string> playerData, string expeditionId)
        {
            // Clearing needs a readable stored expedition with the same id, compared ordinally, in
            // the Resolved state; a missing key reads as null and fails as well.
            if (playerData == null || string.IsNullOrWhiteSpace(expeditionId) || !TryRead(playerData, out GuildExpedition current) ||
                current == null || !string.Equals(current.Id, expeditionId, StringComparison.Ordinal) || current.State != GuildExpeditionState.Resolved) return false;
            playerData.Remove(SaveKey);
            return true;
        }

        private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        private static bool TryDecode(string value, out string decoded)
        {
            decoded = string.Empty;
            try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value)); return true; }
            catch (FormatException) { return false; }
        }
    }
}
