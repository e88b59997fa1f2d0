/*
 * Defines an immutable expedition record and the states it moves through. An expedition starts
 * Accepted, becomes Found once both the player and the reported location are near its stored
 * point, and then becomes Resolved. Each transition returns a new record instead of changing the
 * old one. Every method first checks its input with IsValid, which requires non-blank ids within
 * their length limits, finite coordinates and a state inside the defined range. CanAccept allows a
 * new expedition only when none is active or the current one is Resolved.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    internal enum GuildExpeditionState
    {
        Accepted = 1,
        Found = 2,
        Resolved = 3
    }

    internal sealed class GuildExpedition
    {
        internal string Id { get; }
        internal string WorldId { get; }
        internal string LocationId { get; }
        internal float X { get; }
        internal float Z { get; }
        internal GuildExpeditionState State { get; }

        /// <summary>
        /// Null ids become empty strings, which IsValid then rejects as blank.
        /// </summary>
        internal GuildExpedition(string id, string worldId, string locationId, float x, float z, GuildExpeditionState state)
        {
            Id = id ?? string.Empty;
            WorldId = worldId ?? string.Empty;
            LocationId = locationId ?? string.Empty;
            X = x;
            Z = z;
            State = state;
        }
    }

    internal static class GuildExpeditionRules
    {
        internal const int MaximumIdLength = 64;
        internal const int MaximumWorldIdLength = 64;
        internal const int MaximumLocationIdLength = 128;
        internal const float DiscoveryRadius = 90f;

        internal static bool IsValid(GuildExpedition expedition)
        {
            return expedition != null
                && !string.IsNullOrWhiteSpace(expedition.Id) && expedition.Id.Length <= MaximumIdLength
                && !string.IsNullOrWhiteSpace(expedition.WorldId) && expedition.WorldId.Length <= MaximumWorldIdLength
                && !string.IsNullOrWhiteSpace(expedition.LocationId) && expedition.LocationId.Length <= MaximumLocationIdLength
                && IsFinite(expedition.X) && IsFinite(expedition.Z)
                && expedition.State >= GuildExpeditionState.Accepted && expedition.State <= GuildExpeditionState.Resolved;
        }

        internal static bool CanAccept(GuildExpedition activeExpedition)
        {
            // A non-null record that fails IsValid also blocks a new expedition.
            return activeExpedition == null || (IsValid(activeExpedition) && activeExpedition.State == GuildExpeditionState.Resolved);
        }

        internal static bool TryRecordDiscovery(GuildExpedition expedition, string worldId, string locationId, float playerX, float playerZ, float locationX, float locationZ, out GuildExpedition found)
        {
            found = null;
            // World and location ids must match exactly and case-sensitively, and only an Accepted
            // expedition can be found.
            if (!IsValid(expedition) || expedition.State != GuildExpeditionState.Accepted
                || !string.Equals(expedition.WorldId, worldId, StringComparison.Ordinal)
                || !string.Equals(expedition.LocationId, locationId, StringComparison.Ordinal)
                || !IsFinite(playerX) || !IsFinite(playerZ) || !IsFinite(locationX) || !IsFinite(locationZ)) return false;
            float playerDeltaX = playerX - expedition.X;
            float playerDeltaZ = playerZ - expedition.Z;
            float locationDeltaX = locationX - expedition.X;
            float locationDeltaZ = locationZ - expedition.Z;
            const float radiusSquared = DiscoveryRadius * DiscoveryRadius;
            // Both the player and the reported location must lie within 90 units of the stored
            // point, compared by squared distance over X and Z only. Offsets of 60 and 60 give
            // 7200, within 8100, so they pass; offsets of 70 and 60 give 8500 and fail.
            if (playerDeltaX * playerDeltaX + playerDeltaZ * playerDeltaZ > radiusSquared || locationDeltaX * locationDeltaX + locationDeltaZ * locationDeltaZ > radiusSquared) return false;
            found = new GuildExpedition(expedition.Id, expedition.WorldId, expedition.LocationId, expedition.X, expedition.Z, GuildExpeditionState.Found);
            return true;
        }

        internal static bool TryResolve(GuildExpedition expedition, out GuildExpedition resolved)
        {
            resolved = null;
            // Only a Found expedition resolves, so a Resolved one cannot be resolved twice.
            if (!IsValid(expedition) || expedition.State != GuildExpeditionState.Found) return false;
            resolved = new GuildExpedition(expedition.Id, expedition.WorldId, expedition.LocationId, expedition.X, expedition.Z, GuildExpeditionState.Resolved);
            return true;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
