/*
 * Every five seconds, decides for the local player whether one of a fixed list of power characters
 * should appear, and spawns at most one per check in front of the player. Each definition is gated
 * by its world global key, by Ranking.PowerProgress.MayAppear for its rank and by an optional
 * required-boss key. It then fires either at night near a loaded monument or on a random roll
 * while the player stands in one of its biomes. Spawning sets the global key, so that definition
 * is skipped while the key stays set.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    internal sealed class PowerEncounters : MonoBehaviour
    {
        private const float Interval = 5f;
        private const float SpawnDistance = 22f;
        private float _nextCheck;

        /// <summary>
        /// Biomes is a flag mask: the player's biome matches when it shares any bit with it. An
        /// empty RequiredBoss turns the boss gate off.
        /// </summary>
        private struct PowerEncounterDef
        {
            public readonly int Rank;
            public readonly string Prefab;
            public readonly string WorldKey;
            public readonly Heightmap.Biome Biomes;
            public readonly string RequiredBoss;
            public readonly float Chance;
            public readonly string AppearKey;

            public PowerEncounterDef(int rank, string prefab, string worldKey, Heightmap.Biome biomes, string boss, float chance, string appearKey)
            { Rank = rank; Prefab = prefab; WorldKey = worldKey; Biomes = biomes; RequiredBoss = boss; Chance = chance; AppearKey = appearKey; }
        }

        /// <summary>
        /// A new array is built on every call, so chances and required bosses come from the
        /// configuration's current values at each check. Order matters because the loop spawns only
        /// the first entry that qualifies.
        /// </summary>
        private static PowerEncounterDef[] GetEncounters() => new[]
        {
            new PowerEncounterDef(1, "MT_TechniqueGod", "mt_technique_god_aparecido", Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth, SevenPowersConfig.TechniqueGodRequiredBoss, SevenPowersConfig.TechniqueGodEncounterChance, "technique_god_appears"),
            new PowerEncounterDef(4, "MT_DemonGod", "mt_demon_god_aparecido", Heightmap.Biome.Plains | Heightmap.Biome.Mistlands, SevenPowersConfig.DemonGodRequiredBoss, SevenPowersConfig.DemonGodEncounterChance, "demon_god_appears"),
            new PowerEncounterDef(5, "MT_DeathGod", "mt_death_god_aparecido", Heightmap.Biome.Swamp | Heightmap.Biome.Mistlands, SevenPowersConfig.DeathGodRequiredBoss, SevenPowersConfig.DeathGodEncounterChance, "death_god_appears"),
            new PowerEncounterDef(6, "MT_SwordGod", "mt_sword_god_aparecido", Heightmap.Biome.Mountain, SevenPowersConfig.SwordGodRequiredBoss, SevenPowersConfig.SwordGodEncounterChance, "sword_god_appears"),
            new PowerEncounterDef(7, "MT_Kalman", "mt_kalman_aparecido", Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, SevenPowersConfig.KalmanRequiredBoss, SevenPowersConfig.KalmanEncounterChance, "kalman_appears")
        };

        private void Update()
        {
            // _nextCheck starts at 0, so the first check runs on the first frame. It is advanced
            // before the player checks, so a missing or dead player still waits the full interval.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + Interval;
            var player = Player.m_localPlayer;
            var zones = ZoneSystem.instance;
            if (player == null || player.IsDead() || zones == null || ZNetScene.instance == null) return;
            var biome = Heightmap.FindBiome(player.transform.position);

            foreach (var encounter in GetEncounters())
            {
                // A set world key means this character already appeared; MayAppear adds the
                // rank-based gate.
                if (zones.GetGlobalKey(encounter.WorldKey) || !Ranking.PowerProgress.MayAppear(encounter.Rank)) continue;
                if (!string.IsNullOrEmpty(encounter.RequiredBoss) && !zones.GetGlobalKey(encounter.RequiredBoss)) continue;
                // Night near a monument skips both the biome test and the random roll. For
                // example, a Chance of 0.003 gives a 0.3% chance on each 5 s check in a matching
                // biome.
                bool night = EnvMan.IsNight() && NearMonument(player.transform.position);
                bool roll = (biome & encounter.Biomes) != 0 && Random.value < encounter.Chance;
                if (!night && !roll) continue;
                var prefab = ZNetScene.instance.GetPrefab(encounter.Prefab);
                if (prefab == null) continue;
                // The spawn point is 22 m ahead along the player's facing. When a solid height is
                // found, it is lifted 0.2 m above that surface; otherwise the player's own height
                // is kept.
                var at = player.transform.position + player.transform.forward * SpawnDistance;
                if (zones.GetSolidHeight(at, out float height, 1000)) at.y = height + 0.2f;
                // The facing is flattened to horizontal. Below 0.1 m of horizontal distance,
                // LookRotation would get a near-zero vector, so identity is used instead.
                var toward = player.transform.position - at;
                toward.y = 0f;
                Instantiate(prefab, at, toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : Quaternion.identity);
                // Setting the key only after Instantiate means a missing prefab never marks the
                // character as met.
                zones.SetGlobalKey(encounter.WorldKey);
                player.Message(MessageHud.MessageType.Center, Localization.Tr.Get(encounter.AppearKey), 0, null);
                // break limits each check to a single spawn, even when several definitions
                // qualify.
                break;
            }
        }

        /// <summary>Kas mängija on mõne laaditud monumendi 25 m raadiuses.</summary>
        private static bool NearMonument(Vector3 pos)
        {
            // Comparing squared distances against 625 avoids a square root. Null entries in the
            // loaded list are skipped.
            var monuments = Monument.PowersMonument.Loaded;
            for (int i = 0; i < monuments.Count; i++)
            {
                var monument = monuments[i];
                if (monument != null && (monument.transform.position - pos).sqrMagnitude < 25f * 25f) return true;
            }
            return false;
        }
    }
}
