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
            return true;
        }

        /// <summary>Fires the event, then hands each custom location to the game's world generation, its prefab a Location of its exterior radius.</summary>
        internal void FireVanillaLocationsAvailable()
        {
            PrefabManager.Invoke(OnVanillaLocationsAvailable, "OnVanillaLocationsAvailable");
            foreach (KeyValuePair<string, CustomLocation> pair in Locations)
            {
                LocationConfig config = pair.Value.Config;
                (pair.Value.Prefab.GetComponent<Location>() ?? pair.Value.Prefab.AddComponent<Location>()).m_exteriorRadius = config.ExteriorRadius;
                ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
                {
                    m_prefabName = pair.Key, m_prefab = new ZoneSystem.PrefabReference { Name = pair.Key, Asset = pair.Value.Prefab }, m_exteriorRadius = config.ExteriorRadius,
                    m_biome = config.Biome, m_quantity = config.Quantity, m_minDistanceFromSimilar = config.MinDistanceFromSimilar,
                });
            }
        }
    }
}
