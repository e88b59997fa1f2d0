// Stand-in for Jotunn's ZoneManager: location containers (inactive holders the mods fill), custom locations kept and handed to the game's world generation, and the OnVanillaLocationsAvailable event.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        /// <summary>Fired at world start, once the game's own locations are set up.</summary>
        public static event Action OnVanillaLocationsAvailable;

        internal readonly Dictionary<string, CustomLocation> Locations = new Dictionary<string, CustomLocation>();
        private GameObject _container;

        /// <summary>An empty, inactive GameObject to build a location in.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            if (_container == null)
            {
                _container = new GameObject("Jotunn_LocationContainer");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            var go = new GameObject(name);
            go.transform.SetParent(_container.transform, false);
            return go;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation?.Prefab == null) return false;
            string name = customLocation.Prefab.name;
            if (Locations.ContainsKey(name)) { Logger.LogWarning("Location " + name + " was already added."); return false; }
            Locations[name] = customLocation;
            Register(customLocation);
            return true;
        }

        internal void FireVanillaLocationsAvailable()
        {
            PrefabManager.Invoke(OnVanillaLocationsAvailable, "OnVanillaLocationsAvailable");
            foreach (CustomLocation location in Locations.Values) Register(location);
        }

        /// <summary>Hands a location to the game's world generation, once there is a world: its prefab to ZNetScene with a
        /// Location of its exterior radius, a ZoneLocation of its name and config to ZoneSystem.</summary>
        private static void Register(CustomLocation location)
        {
            string name = location.Prefab.name;
            if (ZoneSystem.instance == null || ZNetScene.instance == null || ZoneSystem.instance.GetLocation(name) != null) return;
            LocationConfig config = location.Config;
            (location.Prefab.GetComponent<Location>() ?? location.Prefab.AddComponent<Location>()).m_exteriorRadius = config.ExteriorRadius;
            ZNetScene.instance.m_nonNetViewPrefabs.Add(location.Prefab);
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = name, m_prefab = new ZoneSystem.PrefabReference { Name = name, Asset = location.Prefab }, m_exteriorRadius = config.ExteriorRadius,
                m_biome = config.Biome, m_quantity = config.Quantity, m_minDistanceFromSimilar = config.MinDistanceFromSimilar,
            });
        }
    }
}
