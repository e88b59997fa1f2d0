// Stand-in for Jotunn's PrefabManager (and its Cache): clones prefabs into an inactive container (no Awake runs), finds prefabs by name, registers custom ones in ZNetScene.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fired once, when the game's own prefabs can first be cloned.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;
        private bool _vanillaFired;
        internal bool WorldStarted;

        /// <summary>Inactive holder of the cloned prefabs.</summary>
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Jotunn_PrefabContainer");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject GetPrefab(string name) => PrefabLookup.Find(name);

        /// <summary>A new prefab: a cube with a collider, and a ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) { Logger.LogWarning("Could not clone " + baseName + " as " + name + ": prefab not found."); return null; }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null) { Logger.LogWarning("Could not clone a missing prefab as " + name + "."); return null; }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null) return;
            string name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name)) { Logger.LogWarning("Prefab " + name + " was already added."); return; }
            Prefabs[name] = customPrefab;
            if (WorldStarted) Register(customPrefab.Prefab);
        }

        internal void FireVanillaPrefabsAvailable()
        {
            if (_vanillaFired) return;
            _vanillaFired = true;
            Invoke(OnVanillaPrefabsAvailable, "OnVanillaPrefabsAvailable");
        }

        internal void RegisterAll()
        {
            WorldStarted = true;
            foreach (var p in Prefabs.Values.ToList()) Register(p.Prefab);
        }

        /// <summary>Puts a prefab into the game's prefab list, once.</summary>
        internal static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null || scene.m_prefabs.Contains(prefab)) return;
            scene.m_prefabs.Add(prefab);
        }

        /// <summary>Runs each handler on its own, so one failing handler doesn't stop the others.</summary>
        internal static void Invoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { Logger.LogWarning("Exception in " + name + " handler " + handler.Method.DeclaringType + "." + handler.Method.Name + ": " + ex); }
            }
        }

        /// <summary>Every loaded object, found by type and name.</summary>
        public static partial class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (typeof(T) == typeof(GameObject) && PrefabLookup.Find(name) is T found) return found;
                T any = null;
                foreach (T o in Resources.FindObjectsOfTypeAll<T>())
                {
                    if (o.name != name) continue;
                    // A root object (a prefab, not a part of one) wins.
                    if (!(o is GameObject go) || go.transform.parent == null || go.transform.parent == Instance._container?.transform) return o;
                    if (any == null) any = o;
                }
                return any;
            }
        }
    }

    /// <summary>Finds a prefab by name: the custom ones, then the game's ZNetScene and ObjectDB.</summary>
    internal static partial class PrefabLookup
    {
        internal static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (PrefabManager.Instance.Prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            if (ItemManager.Instance.Items.TryGetValue(name, out var item)) return item.ItemPrefab;
            if (PieceManager.Instance.Pieces.TryGetValue(name, out var piece)) return piece.PiecePrefab;
            if (CreatureManager.Instance.Creatures.TryGetValue(name, out var creature)) return creature.Prefab;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }
    }
}
