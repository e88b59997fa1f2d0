/*
 * Spawns a copy of the raven despawn effect prefab at a given point, keeping only the parts the
 * sound and slash-effect settings allow. Preload resolves the prefab, first from the network scene
 * and otherwise from the Jotunn prefab cache. Play does nothing until that lookup succeeds.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class RavenStepFx
    {
        private static GameObject _prefab;
        internal static bool Ready => _prefab != null;

        internal static void Preload()
        {
            // Skipped on headless instances and once a prefab is already held.
            if (GUIManager.IsHeadless() || _prefab != null) return;
            _prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("fx_raven_despawn")
                : null;
            if (_prefab == null)
            {
                _prefab = PrefabManager.Cache.GetPrefab<GameObject>("fx_raven_despawn");
            }
        }

        internal static void Play(Vector3 position)
        {
            if (GUIManager.IsHeadless() || _prefab == null) return;
            if (!SwordPresentationConfig.SlashEffects
                && !SwordPresentationConfig.AbilitySounds) return;
            // Suppresses ZNetView initialization on the spawned copy; the finally block restores
            // the previous flag even if Instantiate throws.
            bool oldInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject effect;
            try
            {
                effect = UnityEngine.Object.Instantiate(
                    _prefab, position + Vector3.up * 0.85f, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = oldInit;
            }
            SwordProfiler.CountVisual();
            foreach (MonoBehaviour script in effect.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Every behaviour except ZSFX is removed, and ZSFX is removed too when ability
                // sounds are off, so at most the sound logic survives.
                if (script is not ZSFX || !SwordPresentationConfig.AbilitySounds)
                {
                    script.enabled = false;
                    UnityEngine.Object.Destroy(script);
                }
            }
            if (!SwordPresentationConfig.AbilitySounds)
            {
                foreach (AudioSource source in effect.GetComponentsInChildren<AudioSource>(true))
                {
                    source.Stop();
                    source.enabled = false;
                }
            }
            if (!SwordPresentationConfig.SlashEffects)
            {
                foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            // Colliders are removed so the effect adds no physics shapes to the scene.
            foreach (Collider collider in effect.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(collider);
            }
            // The copy is destroyed after six seconds, whatever is still playing.
            UnityEngine.Object.Destroy(effect, 6f);
        }
    }
}
