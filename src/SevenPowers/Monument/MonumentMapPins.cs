/*
 * Once a second, looks for world monuments within 40m of the local player, records each new one
 * under a position key, pins it on the minimap and saves the list into the player's custom data
 * under a key suffixed with the world uid. Known positions are reloaded whenever the player or
 * world changes, and all pins are re-added whenever the minimap instance changes. A missing
 * player, network or map clears everything, so the state is rebuilt from saved data later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument
{
    /// <summary>
    /// Marca no mapa os monumentos do mundo que o jogador local encontra
    /// (a até 40m) e persiste as posições no CustomData do personagem,
    /// separadas por mundo.
    /// </summary>
    internal sealed class MonumentMapPins : MonoBehaviour
    {
        private const string SaveKey = "MT.SevenPowers.Monuments.v1.";
        private readonly Dictionary<string, Vector3> _known = new Dictionary<string, Vector3>();
        private readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        private Player _player;
        private Minimap _map;
        private long _world;
        private float _next;

        private void OnDisable() => Reset();

        /// <summary>
        /// Zeroing _world makes the next Update with a valid player treat it as a change and
        /// reload.
        /// </summary>
        private void Reset()
        {
            ClearPins();
            _known.Clear();
            _player = null;
            _world = 0;
        }

        private void ClearPins()
        {
            // Pins are removed only from the map they were added to; with no map the list is just
            // dropped.
            if (_map != null)
                for (int i = 0; i < _pins.Count; i++)
                    _map.RemovePin(_pins[i]);
            _pins.Clear();
            _map = null;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || Minimap.instance == null)
            {
                Reset();
                return;
            }

            long world = ZNet.instance.GetWorldUID();
            if (_player != player || _world != world)
            {
                Reset();
                _player = player;
                _world = world;
                Load();
            }

            // This also runs right after a reload, because Reset clears _map, so the loaded
            // positions get their pins here.
            if (_map != Minimap.instance)
            {
                ClearPins();
                _map = Minimap.instance;
                foreach (var position in _known.Values) AddPin(position);
            }

            var monuments = PowersMonument.Loaded;
            for (int i = 0; i < monuments.Count; i++)
            {
                var monument = monuments[i];
                if (monument == null || !monument.IsWorldMonument) continue;
                // 1600 is 40m squared.
                if ((monument.transform.position - player.transform.position).sqrMagnitude > 1600f) continue;
                var position = monument.transform.position;
                // Rounded x and z form the key, so a monument seen again, or reloaded from save,
                // maps to the same entry: (1023.6, 40.2, -512.4) gives "1024|-512".
                string key = Mathf.RoundToInt(position.x).ToString(CultureInfo.InvariantCulture)
                    + "|" + Mathf.RoundToInt(position.z).ToString(CultureInfo.InvariantCulture);
                if (_known.ContainsKey(key)) continue;
                _known.Add(key, position);
                AddPin(position);
                // Saves on each discovery, rewriting the whole list.
                Save();
                player.Message(MessageHud.MessageType.TopLeft, Tr.Get("monument_found", Tr.Get("monument_name")));
            }
        }

        private void AddPin(Vector3 position)
        {
            var mapPin = _map.AddPin(position, Minimap.PinType.Icon3, Tr.Get("monument_map"), false, false, 0, default);
            var icon = SevenPowersIcons.Get("mapa_monumento");
            if (icon != null) mapPin.m_icon = icon;
            _pins.Add(mapPin);
        }

        private string Key => SaveKey + _world.ToString(CultureInfo.InvariantCulture);

        private void Save()
        {
            var value = new StringBuilder();
            foreach (var pair in _known)
            {
                if (value.Length > 0) value.Append(';');
                value.Append(pair.Key).Append('|')
                    .Append(pair.Value.y.ToString("R", CultureInfo.InvariantCulture));
            }
            _player.m_customData[Key] = value.ToString();
        }

        private void Load()
        {
            if (!_player.m_customData.TryGetValue(Key, out string value) || string.IsNullOrEmpty(value)) return;
            var records = value.Split(';');
            for (int i = 0; i < records.Length; i++)
            {
                var fields = records[i].Split('|');
                // A record without exactly three fields, with a non-integer x or z, or with a
                // non-finite y is skipped rather than failing the whole load.
                if (fields.Length != 3
                    || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                    || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)
                    || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    || float.IsNaN(y) || float.IsInfinity(y))
                    continue;
                _known[fields[0] + "|" + fields[1]] = new Vector3(x, y, z);
            }
        }
    }
}
