/*
 * Binds the shared power snapshot to one key and a 160-unit radius, so guild encounters publish
 * and look up power under the same key; also declares an empty status effect type.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Shared.Progression;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>Denormalized progression snapshot for deterministic clients and headless servers.</summary>
    internal static class GuildEncounterPower
    {
        internal const string SnapshotKey = "mt_guild_encounter_power";
        internal const float Radius = 160f;
        /// <summary>
        /// Reads entries published under SnapshotKey within Radius of the point.
        /// </summary>
        internal static float Near(Vector3 point) => PowerSnapshot.Near(point, Radius, SnapshotKey);
        internal static void Publish(Player player) => PowerSnapshot.Publish(player, SnapshotKey);
        internal static float Own(Player player) => PowerSnapshot.Own(player);
    }

    /// <summary>Status effect that marks a bandit.</summary>
    internal sealed class BanditEffectMarker : StatusEffect
    {
        public BanditEffectMarker()
        {
        }
    }
}
