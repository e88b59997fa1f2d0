/*
 * Keeps a key/value world record in one hidden, persistent ZDO of the MT_WorldRecord prefab. The
 * server finds that ZDO by scanning ZDOMan's objects and creates it if none exists. Read works on
 * any peer that has the ZDO. Writes happen only inside registered operation handlers, which
 * Execute runs on the server, either locally or from a client's routed RPC. The constructor hooks
 * prefab registration. The ZNet.Awake postfix reaches OnNetworkStarted through the plugin, which
 * resets the cached ZDO and registers the RPC for each session.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Foundation.World
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class WorldRecordNetworkPatch
    {
        private static void Postfix()
        {
            Kernel.MTFoundationPlugin.NotifyNetworkStarted();
        }
    }

    internal sealed class WorldRecordService : IWorldRecordService, IDisposable
    {
        internal const string PrefabName = "MT_WorldRecord";
        internal const string RpcName = "MT_WorldRecord_Request";
        /// <summary>
        /// Seconds of unscaled time between full ZDO scans when no record is cached.
        /// </summary>
        private const float SearchCooldown = 3f;
        private static readonly Vector3 Site = new Vector3(0f, -900f, 0f);
        /// <summary>
        /// Field reference into ZDOMan's private id-to-ZDO dictionary, so Record can enumerate
        /// every known ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<
            ZDOMan,
            Dictionary<ZDOID, ZDO>
        > ObjectsById = AccessTools.FieldRefAccess<
            ZDOMan,
            Dictionary<ZDOID, ZDO>
        >("m_objectsByID");

        private readonly Dictionary<string, Registration> _operations =
            new Dictionary<string, Registration>(StringComparer.Ordinal);
        private readonly Action<Exception> _reportFailure;
        private ZDO _zdo;
        private float _searchAt;
        private bool _prefabRegistered;
        private ZRoutedRpc _registeredOn;

        internal WorldRecordService(Action<Exception> reportFailure)
        {
            _reportFailure = reportFailure;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefab;
        }

        public bool IsReady => Record() != null;

        public string Read(string key)
        {
            // An invalid key and a missing record both give an empty string.
            if (!WorldRecordRules.IsValidKey(key)) return string.Empty;
            ZDO zdo = Record();
            return zdo == null ? string.Empty : zdo.GetString(
                WorldRecordRules.StorageKey(key),
                string.Empty
            );
        }

        public IDisposable RegisterOperation(
            string operation,
            WorldRecordOperation handler
        )
        {
            if (!WorldRecordRules.IsValidOperation(operation))
                throw new ArgumentException(
                    "Invalid world record operation.",
                    nameof(operation)
                );
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            Registration registration = new Registration(
                this,
                operation,
                handler
            );
            // A later registration for the same operation replaces the
            // previous handler.
            _operations[operation] = registration;
            return registration;
        }

        public bool Request(string operation, string data)
        {
            if (!WorldRecordRules.IsValidRequest(operation, data)) return false;
            ZNet network = ZNet.instance;
            // Runs locally with sender 0 when there is no routed RPC, no network, or this peer is
            // the server. On a client, true means only that the request was sent.
            if (ZRoutedRpc.instance == null || network == null || network.IsServer())
                return Execute(0L, operation, data ?? string.Empty);
            ZNetPeer server = network.GetServerPeer();
            if (server == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                server.m_uid,
                RpcName,
                operation,
                data ?? string.Empty
            );
            return true;
        }

        internal void OnNetworkStarted()
        {
            // The cached ZDO belongs to the previous network session.
            _zdo = null;
            _searchAt = 0f;
            // Registers the RPC once per ZRoutedRpc instance. A new instance in a later session is
            // registered again.
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _registeredOn)
                return;
            ZRoutedRpc.instance.Register<string, string>(RpcName, OnRequest);
            _registeredOn = ZRoutedRpc.instance;
        }

        public void Dispose()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefab;
            // Registrations handed out earlier still point here, and their Dispose then finds
            // nothing to remove.
            _operations.Clear();
            _zdo = null;
        }

        private void OnRequest(long sender, string operation, string data)
        {
            // Client input is validated again on the server before it is executed.
            if (WorldRecordRules.IsValidRequest(operation, data))
                Execute(sender, operation, data ?? string.Empty);
        }

        private bool Execute(long sender, string operation, string data)
        {
            // Refuses on a client when a network exists, so handlers run only on the server or
            // offline.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return false;
            ZDO zdo = Record();
            if (zdo == null || !_operations.TryGetValue(operation, out Registration registration))
                return false;
            try
            {
                // Each call gets a fresh Writer bound to the current record ZDO.
                registration.Handler(sender, data, new Writer(zdo));
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are wrapped with the operation name and reported, and the request
                // returns false. Any Writer.Write calls made before the throw remain on the ZDO.
                _reportFailure?.Invoke(new InvalidOperationException(
                    "World record operation " + operation + " failed.",
                    ex
                ));
                return false;
            }
        }

        private ZDO Record()
        {
            if (_zdo != null && _zdo.IsValid()) return _zdo;
            _zdo = null;
            ZDOMan manager = ZDOMan.instance;
            // During the cooldown this returns null even if a record exists, so IsReady can stay
            // false for up to 3 seconds.
            if (manager == null || Time.unscaledTime < _searchAt) return null;
            _searchAt = Time.unscaledTime + SearchCooldown;
            int hash = PrefabName.GetStableHashCode();
            ZDO found = null;
            // The first ZDO with the prefab hash is used.
            foreach (ZDO zdo in ObjectsById(manager).Values)
                if (zdo != null && zdo.GetPrefab() == hash)
                {
                    found = zdo;
                    break;
                }
            // Only the server creates a record. Clients wait until the server's ZDO reaches them.
            if (found == null && ZNet.instance != null && ZNet.instance.IsServer())
                found = Create(manager, hash);
            _zdo = found;
            return _zdo;
        }

        private static ZDO Create(ZDOMan manager, int hash)
        {
            ZDO zdo = manager.CreateNewZDO(Site, hash);
            zdo.Persistent = true;
            zdo.Distant = true;
            zdo.SetPrefab(hash);
            // The new ZDO is owned by this session, which is the server at this point.
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo;
        }

        private void RegisterPrefab()
        {
            // Unsubscribes on the first call. _prefabRegistered also guards against a repeat.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefab;
            if (_prefabRegistered) return;
            _prefabRegistered = true;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(
                PrefabName,
                false
            );
            foreach (Renderer renderer in
                prefab.GetComponentsInChildren<Renderer>(true))
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(mesh);
            foreach (Collider collider in
                prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            ZNetView view = prefab.GetComponent<ZNetView>()
                          ?? prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            // Unlike the terrain prefab, this view is marked distant.
            view.m_distant = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private sealed class Writer : IWorldRecordWriter
        {
            private readonly ZDO _zdo;

            internal Writer(ZDO zdo) { _zdo = zdo; }

            public string Read(string key)
            {
                return WorldRecordRules.IsValidKey(key)
                    ? _zdo.GetString(WorldRecordRules.StorageKey(key), string.Empty)
                    : string.Empty;
            }

            public bool Write(string key, string value)
            {
                // Both key and value must pass WorldRecordRules. A null value is stored as an
                // empty string.
                if (!WorldRecordRules.IsValidKey(key)
                 || !WorldRecordRules.IsValidValue(value)) return false;
                _zdo.Set(WorldRecordRules.StorageKey(key), value ?? string.Empty);
                return true;
            }
        }

        private sealed class Registration : IDisposable
        {
            private WorldRecordService _owner;
            private readonly string _operation;
            internal readonly WorldRecordOperation Handler;

            internal Registration(
                WorldRecordService owner,
                string operation,
                WorldRecordOperation handler
            )
            {
                _owner = owner;
                _operation = operation;
                Handler = handler;
            }

            public void Dispose()
            {
                // The ReferenceEquals check means disposing a replaced registration leaves the
                // newer handler in place.
                if (_owner != null
                 && _owner._operations.TryGetValue(
                     _operation,
                     out Registration current
                 )
                 && object.ReferenceEquals(current, this))
                    _owner._operations.Remove(_operation);
                // Dropping the owner makes a second Dispose do nothing.
                _owner = null;
            }
        }
    }
}
