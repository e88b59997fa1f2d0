/*
 * Keeps ZNetScene's ZDO-to-view table free of views destroyed outside the scene's own removal, and
 * recovers when RemoveObjects throws. One shared instance serves every hook. The
 * ZNetView.OnDestroy prefix unregisters a dying view. The RemoveObjects finalizer cleans the
 * object lists, purges broken entries and suppresses the exception. The shutdown hooks reset its
 * state. Warnings are logged once per prefab and instance name, for at most 15 distinct names
 * until reset.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Lifecycle
{
    public sealed class ZNetSceneIntegrityService
    {
        private const int MaxUniqueReports = 15;
        /// <summary>
        /// Reads ZNetScene's private m_instances dictionary, the table these methods edit.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstancesRef = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Reused between purges; keys are collected first because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private readonly List<ZDO> _purgeBuffer = new List<ZDO>(32);
        private readonly HashSet<string> _reportedCulprits = new HashSet<string>();
        public void OnViewDestroyed(ZNetView view)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene is null || view is null) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            Dictionary<ZDO, ZNetView> instances = InstancesRef(scene);
            ZNetView currentlyRegisteredView;
            // ReferenceEquals removes the entry only if this exact view is still registered; a
            // newer view registered for the same ZDO stays.
            if (instances != null && instances.TryGetValue(zdo, out currentlyRegisteredView) && ReferenceEquals(currentlyRegisteredView, view))
            {
                instances.Remove(zdo);
                LogCulpritOnce(scene, view.gameObject.name, zdo.GetPrefab(), "Destruido con Object.Destroy (posible pieza de armadura/VFX con ZNetView)");
            }
        }
        /// <summary>
        /// Returns null in all cases, so as a finalizer it suppresses the exception RemoveObjects
        /// threw; with no exception it returns at once.
        /// </summary>
        public System.Exception RecoverFromRemoveObjectsCrash(System.Exception exception, ZNetScene scene, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            if (exception == null || scene is null) return null;
            // Any failure during recovery is swallowed, so the finalizer itself never throws.
            try
            {
                SanitizeZdoList(currentNearObjects);
                SanitizeZdoList(currentDistantObjects);
                Dictionary<ZDO, ZNetView> instances = InstancesRef(scene);
                if (instances != null && instances.Count > 0)
                {
                    _purgeBuffer.Clear();
                    foreach (KeyValuePair<ZDO, ZNetView> entry in instances)
                    {
                        ZDO key = entry.Key; ZNetView val = entry.Value;
                        // Unity's bool check treats a destroyed view as false; a live view with no
                        // ZDO is purged too and its GameObject destroyed.
                        if (!val || val.GetZDO() == null)
                        {
                            _purgeBuffer.Add(key);
                            string culpritName = val ? val.gameObject.name : "<DestroyedGameObject>";
                            int culpritPrefab = key != null ? key.GetPrefab() : 0;
                            LogCulpritOnce(scene, culpritName, culpritPrefab, "Vista corrupta en RemoveObjects (ZDO nulo o huérfano)");
                            if (val) Object.Destroy(val.gameObject);
                        }
                    }
                    for (int i = 0; i < _purgeBuffer.Count; i++) instances.Remove(_purgeBuffer[i]);
                    _purgeBuffer.Clear();
                }
            }
            catch { }
            return null;
        }
        public void Reset()
        {
            _purgeBuffer.Clear();
            _reportedCulprits.Clear();
        }
        private void LogCulpritOnce(ZNetScene scene, string instanceName, int prefabHash, string reason)
        {
            // Once 15 distinct keys are stored, nothing more is logged until Reset.
            if (_reportedCulprits.Count >= MaxUniqueReports) return;
            string prefabName = "Desconocido";
            if (prefabHash != 0 && scene != null)
            {
                GameObject prefab = scene.GetPrefab(prefabHash);
                if (prefab != null) prefabName = prefab.name;
            }
            // The same prefab and instance pair logs only once.
            string uniqueKey = prefabName + ":" + instanceName;
            if (_reportedCulprits.Add(uniqueKey))
                ZLog.LogWarning("[MT Architect Audit] Objeto corrupto neutralizado -> Prefab: '" + prefabName + "' | Instancia: '" + instanceName + "' | Causa: " + reason);
        }
        private static void SanitizeZdoList(List<ZDO> list)
        {
            if (list == null) return;
            // Walks backwards and swaps the last item into each null slot, so order is not kept:
            // [a, null, b, null] becomes [a, null, b], then b fills slot 1, giving [a, b].
            for (int i = list.Count - 1; i >= 0; i--) if (list[i] == null) { int last = list.Count - 1; list[i] = list[last]; list.RemoveAt(last); }
        }
    }
    /// <summary>
    /// Single static service shared by every patch below.
    /// </summary>
    public static class NetworkLifecycleContext { public static ZNetSceneIntegrityService IntegrityService { get; } = new ZNetSceneIntegrityService(); }
    internal static class NetworkDestructionDiagnostics { internal static void Clear() { NetworkLifecycleContext.IntegrityService.Reset(); } }
    [HarmonyPatch(typeof(ZNetView), "OnDestroy")] internal static class ZNetViewOnDestroyPatch { private static void Prefix(ZNetView __instance) { NetworkLifecycleContext.IntegrityService.OnViewDestroyed(__instance); } }
    /// <summary>
    /// Passes the thrown exception and both list arguments of the original call to the recovery.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")] internal static class ZNetSceneRemoveObjectsPatch { [HarmonyFinalizer] private static System.Exception Finalizer(System.Exception __exception, ZNetScene __instance, System.Collections.Generic.List<ZDO> currentNearObjects, System.Collections.Generic.List<ZDO> currentDistantObjects) { return NetworkLifecycleContext.IntegrityService.RecoverFromRemoveObjectsCrash(__exception, __instance, currentNearObjects, currentDistantObjects); } }
    [HarmonyPatch(typeof(ZNetScene), "Shutdown")] internal static class ZNetSceneShutdownPatch { private static void Postfix() { NetworkLifecycleContext.IntegrityService.Reset(); } }
}
