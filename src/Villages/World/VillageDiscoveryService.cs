/*
 * Every four seconds this rebuilds the list of village sites from the world's global keys. It
 * removes minimap village pins lying more than 30 m from all of those sites, then adds a pin for
 * each site within 800 m of the local player that has none yet. Sites are read back through
 * VillageCellRules.TryParseSiteKey, the reader of the keys VillageHearth sets with
 * VillageCellRules.GlobalKey. The _sites list is shared by one pass: Update fills it before
 * RemoveStalePins and NearSite read it, so pins are always judged against this pass's sites.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Villages.Localization;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    // On an interval, pin every known village site within range of the player, using pin type Icon3.
    // Village pins that no longer match a known site are removed on each pass.
    internal sealed class VillageDiscoveryService : MonoBehaviour
    {
        private const float IntervalSeconds = 4f;
        private const float DiscoveryRadius = 800f;
        /// <summary>
        /// Squared so the distance checks need no square root: 800 × 800 = 640000.
        /// </summary>
        private const float DiscoveryRadiusSq = DiscoveryRadius * DiscoveryRadius;
        /// <summary>
        /// A village pin counts as belonging to a site when its horizontal distance is at most 30
        /// m, compared as 900 squared.
        /// </summary>
        private const float SamePinRadius = 30f;
        /// <summary>
        /// Returns the minimap's own private pin list object by reflection, not a copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private readonly List<Vector3> _sites = new List<Vector3>(16);
        private readonly List<Minimap.PinData> _stale = new List<Minimap.PinData>(4);
        /// <summary>
        /// Zero at start, so the first Update scans at once.
        /// </summary>
        private float _nextScanTime;

        private void Update()
        {
            if (Time.time < _nextScanTime)
            {
                return;
            }

            // The next scan is scheduled before the null checks, so while the player, minimap or
            // zone system is missing it retries every 4 s, not every frame.
            _nextScanTime = Time.time + IntervalSeconds;
            Player player = Player.m_localPlayer;
            Minimap minimap = Minimap.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (player == null || minimap == null || zones == null)
            {
                return;
            }

            _sites.Clear();
            List<string> keys = zones.GetGlobalKeys();
            for (int i = 0; i < keys.Count; i++)
            {
                float x;
                float z;
                if (VillageCellRules.TryParseSiteKey(keys[i], out x, out z))
                {
                    // Sites carry y = 0; every distance test here compares only x and z.
                    _sites.Add(new Vector3(x, 0f, z));
                }
            }

            string pinName = Tr.Get("pin_name");
            List<Minimap.PinData> pins = Pins(minimap);
            // Stale pins are removed before new ones are added; with no parsable site keys, every
            // village pin is removed.
            RemoveStalePins(minimap, pins, pinName);

            Vector3 playerPosition = player.transform.position;
            for (int i = 0; i < _sites.Count; i++)
            {
                Vector3 site = _sites[i];
                float dx = playerPosition.x - site.x;
                float dz = playerPosition.z - site.z;
                // Example: a player at (500, 300) and a site at (0, 0) give 250000 + 90000 =
                // 340000, under 640000, so the site is in range.
                if ((dx * dx) + (dz * dz) > DiscoveryRadiusSq)
                {
                    continue;
                }

                if (FindPin(pins, site, pinName) != null)
                {
                    continue;
                }

                Vector3 pinPosition = site;
                float groundY;
                // Without a ground height the pin stays at y = 0.
                if (zones.GetGroundHeight(pinPosition, out groundY))
                {
                    pinPosition.y = groundY;
                }

                minimap.AddPin(pinPosition, Minimap.PinType.Icon3, pinName, true, false);
            }
        }

        private void RemoveStalePins(Minimap minimap, List<Minimap.PinData> pins, string pinName)
        {
            if (pins == null)
            {
                return;
            }

            _stale.Clear();
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                // Only pins of this type and the current pin name are touched; every other pin is
                // left alone.
                if (pin == null || pin.m_type != Minimap.PinType.Icon3 || pin.m_name != pinName)
                {
                    continue;
                }

                if (!NearSite(pin.m_pos))
                {
                    // Collected first and removed after the loop, so RemovePin never runs while
                    // this loop walks the list.
                    _stale.Add(pin);
                }
            }

            for (int i = 0; i < _stale.Count; i++)
            {
                minimap.RemovePin(_stale[i]);
            }
        }

        /// <summary>
        /// True when p lies within 30 m horizontally of any site in this pass's _sites; an empty
        /// _sites gives false.
        /// </summary>
        private bool NearSite(Vector3 p)
        {
            for (int i = 0; i < _sites.Count; i++)
            {
                Vector3 site = _sites[i];
                float dx = p.x - site.x;
                float dz = p.z - site.z;
                if ((dx * dx) + (dz * dz) <= SamePinRadius * SamePinRadius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first village pin within 30 m of the site, or null for a null list, so a
        /// site already pinned, even slightly off, gets no second pin.
        /// </summary>
        private static Minimap.PinData FindPin(List<Minimap.PinData> pins, Vector3 site, string pinName)
        {
            if (pins == null)
            {
                return null;
            }

            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (pin == null || pin.m_type != Minimap.PinType.Icon3 || pin.m_name != pinName)
                {
                    continue;
                }

                float dx = pin.m_pos.x - site.x;
                float dz = pin.m_pos.z - site.z;
                // Same 30 m rule as NearSite; if the two drifted apart, a pin could be kept but
                // not found, and a duplicate would be added.
                if ((dx * dx) + (dz * dz) <= SamePinRadius * SamePinRadius)
                {
                    return pin;
                }
            }

            return null;
        }
    }
}
