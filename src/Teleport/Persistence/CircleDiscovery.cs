/*
 * Keeps the list of circles a player has activated in the current world, encoded as one string in
 * the player's custom data under a key built from the world id. Every entry point first calls
 * Bind, which reloads the shared Records only when the player, world or stored string differs from
 * the cached one. Writes go through Save, which re-encodes and stores the list, rebuilds the
 * CircleInfo snapshot and raises the destinations-changed event. Text that fails to decode is
 * salvaged entry by entry, and the raw text is kept under a ".bak" key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Teleport.Public;
using UnityEngine;

namespace PRIRONOR.Teleport.Persistence
{
    internal static class CircleDiscovery
    {
        /// <summary>
        /// Cache identity for Bind: the player, world id, storage key and raw stored string last
        /// loaded.
        /// </summary>
        private static Player _player;
        private static long _world;
        private static string _key;
        private static string _saved;
        /// <summary>
        /// Remember and Forget refuse to write while this is false.
        /// </summary>
        private static bool _readable;

        internal static IReadOnlyList<CircleInfo> Get(Player player)
        {
            Bind(player);
            return _snapshot;
        }

        private static void Bind(Player player)
        {
            // Without a network instance the world id is 0, so the key still forms and ends in
            // "0".
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            string saved = null;
            string key = CircleRecordCodec.KeyPrefix + world.ToString(CultureInfo.InvariantCulture);
            if (player?.m_customData != null) player.m_customData.TryGetValue(key, out saved);
            // The raw string is compared as well, so a change to the stored value made elsewhere
            // forces a reload on the next call.
            if (_player == player && _world == world && _saved == saved) return;
            _player = player; _world = world; _key = key; _saved = saved;
            _readable = CircleRecordCodec.TryDeserialize(saved, Records);
            if (!_readable && player?.m_customData != null) Salvage(player, saved);
            Rebuild();
        }

        internal static bool IsActivated(Player player, string id)
        {
            Bind(player);
            for (int i = 0; i < Records.Count; i++) if (Records[i].Id == id) return true;
            return false;
        }

        /// <summary>
        /// Decodes each ';' fragment on its own, keeping fragments that yield exactly one record
        /// with an unseen id. For example, "a;junk;a" keeps 1 of 3. The rebuilt encoding then
        /// replaces the damaged value, so the next Bind finds matching text and does not salvage
        /// again.
        /// </summary>
        private static void Salvage(Player player, string text)
        {
            var single = new List<CircleRecord>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Records.Clear();
            string[] fragments = text.Split(';');
            for (int i = 0; i < fragments.Length; i++)
            {
                if (!CircleRecordCodec.TryDeserialize(fragments[i], single) || single.Count != 1 || !seen.Add(single[0].Id)) continue;
                Records.Add(single[0]);
            }
            // Uses the _key that Bind assigns before calling here.
            player.m_customData[_key + ".bak"] = text;
            UnityEngine.Debug.LogWarning("[PRIRONOR.Teleport] Damaged circle list repaired: kept " + Records.Count + " of " + fragments.Length + " entries (raw copy in " + _key + ".bak).");
            _readable = true;
            _saved = CircleRecordCodec.Serialize(Records);
            player.m_customData[_key] = _saved;
        }

        internal static bool Remember(Player player, CircleInfo info)
        {
            Bind(player);
            if (!_readable || player?.m_customData == null) { UnityEngine.Debug.LogWarning("[PRIRONOR.Teleport] Circle list not writable."); return false; }
            var record = new CircleRecord { Id = info.Id, Name = info.Name,
                X = info.Position.x, Y = info.Position.y, Z = info.Position.z,
                Yaw = info.Rotation.eulerAngles.y, Biome = (int)info.Biome,
                IsWorld = info.IsWorld, IsCamp = info.IsCamp, Owner = (int)info.Owner, SellerId = info.SellerId,
                SaleOrder = info.SaleOrder };
            for (int i = 0; i < Records.Count; i++)
            {
                // A match by id or by position within 1 unit replaces that entry in place, so a
                // new id at an already recorded spot does not add a second entry.
                if (Records[i].Id == info.Id || SameSpot(Records[i], info.Position)) { Records[i] = record; Save(); return true; }
            }
            Records.Add(record); Save(); return true;
        }

        private static bool SameSpot(CircleRecord record, Vector3 position)
        {
            float dx = record.X - position.x, dy = record.Y - position.y, dz = record.Z - position.z;
            // Squared distance against 1; for example, offsets (0.6, 0.6, 0.5) give 0.97 and count
            // as the same spot.
            return dx * dx + dy * dy + dz * dz <= 1f;
        }
        internal static void Forget(Player player, string id)
        {
            Bind(player);
            if (!_readable) return;
            for (int i = 0; i < Records.Count; i++)
                if (Records[i].Id == id) { Records.RemoveAt(i); Save(); return; }
        }
        /// <summary>
        /// Relies on _player and _key set by the Bind that each caller runs first.
        /// </summary>
        private static void Save()
        {
            _saved = CircleRecordCodec.Serialize(Records);
            _player.m_customData[_key] = _saved;
            Rebuild();
            TeleportApi.ChangedDestinations();
        }
        private static void Rebuild()
        {
            // A fresh array each time, so lists returned earlier by Get keep their old contents.
            _snapshot = new CircleInfo[Records.Count];
            for (int i = 0; i < Records.Count; i++)
            {
                var r = Records[i];
                _snapshot[i] = new CircleInfo(r.Id, new Vector3(r.X, r.Y, r.Z),
                    Quaternion.Euler(0f, r.Yaw, 0f), r.Name, (Heightmap.Biome)r.Biome,
                    r.IsWorld, r.IsCamp, (CircleOwner)r.Owner, r.SellerId, r.SaleOrder);
            }
        }

        internal static void Reset()
        {
            // With the cache cleared, the next Bind for a real player reloads from custom data.
            _player = null; _world = 0L; _saved = null; _key = null;
            Records.Clear(); _snapshot = Array.Empty<CircleInfo>();
        }
        /// <summary>
        /// Shared decoded list; TryDeserialize clears and refills it in place.
        /// </summary>
        private static readonly List<CircleRecord> Records = new List<CircleRecord>();
        private static CircleInfo[] _snapshot = Array.Empty<CircleInfo>();
    }
}
