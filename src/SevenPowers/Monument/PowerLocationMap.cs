/*
 * Request packs a serial, the world id and a rank into a 16-byte package. It passes the package
 * straight to ReceiveQuery on the host, or routes it to the server. ReceiveQuery validates and
 * throttles the query, then starts Locate. Locate scans ZDOs, may pick and spawn a site, and
 * answers with a 32-byte reply carrying a status. ReceiveReply accepts only a host reply that
 * matches the latest serial, rank and world, and passes it to MonumentWindow; the window then
 * calls ShowClue to add the map pin. The static request fields form client state, while _busy and
 * _last form server state. An enabled instance is needed on both sides, and BeginSession resets
 * both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument
{
    // Locator for the seat powers. A client asks the server for a rank; the server searches
    // the existing ZDOs of that rank's prefab and, when none is alive and the rank may appear,
    // places a new one beside a monolith within nine cells of the requester. The reply is shown
    // by the monument window and as a pin on the map.
    internal sealed class PowerLocationMap : MonoBehaviour
    {
        private const string QueryRpc = "MT_SevenPowers_Locate_v2";
        private const string ReplyRpc = "MT_SevenPowers_Located_v2";
        /// <summary>
        /// StoneReach bounds the monolith search in NearestStone. StoneRadius is the radius of the
        /// circle of candidate points around a monolith in CollectSites.
        /// </summary>
        private const float StoneReach = 700f;

        // A new seat is never placed closer than this to the requester.
        private const float MinSpawnDistance = 600f;
        private const float StoneRadius = 180f;
        /// <summary>
        /// These codes travel as an int in the reply and are interpreted by MonumentWindow.
        /// </summary>
        internal const int StatusNone = 0, StatusFound = 1, StatusSpawned = 2, StatusLocked = 3;

        /// <summary>
        /// Eight localization keys in 45-degree steps, starting at the +z axis and turning toward
        /// +x. They are indexed by Direction.
        /// </summary>
        private static readonly string[] Directions =
        {
            "dir_n", "dir_ne", "dir_e", "dir_se", "dir_s", "dir_sw", "dir_w", "dir_nw"
        };

        // Server truth
        private readonly HashSet<long> _busy = new HashSet<long>();
        /// <summary>
        /// _busy holds senders whose Locate is queued or running; their further queries are ignored
        /// until it ends. _last holds each sender's last accepted query time, used for throttling.
        /// </summary>
        private readonly Dictionary<long, float> _last = new Dictionary<long, float>();

        // The locators always refer to the newest request; stale replies are ignored.
        private static PowerLocationMap _instance;
        /// <summary>
        /// -100 puts the last request far in the past, so Pending starts false.
        /// </summary>
        private static float _requestedAt = -100f;
        /// <summary>
        /// _router remembers which ZRoutedRpc received the handlers, so a new RPC instance gets
        /// them registered again.
        /// </summary>
        private static ZRoutedRpc _router;
        /// <summary>
        /// _serial rises with each request and is echoed back by the server. A reply to an older
        /// request then fails the serial check.
        /// </summary>
        private static int _serial;
        private static Player _requester;
        private static long _world;
        private static int _rank;
        /// <summary>
        /// The flag is static, so every queued Locate coroutine sees the same value.
        /// </summary>
        private static bool _serverBusy;

        // Local presentation
        private Minimap _map;
        private readonly Dictionary<string, Minimap.PinData> _pins =
            new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// _map and _pinPlayer record which map and character own the pins. A different map or
        /// character makes ShowClue discard the old pins.
        /// </summary>
        private Player _pinPlayer;

        private void OnEnable()
        {
            _instance = this;
            Register();
        }

        private void OnDisable()
        {
            // Stopping coroutines mid-search would leave _serverBusy set, so it is reset here.
            // Otherwise later searches would wait indefinitely.
            StopAllCoroutines();
            _busy.Clear();
            _last.Clear();
            ClearPins();
            _serverBusy = false;
            if (_instance == this)
            {
                // Only the current instance clears the pending request and the static pointer. A
                // stale instance that is disabled later leaves a newer one intact.
                Cancel();
                _instance = null;
            }
        }

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Handlers are attached once per router instance.
            if (rpc == null || rpc == _router)
            {
                return;
            }

            _router = rpc;
            rpc.Register<ZPackage>(QueryRpc, ReceiveQuery);
            rpc.Register<ZPackage>(ReplyRpc, ReceiveReply);
        }
        internal static bool Pending
        {
            // A request blocks new ones briefly, and for up to fifteen seconds while its reply is awaited.
            get
            {
                // For example, 0.1 s after a request Pending is true even if the reply already
                // arrived. At 5 s it is true only while _requester is set, meaning no reply was
                // accepted yet. After 15 s a lost reply no longer blocks.
                return Time.unscaledTime - _requestedAt < 0.3f ||
                    _requester != null && Time.unscaledTime - _requestedAt < 15f;
            }
        }

        internal static void BeginSession()
        {
            Cancel();
            _requestedAt = -100f;
            _serverBusy = false;
            if (_instance != null)
            {
                _instance.StopAllCoroutines();
                _instance._busy.Clear();
                _instance._last.Clear();
                _instance.ClearPins();
            }
            Register();
        }
        internal static void Cancel()
        {
            _requester = null;
        }
        // The host answers its own request directly; clients route it to the server.
        internal static bool Request(int rank)
        {
            if (_instance == null || Player.m_localPlayer == null ||
                Minimap.instance == null || ZNet.instance == null ||
                !PowerRankingRules.IsValidRank(rank))
            {
                return false;
            }
            if (Pending)
            {
                // Returning true while a request is pending lets callers treat the click as
                // accepted without sending a second query.
                return true;
            }

            Register();
            if (_router == null)
            {
                return false;
            }

            _requester = Player.m_localPlayer;
            _world = ZNet.instance.GetWorldUID();
            _rank = rank;
            // The serial is incremented before it is written, so the package carries the new value
            // that ReceiveReply later checks.
            _serial++;
            _requestedAt = Time.unscaledTime;

            var request = new ZPackage();
            request.Write(_serial);
            request.Write(_world);
            request.Write(rank);
            if (ZNet.instance.IsServer())
            {
                // Rewinding lets ReceiveQuery read from the start, as if the package had arrived
                // over the network.
                request.SetPos(0);
                ReceiveQuery(ZNet.GetUID(), request);
            }
            else
            {
                _router.InvokeRoutedRPC(QueryRpc, request);
            }
            return true;
        }

        private static void ReceiveQuery(long sender, ZPackage package)
        {
            PowerLocationMap host = _instance;
            if (host == null || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null || package == null || package.Size() != 16 ||
                host._busy.Contains(sender))
            {
                return;
            }

            // Repeats from the same sender within 0.2 seconds are dropped.
            if (host._last.TryGetValue(sender, out float last) &&
                Time.unscaledTime - last < 0.2f)
            {
                return;
            }

            int serial = package.ReadInt();
            long world = package.ReadLong();
            int rank = package.ReadInt();
            if (world != ZNet.instance.GetWorldUID() || !PowerRankingRules.IsValidRank(rank))
            {
                return;
            }

            // Once 64 senders are tracked the throttle table is emptied, which keeps it bounded
            // but forgets their recent times.
            if (host._last.Count >= 64)
            {
                host._last.Clear();
            }
            host._last[sender] = Time.unscaledTime;
            // Running on this component ties the search to it, so disabling the component stops
            // every running search.
            host.StartCoroutine(host.Locate(sender, serial, world, rank));
        }

        private IEnumerator Locate(long sender, int serial, long world, int rank)
        {
            // The sender is marked before waiting, so its further queries are dropped while it
            // sits in the queue.
            _busy.Add(sender);
            // Only one search runs at a time; later requests wait their turn.
            while (_serverBusy)
            {
                yield return null;
            }
            _serverBusy = true;
            var matches = new List<ZDO>();
            ZDOMan manager = ZDOMan.instance;
            string prefab = PowerRankingRules.PrefabForRank(rank);
            int index = 0;
            // A rank with no prefab skips the scan and leaves matches empty.
            while (!string.IsNullOrEmpty(prefab) && Alive(manager, world))
            {
                // The iterative scan fills matches across frames through index and returns true
                // when it finishes. Yielding between calls spreads the work over frames.
                if (manager.GetAllZDOsWithPrefabIterative(prefab, matches, ref index))
                {
                    break;
                }
                yield return null;
            }
            // If the world or the ZDOMan changed meanwhile, the search ends without a reply but
            // still releases both flags.
            if (!Alive(manager, world))
            {
                _serverBusy = false;
                _busy.Remove(sender);
                yield break;
            }

            int status = StatusNone;
            Vector3 position = Vector3.zero;
            foreach (ZDO zdo in matches)
            {
                // Health defaults to 1 when unset, so a ZDO with no stored health counts as alive.
                // The first live match wins.
                if (zdo == null || !zdo.IsValid() ||
                    zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    continue;
                }
                position = zdo.GetPosition();
                status = StatusFound;
                break;
            }
            if (status == StatusNone)
            {
                // A rank that may not appear yet, or whose boss has not been met, is reported as locked.
                if (!PowerProgress.MayAppear(rank))
                {
                    status = StatusLocked;
                }
                else if (!PowerProgress.BossMet(rank))
                {
                    status = StatusLocked;
                }
                else
                {
                    // The host uses its local player's position. A remote sender uses its peer's
                    // m_refPos, and an unknown peer yields the origin.
                    Vector3 from = RequesterPosition(sender);
                    var sites = new List<Vector3>();
                    // Search outward ring by ring, up to nine cells, until a site is found.
                    for (int ring = 1; ring <= 9 && sites.Count == 0; ring++)
                    {
                        CollectSites(world, rank, from, ring, sites);
                        // Yielding once per ring caps the search at nine frames.
                        yield return null;
                    }
                    if (Alive(manager, world) && sites.Count > 0)
                    {
                        // One point is drawn at random from all candidates of the first ring that
                        // had any.
                        position = sites[UnityEngine.Random.Range(0, sites.Count)];
                        // A failed spawn leaves the status at StatusNone, while position still
                        // holds the chosen site.
                        if (Spawn(manager, prefab, position, rank))
                        {
                            status = StatusSpawned;
                        }
                    }
                }
            }
            // Both flags are released before replying, so the next queued search can start.
            _serverBusy = false;
            _busy.Remove(sender);
            if (!Alive(manager, world))
            {
                yield break;
            }

            var response = new ZPackage();
            response.Write(serial);
            response.Write(world);
            response.Write(rank);
            response.Write(status);
            response.Write(position);
            if (sender == ZNet.GetUID())
            {
                // The host's own request is answered locally in the same way, rewound before
                // reading.
                response.SetPos(0);
                ReceiveReply(sender, response);
            }
            else
            {
                // The reply is routed only to the peer that asked.
                _router.InvokeRoutedRPC(sender, ReplyRpc, response);
            }
        }

        private static bool Alive(ZDOMan manager, long world)
        {
            // The ZDOMan captured at the start must still be the current one and the world id
            // unchanged. After a world reload both checks fail.
            return manager != null && manager == ZDOMan.instance && ZNet.instance != null &&
                world == ZNet.instance.GetWorldUID();
        }

        private static Vector3 RequesterPosition(long sender)
        {
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                return Player.m_localPlayer.transform.position;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer == null ? Vector3.zero : peer.m_refPos;
        }

        private static void CollectSites(long world, int rank, Vector3 from, int ring,
            List<Vector3> sites)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null || ZoneSystem.instance == null)
            {
                return;
            }

            Heightmap.Biome biomes = PowerProgress.Biomes(rank);
            float water = ZoneSystem.instance.m_waterLevel;
            // Ring r covers exactly the cells whose larger axis offset from the requester's cell
            // equals r.
            int cellX = MonolithRules.CellOf(from.x);
            int cellZ = MonolithRules.CellOf(from.z);
            for (int dx = cellX - ring; dx <= cellX + ring; dx++)
            {
                for (int dz = cellZ - ring; dz <= cellZ + ring; dz++)
                {
                    // Consider only the new perimeter of the ring already examined.
                    if (Mathf.Max(Mathf.Abs(dx - cellX), Mathf.Abs(dz - cellZ)) != ring ||
                        !MonolithRules.HasMonolith(world, dx, dz))
                    {
                        continue;
                    }

                    // cellX2 and cellZ2 are the monolith's world x and z within that cell.
                    MonolithRules.CellPoint(world, dx, dz, out float cellX2, out float cellZ2);
                    for (int p = 0; p < 12; p++)
                    {
                        // Twelve candidate points on a circle around the monolith.
                        float angle = p * Mathf.PI / 6.0f;
                        float x = cellX2 + Mathf.Sin(angle) * StoneRadius;
                        float z = cellZ2 + Mathf.Cos(angle) * StoneRadius;
                        // Skip points too close to the requester or outside the rank's biomes.
                        if (Vector2.Distance(new Vector2(x, z), new Vector2(from.x, from.z)) <
                                MinSpawnDistance ||
                            (generator.GetBiome(x, z) & biomes) == 0)
                        {
                            continue;
                        }
                        float y = generator.GetHeight(x, z);
                        // Candidates less than 1.5 above the water level are rejected, and the
                        // seat is placed 0.5 above the terrain.
                        if (y < water + 1.5f)
                        {
                            continue;
                        }
                        var position = new Vector3(x, y + 0.5f, z);
                        if (Location.IsInsideNoBuildLocation(position))
                        {
                            continue;
                        }
                        sites.Add(position);
                    }
                }
            }
        }

        private static bool Spawn(ZDOMan manager, string prefab, Vector3 position, int rank)
        {
            int hash = prefab.GetStableHashCode();
            // An unknown prefab creates nothing, returns false and sets no global key.
            if (ZNetScene.instance?.GetPrefab(prefab) == null)
            {
                return false;
            }

            ZDO zdo = manager.CreateNewZDO(position, hash);
            // A persistent ZDO is saved with the world. It gets the prefab hash and a random yaw.
            zdo.Persistent = true;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f));
            // Placing a seat also sets this rank's appeared key as a world global key.
            string appeared = PowerRankingRules.AppearedKey(rank);
            if (!string.IsNullOrEmpty(appeared) && ZoneSystem.instance != null)
            {
                ZoneSystem.instance.SetGlobalKey(appeared);
            }
            Debug.Log("[PRIRONOR.SevenPowers] Seat " + rank + " power placed at " + position);
            return true;
        }

        private static void ReceiveReply(long sender, ZPackage package)
        {
            if (_instance == null || ZNet.instance == null || package == null ||
                package.Size() != 32)
            {
                return;
            }
            // On the host the only valid sender is the host itself. On a client it must be the
            // server peer's id, and replies from any other peer are ignored.
            bool fromHost = ZNet.instance.IsServer()
                ? sender == ZNet.GetUID()
                : ZNet.instance.GetServerPeer()?.m_uid == sender;
            if (!fromHost)
            {
                return;
            }

            int serial = package.ReadInt();
            long world = package.ReadLong();
            int rank = package.ReadInt();
            int status = package.ReadInt();
            Vector3 position = package.ReadVector3();
            // The reply must come while the same local player is alive, and must match the latest
            // serial, rank and world. Cancel then clears _requester so the wait ends.
            if (_requester == null || _requester != Player.m_localPlayer || _requester.IsDead() ||
                serial != _serial || rank != _rank || world != _world ||
                world != ZNet.instance.GetWorldUID())
            {
                return;
            }

            Cancel();
            // The name shown is DefaultHolder, or the rank's title when there is none.
            string holder = PowerRanking.DefaultHolder(rank) ?? PowerRanking.Title(rank);
            MonumentWindow.Instance?.LocationResult(status, rank, position, holder);
        }

        private void ClearPins()
        {
            if (_map != null)
            {
                foreach (Minimap.PinData pin in _pins.Values)
                {
                    _map.RemovePin(pin);
                }
            }
            _pins.Clear();
            _map = null;
            _pinPlayer = null;
        }

        // Entry point from the window after the host answered with a seat position.
        internal static string ShowClue(Vector3 position, string name)
        {
            PowerLocationMap host = _instance;
            Minimap map = Minimap.instance;
            if (host == null || map == null || ZNet.instance == null)
            {
                return string.Empty;
            }

            // Switching to another map or character removes the old pins first.
            if (host._map != map || host._pinPlayer != Player.m_localPlayer)
            {
                host.ClearPins();
            }
            host._map = map;
            host._pinPlayer = Player.m_localPlayer;

            // Pins are keyed by name, so locating the same seat again replaces its pin.
            if (host._pins.TryGetValue(name, out Minimap.PinData old))
            {
                map.RemovePin(old);
            }

            string biome = BiomeName(position);
            Minimap.PinData pin;
            string hint;
            if (NearestStone(ZNet.instance.GetWorldUID(), position, out Vector3 stone))
            {
                Vector3 offset = position - stone;
                offset.y = 0.0f;
                // The distance is rounded to the nearest 50 with a floor of 50. For example, 237 m
                // gives 4.74, which rounds to 5 and yields 250; 10 m rounds to 0 and becomes 50.
                int meters = Mathf.Max(50, Mathf.RoundToInt(offset.magnitude / 50.0f) * 50);
                // The pin marks the monolith, not the seat; the hint gives distance and direction
                // from the stone.
                pin = map.AddPin(stone, Minimap.PinType.Icon3, Tr.Get("monument_scout_pin", name),
                    false, false);
                Sprite artwork = SevenPowersIcons.Get("mapa_monumento");
                if (artwork != null)
                {
                    pin.m_icon = artwork;
                }
                hint = Tr.Get("monument_scout_hint", name, meters,
                    Tr.Get(Direction(offset)), biome);
                map.ShowPointOnMap(stone);
            }
            else
            {
                // With no monolith in reach, the pin lands 60 to 150 units from the seat in a
                // random direction, marking an area rather than the exact spot.
                float angle = UnityEngine.Random.Range(0.0f, Mathf.PI * 2.0f);
                float distance = UnityEngine.Random.Range(60.0f, 150.0f);
                Vector3 guide = position +
                    new Vector3(Mathf.Sin(angle) * distance, 0.0f, Mathf.Cos(angle) * distance);
                pin = map.AddPin(guide, Minimap.PinType.Boss, Tr.Get("monument_scout_area_pin", name),
                    false, false);
                hint = Tr.Get("monument_scout_area", name, biome);
                map.ShowPointOnMap(guide);
            }
            // The stored pin is removed by ClearPins or by the next call with the same name.
            host._pins[name] = pin;
            return hint;
        }

        // Nearest monolith within StoneReach among the surrounding cells.
        private static bool NearestStone(long world, Vector3 position, out Vector3 stone)
        {
            stone = position;
            // Squared distances avoid square roots. The start value is 700² = 490000, so only
            // monoliths strictly nearer qualify. The search covers the 3x3 block of cells.
            float best = StoneReach * StoneReach;
            bool found = false;
            int cellX = MonolithRules.CellOf(position.x);
            int cellZ = MonolithRules.CellOf(position.z);
            for (int dx = cellX - 1; dx <= cellX + 1; dx++)
            {
                for (int dz = cellZ - 1; dz <= cellZ + 1; dz++)
                {
                    if (!MonolithRules.HasMonolith(world, dx, dz))
                    {
                        continue;
                    }
                    MonolithRules.CellPoint(world, dx, dz, out float x, out float z);
                    float distance = new Vector2(x - position.x, z - position.z).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        found = true;
                        // Height comes from the world generator, or from the input position when
                        // there is none.
                        float y = WorldGenerator.instance != null
                            ? WorldGenerator.instance.GetHeight(x, z)
                            : position.y;
                        stone = new Vector3(x, y, z);
                    }
                }
            }
            return found;
        }

        private static string Direction(Vector3 offset)
        {
            // Atan2(x, z) measures from +z toward +x in the range -180 to 180, and negatives are
            // shifted into 0 to 360.
            float bearing = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            if (bearing < 0.0f)
            {
                bearing += 360.0f;
            }
            // For example, a bearing of 350 gives 7.78, which rounds to 8, and 8 % 8 = 0 selects
            // dir_n. A bearing of 100 rounds to 2 and selects dir_e.
            return Directions[Mathf.RoundToInt(bearing / 45.0f) % 8];
        }

        private static string BiomeName(Vector3 position)
        {
            if (WorldGenerator.instance == null || global::Localization.instance == null)
            {
                return string.Empty;
            }
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(position);
            // The enum name is lowercased into a token such as $biome_blackforest for the game's
            // localizer.
            return global::Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());
        }
    }
}
