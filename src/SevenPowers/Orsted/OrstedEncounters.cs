/*
 * Decides, on the local client, when Orsted first shows up in a world. Every five seconds Update
 * checks that the local player is alive, that the world key set on his appearance is absent, that
 * the required boss key is set and that PowerProgress.MayAppear(2) allows it. The first passing
 * check only grants the rumor, stored on the player, and pins the nearest monolith site found by
 * scanning rings of cells. Later checks spawn him beside a loaded monument within 25 m at night,
 * or by a random roll ahead of the player in Mountain, Plains or Mistlands; spawning sets the
 * world key, so he appears once.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Monument;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Orsted's encounter system, enabled by the required boss: first a rumor, which also
    /// pins the nearest monolith site on the map. With the rumor in hand he may appear at
    /// night next to a monument, or by chance in the wilder biomes. Local-client spawn,
    /// one time per world.
    /// </summary>
    public sealed class OrstedEncounters : MonoBehaviour
    {
        private const string WorldKey = "mt_orsted_aparecido";
        private const string RumorKey = "mt_orsted_rumor";
        private const float Interval = 5f;
        private const float NearMonument = 25f;
        private const float RoadDistance = 22f;

        private const Heightmap.Biome RoadBiomes =
            Heightmap.Biome.Mountain | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            // The next check is scheduled before any early return, so a failing check is retried
            // no sooner than five seconds later.
            _next = Time.time + Interval;

            var player = Player.m_localPlayer;
            var zones = ZoneSystem.instance;
            if (player == null || player.IsDead() || zones == null || ZNetScene.instance == null ||
                zones.GetGlobalKey(WorldKey)) return;
            if (!zones.GetGlobalKey(SevenPowersConfig.RequiredBoss) ||
                !PowerProgress.MayAppear(2)) return;

            // The rumor tick returns at once, so an appearance comes at the earliest on the next
            // check.
            if (!player.m_customData.ContainsKey(RumorKey)) { Rumor(player); return; }

            if (EnvMan.IsNight() && NextToMonument(player, out var nearPost))
            {
                Appear(player, nearPost + new Vector3(3f, 0f, 3f));
                return;
            }

            // RoadBiomes is a flag mask and any overlap counts; the chance is rolled once per
            // five-second check, so it is a per-check probability.
            if ((Heightmap.FindBiome(player.transform.position) & RoadBiomes) != 0 &&
                Random.value < SevenPowersConfig.RoadEncounterChance)
            {
                Appear(player, player.transform.position + player.transform.forward * RoadDistance);
            }
        }

        private static void Rumor(Player player)
        {
            player.m_customData[RumorKey] = "1";
            player.Message(MessageHud.MessageType.Center, Tr.Get("orsted_rumor"));
            if (NearestMonumentCell(player.transform.position, out var site) && Minimap.instance != null)
                Minimap.instance.AddPin(site, Minimap.PinType.Icon3, Tr.Get("orsted_pin"), true, false);
        }

        /// <summary>
        /// The nearest monolith site in the rings of cells around [from], searched outwards
        /// up to three rings and stopping at the first ring that holds one. False when none
        /// is found.
        /// </summary>
        private static bool NearestMonumentCell(Vector3 from, out Vector3 site)
        {
            site = from;
            if (ZNet.instance == null) return false;
            var world = ZNet.instance.GetWorldUID();
            var cx = MonolithRules.CellOf(from.x);
            var cz = MonolithRules.CellOf(from.z);
            var best = float.MaxValue;
            // Stops after the first ring that yields a site; each ring rescans the inner cells
            // too, which only happens when those held nothing.
            for (var ring = 0; ring <= 3 && best == float.MaxValue; ring++)
            {
                for (var x = cx - ring; x <= cx + ring; x++)
                for (var z = cz - ring; z <= cz + ring; z++)
                {
                    if (!MonolithRules.HasMonolith(world, x, z)) continue;
                    MonolithRules.CellPoint(world, x, z, out var px, out var pz);
                    var point = new Vector3(px, 0f, pz);
                    var dist = (point - from).sqrMagnitude;
                    if (dist < best) { best = dist; site = point; }
                }
            }
            return best < float.MaxValue;
        }

        private static bool NextToMonument(Player player, out Vector3 site)
        {
            site = Vector3.zero;
            foreach (var mon in PowersMonument.Loaded)
            {
                if (mon == null) continue;
                if ((mon.transform.position - player.transform.position).sqrMagnitude >=
                    NearMonument * NearMonument) continue;
                site = mon.transform.position;
                return true;
            }
            return false;
        }

        private static void Appear(Player player, Vector3 site)
        {
            var prefab = ZNetScene.instance.GetPrefab(OrstedCreature.PrefabName);
            if (prefab == null) return;
            // Places the spawn 0.2 above the ground found there; if none is found it keeps the
            // given height, which for a monument site is the monument's own.
            if (ZoneSystem.instance.GetSolidHeight(site, out var ground, 1000)) site.y = ground + 0.2f;
            var toPlayer = player.transform.position - site;
            toPlayer.y = 0f;
            Object.Instantiate(prefab, site,
                toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity);
            ZoneSystem.instance.SetGlobalKey(WorldKey);
            player.Message(MessageHud.MessageType.Center, Tr.Get("orsted_appears"));
        }
    }
}
