/*
 * Polls every 5 seconds and spawns the Badigadi once per world, 22 m in front of the local player.
 * Each poll checks, in order, that the world key is unset, the configured boss key is set and
 * PowerProgress allows it. It then checks that the player stands in Mountain or Mistlands and that
 * a random roll passes. The world key is set at the moment of the spawn, which ends all later
 * attempts.
 */
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// The once-per-world appearance near the local player, once the required boss is down.
    /// </summary>
    public sealed class BadigadiEncounters : MonoBehaviour
    {
        /// <summary>
        /// A global key that marks that he has already appeared in this world.
        /// </summary>
        private const string WorldKey = "mt_badigadi_aparecido";
        private const float Interval = 5f;
        private const float Distance = 22f;
        private const Heightmap.Biome Biomes = Heightmap.Biome.Mountain | Heightmap.Biome.Mistlands;

        /// <summary>
        /// Starts at zero, so the first Update checks at once.
        /// </summary>
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            // The next check is scheduled before any test, so a failed test also waits 5 s. If the
            // configured chance were 0.1, a player in his lands would see him after about 50 s on
            // average.
            _next = Time.time + Interval;

            Player player = Player.m_localPlayer;
            ZoneSystem zone = ZoneSystem.instance;
            if (player == null || player.IsDead() || zone == null || ZNetScene.instance == null) return;
            if (zone.GetGlobalKey(WorldKey)) return;              // Already here, once and forever.

            if (!zone.GetGlobalKey(SevenPowersConfig.BadigadiRequiredBoss)) return;

            if (!PowerProgress.MayAppear(3)) return;

            // His lands only.
            if ((Heightmap.FindBiome(player.transform.position) & Biomes) == 0) return;

            // Random.value falls between 0 and 1, so a chance of 0 never spawns him.
            if (Random.value >= SevenPowersConfig.BadigadiEncounterChance) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(BadigadiCreature.PrefabName);
            if (prefab == null) return;

            // When no solid ground height is found, he spawns at the player's own height.
            Vector3 position = player.transform.position + player.transform.forward * Distance;
            if (zone.GetSolidHeight(position, out float height)) position.y = height + 0.2f;
            // The direction is flattened so he faces the player level. When they stand almost on
            // the same spot, he spawns with no rotation.
            Vector3 toward = player.transform.position - position;
            toward.y = 0f;
            Object.Instantiate(prefab, position, toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : Quaternion.identity);
            // Set at the spawn, not on his first death.
            zone.SetGlobalKey(WorldKey);
            // Only the local player receives the centered announcement.
            player.Message(MessageHud.MessageType.Center, Tr.Get("badigadi_appears"));
        }
    }
}
