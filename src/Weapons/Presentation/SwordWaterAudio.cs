/*
 * Plays the water technique's wave sound through a fixed pool of eight 3D audio sources under a
 * given parent, all sharing one clip loaded from an embedded WAV. Initialize must run before Play.
 * Play takes the first idle voice, moves it to the requested point and starts it; if all eight are
 * busy, the sound is dropped. Dispose destroys the voices and the clip and clears both fields, so
 * Initialize can build them again.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>Audio espacial de la técnica Agua: un grupo de voces reutilizables para la oleada.</summary>
    internal static class SwordWaterAudio
    {
        private static AudioClip _wave;
        private static AudioSource[] _voices;

        internal static void Initialize(Transform parent)
        {
            // Does nothing on a headless server; once the pool exists, later calls do nothing,
            // even with a different parent.
            if (GUIManager.IsHeadless() || _voices != null)
            {
                return;
            }

            // If loading fails, the voices are still created, but Play returns early because the
            // clip is null.
            _wave = WeaponAudioSample.LoadWavFromResource(
                "Audio/river_cut_wave.wav", "MT_RiverCutWave");

            _voices = new AudioSource[8];
            for (int i = 0; i < _voices.Length; i++)
            {
                GameObject go = new GameObject("RiverCutAudioVoice");
                go.transform.SetParent(parent, false);
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // Fully 3D with logarithmic falloff from 3 m, no further attenuation beyond 55 m,
                // and no pitch shift from motion.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 3f;
                source.maxDistance = 55f;
                source.dopplerLevel = 0f;
                source.priority = 85;
                source.clip = _wave;
                _voices[i] = source;
            }
        }

        internal static void Play(Vector3 position)
        {
            if (!SwordPresentationConfig.AbilitySounds || _voices == null || _wave == null)
            {
                return;
            }

            // La primera voz libre reproduce la oleada en la posición dada.
            for (int i = 0; i < _voices.Length; i++)
            {
                AudioSource source = _voices[i];
                if (source != null && !source.isPlaying)
                {
                    source.transform.position = position;
                    // Scaled by the game's SFX volume, clamped to 0..1: a setting of 0.8 gives
                    // 0.68.
                    source.volume = 0.85f * Mathf.Clamp01(AudioMan.GetSFXVolume());
                    source.Play();
                    return;
                }
            }
        }

        internal static void Dispose()
        {
            if (_voices != null)
            {
                for (int i = 0; i < _voices.Length; i++)
                {
                    if (_voices[i] != null)
                    {
                        UnityEngine.Object.Destroy(_voices[i].gameObject);
                    }
                }
            }

            // Clearing the array lets a later Initialize rebuild the pool.
            _voices = null;
            if (_wave != null)
            {
                UnityEngine.Object.Destroy(_wave);
            }

            _wave = null;
        }
    }
}
