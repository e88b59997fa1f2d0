/*
 * Fetches from the server the world positions of the location prefab tied to each scout
 * destination, and uses them on the client to pick a place the player has not found yet. Request
 * sends the world id by routed RPC, repeating at most every 10 seconds until an answer is
 * accepted. OnQuery scans ZoneSystem locations on the server and replies. OnAnswer validates the
 * whole reply before swapping it into Places and setting the ready flag. IsKnown and Choose judge
 * places against reports saved in the player's custom data, explored map area and saved pins, and
 * Remember adds a report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Guild.Missions;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    // Asks the server for map locations that belong to each destination.
    internal static class GuildScoutLocations
    {
        private const string Query = "MT_GuildScoutLocations";
        private const string Answer = "MT_GuildScoutLocationsAnswer";
        /// <summary>
        /// Upper bound on positions per destination, applied both when the server collects them and
        /// when the client accepts an answer.
        /// </summary>
        private const int Maximum = 8192;
        private const string ReportedKey = "mt_guild_scout_places.";
        private static readonly Dictionary<string, List<Vector3>> Places = new Dictionary<string, List<Vector3>>();
        private static readonly List<float> Distances = new List<float>();
        private static readonly List<bool> Known = new List<bool>();
        /// <summary>
        /// Server side: time of each sender's last query, used for the 5 second rate limit.
        /// </summary>
        private static readonly Dictionary<long, float> LastQuery = new Dictionary<long, float>();
        /// <summary>
        /// Reported positions stored as (x, z); Vector2 equality here is exact, which matches
        /// because Remember writes the floats in round-trip format so reparsed values compare
        /// equal.
        /// </summary>
        private static readonly HashSet<Vector2> Reported = new HashSet<Vector2>();
        /// <summary>
        /// Reflection accessors for Minimap's m_pins field and its IsExplored(Vector3) method,
        /// resolved once when the class is initialised.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly Func<Minimap, Vector3, bool> Explored = AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(
            AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) }));
        private static string _world, _reportedData;
        private static float _retry;
        private static bool _ready;
        private static string World { get { return (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L).ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// True only while the last accepted answer belongs to the world currently loaded.
        /// </summary>
        internal static bool Ready { get { return _world == World && _ready; } }

        internal static void Request()
        {
            // A new world id drops every cached place and query time, so nothing from the previous
            // world is used.
            if (_world != World) { _world = World; _ready = false; _retry = 0f; Places.Clear(); LastQuery.Clear(); }
            if (_ready || Time.time < _retry || ZNet.instance == null || ZRoutedRpc.instance == null) return;
            // The retry time is set before sending, so an unanswered query is repeated at most
            // every 10 seconds, and nothing is sent once ready.
            _retry = Time.time + 10f;
            long server = ServerId();
            if (server != 0) ZRoutedRpc.instance.InvokeRoutedRPC(server, Query, World);
        }

        /// <summary>
        /// Known means reported, explored on the map, or within 100 units of a saved pin in the
        /// horizontal plane; without a minimap every place counts as known.
        /// </summary>
        internal static bool IsKnown(Vector3 place)
        {
            RefreshReported();
            if (Reported.Contains(new Vector2(place.x, place.z))) return true;
            Minimap map = Minimap.instance;
            if (map == null) return true;
            if (Explored(map, place)) return true;
            List<Minimap.PinData> pins = Pins(map);
            for (int i = 0; i < pins.Count; i++)
                if (pins[i].m_save && SqrDistance(pins[i].m_pos, place) <= 100f * 100f) return true;
            return false;
        }

        /// <summary>
        /// Fills Distances with squared horizontal distances and Known in step with the candidates,
        /// so the index from GuildScoutRules.ChooseUnknown lines up with candidates; a negative
        /// index, or no ready data for the destination, returns false with place at zero.
        /// </summary>
        internal static bool Choose(GuildScoutDestination destination, Vector3 origin, out Vector3 place)
        {
            place = Vector3.zero;
            List<Vector3> candidates;
            if (!Ready || destination == null || !Places.TryGetValue(destination.Id, out candidates)) return false;
            Distances.Clear(); Known.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                Distances.Add(SqrDistance(candidates[i], origin));
                Known.Add(IsKnown(candidates[i]));
            }
            int selected = GuildScoutRules.ChooseUnknown(Distances, Known);
            if (selected < 0) return false;
            place = candidates[selected];
            return true;
        }

        /// <summary>
        /// Adds the place, then rewrites the whole set as x,z pairs joined by semicolons under a
        /// per-world key; _reportedData is set to the written string so the next RefreshReported
        /// does not reparse it. A duplicate place or a missing player changes nothing.
        /// </summary>
        internal static void Remember(Vector3 place)
        {
            RefreshReported();
            Player player = Player.m_localPlayer;
            if (player == null || !Reported.Add(new Vector2(place.x, place.z))) return;
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (Vector2 old in Reported) { if (b.Length > 0) b.Append(';'); b.Append(old.x.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(old.y.ToString("R", CultureInfo.InvariantCulture)); }
            player.m_customData[ReportedKey + World] = _reportedData = b.ToString();
        }

        /// <summary>
        /// Reparses only when the stored string differs from the last one seen; absent data becomes
        /// an empty string, whose single empty part fails the two-field check and leaves the set
        /// empty. Malformed or invalid pairs are skipped one by one.
        /// </summary>
        private static void RefreshReported()
        {
            Player player = Player.m_localPlayer;
            string data = player != null && player.m_customData.TryGetValue(ReportedKey + World, out var serialized) ? serialized : string.Empty;
            if (data == _reportedData) return;
            _reportedData = data; Reported.Clear();
            foreach (string part in data.Split(';'))
            {
                string[] xy = part.Split(',');
                if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                    float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) &&
                    GuildScoutRules.ValidCoordinate(x) && GuildScoutRules.ValidCoordinate(z)) Reported.Add(new Vector2(x, z));
            }
        }
        private static float SqrDistance(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }
        /// <summary>
        /// On a server the target is its own session id; on a client it is the server peer's uid,
        /// or 0 when there is none, which Request treats as no one to ask.
        /// </summary>
        private static long ServerId() { return ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : (ZNet.instance.GetServerPeer() == null ? 0L : ZNet.instance.GetServerPeer().m_uid); }
        private static void OnQuery(long sender, string world)
        {
            // Answers only on the server and only for the world it is running; a repeat from the
            // same sender within 5 seconds is ignored, and the table is emptied once it grows past
            // 128 senders.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || world != World) return;
            if (LastQuery.TryGetValue(sender, out float previous) && Time.time - previous < 5f) return;
            if (LastQuery.Count > 128) LastQuery.Clear();
            LastQuery[sender] = Time.time;
            // Reply layout: world id, destination count, then for each destination its id,
            // position count and positions, read back in the same order by OnAnswer.
            ZPackage package = new ZPackage();
            package.Write(World);
            package.Write(GuildScoutRules.Destinations.Length);
            foreach (GuildScoutDestination destination in GuildScoutRules.Destinations)
            {
                List<Vector3> found = new List<Vector3>();
                foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
                {
                    if (instance.m_location != null && instance.m_location.m_prefabName == destination.Location && found.Count < Maximum) found.Add(instance.m_position);
                }
                package.Write(destination.Id);
                package.Write(found.Count);
                for (int i = 0; i < found.Count; i++) package.Write(found[i]);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, package);
        }
        private static void OnAnswer(long sender, ZPackage package)
        {
            // Replies are accepted only from the current server id.
            if (ZNet.instance == null || package == null || sender != ServerId()) return;
            try
            {
                if (package.ReadString() != World) return;
                int count = package.ReadInt();
                if (count != GuildScoutRules.Destinations.Length) return;
                // Replace the whole snapshot only after every destination in the answer is valid.
                Dictionary<string, List<Vector3>> next = new Dictionary<string, List<Vector3>>();
                for (int i = 0; i < count; i++)
                {
                    string id = package.ReadString();
                    int amount = package.ReadInt();
                    // An unknown or repeated id, an out-of-range count or an invalid coordinate
                    // abandons the answer with Places and the ready flag untouched, so Request
                    // keeps retrying.
                    if (GuildScoutRules.Find(id) == null || amount < 0 || amount > Maximum || next.ContainsKey(id)) return;
                    List<Vector3> found = new List<Vector3>(amount);
                    for (int j = 0; j < amount; j++)
                    {
                        Vector3 place = package.ReadVector3();
                        if (!GuildScoutRules.ValidCoordinate(place.x) || !GuildScoutRules.ValidCoordinate(place.z)) return;
                        found.Add(place);
                    }
                    next.Add(id, found);
                }
                Places.Clear();
                foreach (KeyValuePair<string, List<Vector3>> entry in next) Places.Add(entry.Key, entry.Value);
                _world = World; _ready = true;
            }
            catch (Exception ex) { Debug.LogWarning("[PRIRONOR Guild] Scout locations answer rejected: " + ex.Message); }
        }
        /// <summary>
        /// Both handlers are registered on every peer, so the same code serves the client and the
        /// server sides.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(Query, OnQuery);
            ZRoutedRpc.instance.Register<ZPackage>(Answer, OnAnswer);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class GuildScoutLocationsRpcPatch
    {
        // Register before either world side can call InvokeRoutedRPC.
        private static void Postfix() { GuildScoutLocations.Register(); }
    }
}
