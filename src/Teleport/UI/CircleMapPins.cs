/*
 * Shows the local player's activated circles as minimap pins. While enabled, the component
 * rebuilds its pins on every DestinationsChanged event, first removing the pins it added before.
 * Harmony postfixes call Reload when the local player spawns and when the minimap starts, because
 * either may come last. Show centres the map on a position.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using PRIRONOR.Teleport.Persistence;
using PRIRONOR.Teleport.Public;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Teleport.UI
{
    internal sealed class CircleMapPins : MonoBehaviour
    {
        /// <summary>
        /// Looked up once by reflection. When it is null, Show opens the large map instead.
        /// </summary>
        private static readonly MethodInfo ShowPoint = AccessTools.Method(typeof(Minimap), "ShowPointOnMap", new[] { typeof(Vector3) });
        private static CircleMapPins _instance;
        /// <summary>
        /// Only the pins this component added, kept so they can be removed from the same Minimap
        /// (_map) they were added to.
        /// </summary>
        private readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        private Minimap _map;

        private void OnEnable()
        {
            _instance = this;
            TeleportApi.DestinationsChanged += Refresh;
            // Builds pins immediately; later changes arrive through DestinationsChanged.
            Refresh();
        }

        private void OnDisable()
        {
            TeleportApi.DestinationsChanged -= Refresh;
            // Removes the pins on disable so none remain on the map.
            Clear();
            if (_instance == this)
                _instance = null;
        }

        private void Clear()
        {
            if (_map != null)
            {
                for (int i = 0; i < _pins.Count; i++)
                    _map.RemovePin(_pins[i]);
            }
            _pins.Clear();
            _map = null;
        }

        private void Refresh()
        {
            Clear();
            // Without a local player or minimap the pins stay cleared until a later Reload from
            // the spawn or map patches.
            if (Player.m_localPlayer == null || Minimap.instance == null)
                return;
            _map = Minimap.instance;
            IReadOnlyList<CircleInfo> circles = TeleportApi.GetActivated(Player.m_localPlayer);
            Sprite icon = TeleportArt.Sprite("mapa_circulo_pin");
            for (int i = 0; i < circles.Count; i++)
            {
                CircleInfo circle = circles[i];
                Minimap.PinData pin = _map.AddPin(circle.Position, Minimap.PinType.Icon3,
                    CircleAliases.DisplayName(Player.m_localPlayer, circle), false, false);
                // If the art sprite is unavailable, the default Icon3 sprite is kept.
                if (icon != null)
                    pin.m_icon = icon;
                // Drawn at double size, with no world-size scaling and no animation.
                pin.m_doubleSize = true;
                pin.m_worldSize = 0f;
                pin.m_animate = false;
                _pins.Add(pin);
            }
        }

        /// <summary>
        /// Does nothing while no CircleMapPins is enabled.
        /// </summary>
        internal static void Reload()
        {
            _instance?.Refresh();
        }

        internal static void Reset()
        {
            _instance?.Clear();
        }

        internal static void Show(Vector3 position)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            if (ShowPoint != null) ShowPoint.Invoke(map, new object[] { position });
            else map.SetMapMode(Minimap.MapMode.Large);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class CirclePinsSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            // For the local player only, any ongoing or pending circle travel is cancelled before
            // the pins are rebuilt.
            Travel.CircleTravel.Cancel();
            Travel.CircleNetwork.CancelPending();
            CircleMapPins.Reload();
        }
    }

    [HarmonyPatch(typeof(Minimap), "Start")]
    internal static class CirclePinsMapPatch
    {
        private static void Postfix()
        {
            // Covers a minimap that initializes after the player has already spawned.
            CircleMapPins.Reload();
        }
    }
}
