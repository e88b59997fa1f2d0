/*
 * Chooses and plays the sound for a magic projectile launch. Play maps the projectile prefab to a
 * configured kind and sends it through ElementalVfxRpc with position, velocity, level and the
 * projectile's network id, while PlayLocal turns a kind into audio on this machine. Kind 15
 * attaches the borrowed campfire loop to the flying projectile. Kinds 2, 5 to 12 and 16 play
 * MagicAudioBank clips on a short-lived emitter. Kinds 1, 3, 4, 13 and 14 reuse sound effects
 * taken from game item prefabs and cached by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Shot sound selection and playback.</summary>
    internal static class MagicShotAudio
    {
        private static readonly Type SourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        /// <summary>
        /// Sound-only effect lists keyed by item prefab name. A null entry records a failed lookup,
        /// so the warning logs once per name and the lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, EffectList> NativeSounds = new Dictionary<string, EffectList>(StringComparer.Ordinal);

        /// <summary>Projectile-driven placement sent through the normal RPC.</summary>
        internal static void Play(string prefabName, GameObject projectile, Vector3 position, Vector3 velocity)
        {
            int kind = MagicSoundSettings.Shot(prefabName);
            if (kind == 0) return;
            // Only the stone projectile gets its own level; every other prefab sends 1.
            float level = prefabName == "MT_BalaPiedra" ? MagicSoundSettings.StoneShotVolume : 1f;
            ZNetView projectileView = projectile != null ? projectile.GetComponent<ZNetView>() : null;
            // Left as the default ZDOID when the projectile lacks a valid network view.
            ZDOID projectileId = projectileView != null && projectileView.IsValid() ? projectileView.GetZDO().m_uid : default;
            ElementalVfxRpc.Send(ElementalVisual.ShotAudio, position, velocity, kind, level, 0f, 0f,
                default, default, "", projectileId, default, true);
        }

        /// <summary>Plays the already agreed-upon local sound kind.</summary>
        internal static void PlayLocal(int kind, Vector3 position, Vector3 velocity, float volume,
                                       ZDOID projectileId)
        {
            // Plays nothing on headless instances or when AudioSource can't be resolved, and
            // rejects kinds outside 1 to 16 and volumes outside 0 to 2, the range the volume
            // config entries allow.
            if (ElementalVfxRpc.Headless || SourceType == null || kind <= 0 || kind > 16 ||
                volume < 0f || volume > 2f) return;
            if (kind == 15)
            {
                GameObject projectile = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(projectileId) : null;
                // When the projectile exists here, the loop rides on it. Otherwise a temporary
                // object starts at the sent position, moves at the sent velocity and is destroyed
                // after 2 s along with its child emitter.
                if (projectile != null) { FireAway(projectile); return; }
                GameObject origin = new GameObject("MT_FireFlightSoundOrigin") { transform = { position = position } };
                origin.AddComponent<MovingEmitter>().Velocity = velocity;
                FireAway(origin); UnityEngine.Object.Destroy(origin, 2f);
                return;
            }
            if (kind == 16 || kind == 2 || (kind >= 5 && kind <= 12)) { Generated(position, kind, volume); return; }
            // Kind 13 reads the spear's secondary attack and every other kind the primary attack.
            string name = kind == 1 ? "StaffFireball" : kind == 3 ? "StaffIceShards"
                : kind == 4 ? "StaffLightning" : kind == 13 ? "SpearFlint" : kind == 14 ? "troll_throw" : null;
            if (name == null) return;
            EffectList list;
            if (!NativeSounds.TryGetValue(name, out list))
            {
                list = WeaponSounds(name, kind == 13);
                NativeSounds[name] = list;
                if (list == null) Debug.LogWarning("[MT.Magic] No shot sounds on " + name + "; the staff launch sound remains available.");
            }
            if (list == null) return;
            // Effects are created with ZNetView.m_forceDisableInit set, and finally restores the
            // previous value even if Create throws.
            bool force = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // Every created instance is destroyed after 15 s, whatever its own lifetime.
                GameObject[] made = list.Create(position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                for (int i = 0; i < made.Length; i++)
                    if (made[i] != null) UnityEngine.Object.Destroy(made[i], 15f);
            }
            finally { ZNetView.m_forceDisableInit = force; }
        }

        /// <summary>
        /// Plays a generated clip once from a new object at the given position, mostly 3D
        /// (spatialBlend 0.85), audible from 2 to 35 m, with pitch jittered ±8%. Volume is 0.7 ×
        /// volume × HumVolume, which gives 0.42 for a volume of 0.6 at HumVolume 1. The object is
        /// destroyed after 1 s, longer than the 0.7 s maximum of CreateShot clips, and failures are
        /// logged rather than thrown.
        /// </summary>
        private static void Generated(Vector3 position, int kind, float volume)
        {
            object clip = MagicAudioBank.Shot(kind);
            if (clip == null || SourceType == null) return;
            try
            {
                GameObject emitter = new GameObject("MT_SonidoDisparo") { transform = { position = position } };
                Component source = emitter.AddComponent(SourceType);
                Set(source, "clip", clip); Set(source, "spatialBlend", 0.85f);
                Set(source, "minDistance", 2f); Set(source, "maxDistance", 35f);
                Set(source, "volume", 0.7f * volume * MagicSoundSettings.HumVolume);
                Set(source, "pitch", UnityEngine.Random.Range(0.92f, 1.08f));
                if (AudioMan.instance != null) Set(source, "outputAudioMixerGroup", AudioMan.instance.m_ambientMixer);
                SourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(source, null);
                UnityEngine.Object.Destroy(emitter, 1f);
            }
            catch (Exception e) { Debug.LogWarning("[MT.Magic] Generated shot sound: " + e.Message); }
        }

        /// <summary>
        /// Moves its object by Velocity each frame so the sound follows a projectile that isn't
        /// present locally.
        /// </summary>
        private sealed class MovingEmitter : MonoBehaviour
        {
            internal Vector3 Velocity;
            private void Update() { transform.position += Velocity * Time.deltaTime; }
        }
        /// <summary>
        /// Sets volume through a delegate bound to the AudioSource's setter, avoiding reflection
        /// every frame. Volume falls linearly from 0.9 × HumVolume to 0 over 1.5 s (0.45 ×
        /// HumVolume at 0.75 s), and then the emitter object is destroyed.
        /// </summary>
        private sealed class FadeOut : MonoBehaviour
        {
            private Action<float> _volume;
            private float _elapsed;
            internal void Init(Component source, PropertyInfo property)
            { _volume = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), source, property.GetSetMethod()); }
            private void Update()
            {
                _elapsed += Time.deltaTime;
                if (_volume != null) _volume(0.9f * Mathf.Clamp01(1f - _elapsed / 1.5f) * MagicSoundSettings.HumVolume);
                if (_elapsed >= 1.5f) Destroy(gameObject);
            }
        }

        /// <summary>Attaches the game's campfire loop to the flying projectile and fades it out.</summary>
        private static void FireAway(GameObject projectile)
        {
            object campfire = MagicAudioBank.Campfire();
            // Without a campfire clip, the generated flare shot (kind 5) plays once at the
            // projectile's current position instead.
            if (campfire == null) { Generated(projectile.transform.position, 5, 1f); return; }
            try
            {
                GameObject emitter = new GameObject("MT_FuegoVuela");
                // Parented with worldPositionStays false, so the emitter sits at the projectile's
                // origin and follows it in flight.
                emitter.transform.SetParent(projectile.transform, false);
                Component source = emitter.AddComponent(SourceType);
                Set(source, "clip", campfire); Set(source, "loop", true); Set(source, "spatialBlend", 1f);
                Set(source, "minDistance", 3f); Set(source, "maxDistance", 45f);
                Set(source, "pitch", 1.25f);
                Set(source, "volume", 0.9f * MagicSoundSettings.HumVolume);
                if (AudioMan.instance != null) Set(source, "outputAudioMixerGroup", AudioMan.instance.m_ambientMixer);
                SourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(source, null);
                emitter.AddComponent<FadeOut>().Init(source, SourceType.GetProperty("volume"));
            }
            catch (Exception e) { Debug.LogWarning("[MT.Magic] Fire flight sound: " + e.Message); }
        }

        /// <summary>
        /// Finds the item prefab through MagicFx.Prefab, then Jotunn's PrefabManager. From the
        /// item's and the chosen attack's start and trigger effects, it keeps only entries with a
        /// ZSFX or a prefab name starting with sfx, so visual effects are not spawned. Returns null
        /// when the prefab, item data or attack is missing or no sound entry is found.
        /// </summary>
        private static EffectList WeaponSounds(string prefabName, bool secondary)
        {
            GameObject prefab = MagicFx.Prefab(prefabName) ?? PrefabManager.Instance?.GetPrefab(prefabName);
            ItemDrop.ItemData.SharedData shared = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            Attack attack = shared == null ? null : (secondary ? shared.m_secondaryAttack : shared.m_attack);
            if (attack == null) return null;
            List<EffectList.EffectData> sounds = new List<EffectList.EffectData>();
            EffectList[] pool = { shared.m_startEffect, shared.m_triggerEffect, attack.m_startEffect, attack.m_triggerEffect };
            for (int p = 0; p < pool.Length; p++)
            {
                if (pool[p] == null || pool[p].m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData data in pool[p].m_effectPrefabs)
                {
                    if (data?.m_prefab != null && (data.m_prefab.GetComponentInChildren<ZSFX>(true) != null
                        || data.m_prefab.name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase)))
                        sounds.Add(data);
                }
            }
            return sounds.Count > 0 ? new EffectList { m_effectPrefabs = sounds.ToArray() } : null;
        }

        internal static void Clear() { NativeSounds.Clear(); }
        /// <summary>
        /// Reflection setter that silently skips any property the runtime type lacks.
        /// </summary>
        private static void Set(object source, string property, object value)
        { source.GetType().GetProperty(property)?.SetValue(source, value, null); }
    }
}
