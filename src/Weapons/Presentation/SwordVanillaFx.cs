/*
 * Spawns purely visual copies of Valheim prefabs: named prefabs from ZNetScene, the projectile of
 * an item's attack, or the start effects of a status effect. Each copy is instantiated under a
 * hidden, inactive stage object with ZNetView initialization suppressed. Every MonoBehaviour
 * except ZSFX and every collider is stripped from it. One frame later a coroutine on the plugin
 * instance activates the copy and schedules its destruction after its lifetime. Failed lookups log
 * one warning per name, except in SpawnInert, which fails without logging.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;
using PRIRONOR.Weapons.Runtime;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class SwordVanillaFx
    {
        /// <summary>
        /// Names already warned about; HashSet.Add returns false on a repeat, so each warning is
        /// logged only once. Projectile misses carry a ".projectile" suffix so they do not clash
        /// with a prefab of the same name.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        internal static bool SpawnItemProjectile(string itemName, Vector3 position, float lifetime)
        {
            // Follows ItemDrop, then item data, shared data and attack to the projectile; a
            // missing ObjectDB or any null link counts as not found.
            var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            var projectile = (itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null)
                ?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            if (projectile == null)
            {
                if (Missing.Add(itemName + ".projectile"))
                {
                    Debug.LogWarning("[PRIRONOR.Sword] Vanilla projectile not found: " + itemName);
                }
                return false;
            }
            // Spawned at the prefab's own scale with identity rotation, following nothing.
            return Copy(projectile, position, 1f, lifetime, null);
        }

        internal static void SpawnStatusStartEffects(string statusName, Vector3 position)
        {
            // Status effects are looked up by the stable hash of their name.
            var status = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(statusName.GetStableHashCode()) : null;
            var effects = status?.m_startEffects?.m_effectPrefabs;
            if (effects == null)
            {
                if (Missing.Add(statusName))
                {
                    Debug.LogWarning("[PRIRONOR.Sword] Vanilla status effect not found: " + statusName);
                }
                return;
            }
            for (int i = 0; i < effects.Length; i++)
            {
                // Null and disabled entries are skipped; each remaining prefab lives 4 seconds.
                if (effects[i] != null && effects[i].m_enabled && effects[i].m_prefab != null)
                {
                    Copy(effects[i].m_prefab, position, 1f, 4f, null);
                }
            }
        }

        /// <summary>
        /// Spawns the first name that exists in ZNetScene for 4 seconds, attached to follow, and
        /// returns Spawn's result; with ("A", "B") where only B exists, B is spawned. If none
        /// exists, the first name still goes to Spawn, which logs it as missing when ZNetScene
        /// exists, and false is returned. An empty list returns false and logs nothing.
        /// </summary>
        internal static bool SpawnFirst(Vector3 position, Transform follow, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(names[i]) != null)
                {
                    return Spawn(names[i], position, 1f, 4f, follow);
                }
            }
            if (names.Length > 0) Spawn(names[0], position, 1f, 8f, null);
            return false;
        }

        internal static bool Spawn(string name, Vector3 position, float scale = 1f,
           float lifetime = 8f, Transform follow = null)
        {
            return Spawn(name, position, Quaternion.identity, scale, lifetime, follow);
        }

        internal static bool Spawn(string name, Vector3 position, Quaternion rotation,
            float scale, float lifetime, Transform follow = null)
        {
            // Without a scene there are no prefabs to look up, and nothing is logged.
            if (ZNetScene.instance == null) { return false; }
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                if (Missing.Add(name))
                {
                    Debug.LogWarning("[PRIRONOR.Sword] Vanilla effect not found: " + name);
                }
                return false;
            }
            return Copy(prefab, position, rotation, scale, lifetime, follow);
        }

        /// <summary>
        /// Strips the copy the same way Copy does, but a missing prefab fails silently. It always
        /// multiplies the scale, detaches the copy to the scene root before activation, and never
        /// follows a transform.
        /// </summary>
        internal static bool SpawnInert(string name, Vector3 position, Quaternion rotation,
            float scale, float lifetime)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                return false;
            }
            if (_inertStage == null)
            {
                var stage = new GameObject("MT_InertVisualStage");
                stage.SetActive(false);
                _inertStage = stage.transform;
            }

            // The previous value is restored in finally, so an exception during Instantiate cannot
            // leave network-view initialization disabled.
            bool previousForceDisable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = Object.Instantiate(prefab, position, rotation, _inertStage);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previousForceDisable;
            }
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is ZSFX) { continue; }
                behaviour.enabled = false;
                Object.Destroy(behaviour);
            }
            foreach (var collider in go.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
                Object.Destroy(collider);
            }
            go.transform.localScale *= scale;
            go.SetActive(false);
            // Detaches from the stage while still inactive and keeps the world pose;
            // ActivateNextFrame then reparents it to null, which leaves it at the root.
            go.transform.SetParent(null, true);
            SwordProfiler.CountVisual();
            return ActivateAfterStripping(go, lifetime, null);
        }

        /// <summary>
        /// Created on first use and kept inactive; shared by SpawnInert and Copy.
        /// </summary>
        private static Transform _inertStage;

        private static bool Copy(GameObject prefab, Vector3 position, float scale,
         float lifetime, Transform follow)
        {
            return Copy(prefab, position, Quaternion.identity, scale, lifetime, follow);
        }

        /// <summary>
        /// Instantiates under the stage, strips scripts and colliders, and hands the still-inactive
        /// copy to ActivateAfterStripping; it returns false when no plugin instance exists to run
        /// the activation.
        /// </summary>
        private static bool Copy(GameObject prefab, Vector3 position, Quaternion rotation,
            float scale, float lifetime, Transform follow)
        {
            // Anything instantiated under an inactive parent starts inactive in the hierarchy, so
            // Awake and OnEnable of the prefab's scripts do not run before they are stripped.
            if (_inertStage == null)
            {
                var stage = new GameObject("MT_InertVisualStage");
                stage.SetActive(false);
                _inertStage = stage.transform;
            }
            // Valheim's isLocalInstantiator wakes every synced child during SetActive.
            // Keep only this visual copy dormant while it is stripped, then activate it.
            bool previousForceDisable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            SwordProfiler.CountVisual();
            GameObject go;
            try
            {
                go = Object.Instantiate(prefab, position, rotation, _inertStage);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previousForceDisable;
            }
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // GetComponent is unsafe here: unloaded Valheim status behaviours
                // carry a null native method table and can abort the process.
                if (behaviour is ZSFX) { continue; }
                // Object.Destroy is deferred to the end of the frame, so the components still
                // exist for now; this is why activation waits a frame in ActivateNextFrame.
                behaviour.enabled = false;
                Object.Destroy(behaviour);
            }
            // Colliders are removed as well, so the copy cannot be hit and cannot block movement.
            foreach (var collider in go.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
                Object.Destroy(collider);
            }
            if (scale != 1f)
            {
                // Multiplies the prefab's own scale: a prefab at 0.5 spawned with scale 2 ends at
                // 1.
                go.transform.localScale *= scale;
            }
            // The copy is already inactive in the hierarchy under the stage; clearing its own
            // active flag keeps it inactive once it is reparented away from the stage.
            go.SetActive(false);
            return ActivateAfterStripping(go, lifetime, follow);
        }

        private static bool ActivateAfterStripping(GameObject go, float lifetime,
            Transform follow)
        {
            // The coroutine needs a live MonoBehaviour to run on; without the plugin the copy is
            // destroyed at once.
            var owner = MTSwordPlugin.Current;
            if (owner == null)
            {
                Object.Destroy(go);
                return false;
            }

            owner.StartCoroutine(ActivateNextFrame(go, lifetime, follow));
            return true;
        }

        private static IEnumerator ActivateNextFrame(GameObject go, float lifetime,
            Transform follow)
        {
            // Waits one frame so the deferred Destroy calls on the stripped components have run
            // before the copy wakes.
            yield return null;
            // The copy may have been destroyed during the wait.
            if (go == null)
            {
                yield break;
            }
            // Reparenting keeps the world position, and a null follow moves the copy to the scene
            // root; the lifetime is counted from activation.
            go.transform.SetParent(follow, true);
            go.SetActive(true);
            Object.Destroy(go, lifetime);
        }
    }
}
