/*
 * Plays a chime at a world position when a circle activates. Awake sets up two pooled 3D audio
 * sources and synthesizes a fallback tone. Once vanilla prefabs are available, it borrows the
 * clips from the ward's activation effect. The static Play reaches the live component through
 * _instance and uses the first idle source, choosing a random borrowed clip or the fallback.
 * OnDestroy releases everything it created.
 */
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Teleport.UI
{
    internal sealed class CircleActivationFeedback : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points to this object, so the
        /// static Play always reaches the current live component.
        /// </summary>
        private static CircleActivationFeedback _instance;
        /// <summary>
        /// Two pooled voices. A Play call made while both are busy is dropped rather than cutting
        /// off a sound already playing.
        /// </summary>
        private readonly AudioSource[] _voices = new AudioSource[2];
        /// <summary>
        /// Clips borrowed from the ward prefab. This stays null until PrepareWardSound finds some,
        /// and while it is null Play uses _fallback.
        /// </summary>
        private AudioClip[] _clips;
        private AudioClip _fallback;

        private void Awake()
        {
            _instance = this;
            _fallback = CreateChime();

            for (int i = 0; i < _voices.Length; i++)
            {
                GameObject voice = new GameObject("RunicActivationSound");
                voice.transform.SetParent(transform, false);
                AudioSource source = voice.AddComponent<AudioSource>();
                _voices[i] = source;
                source.playOnAwake = false;
                source.loop = false;
                // Fully 3D sound: full level within 3 units, logarithmic falloff out to 30 units,
                // and no Doppler pitch shift.
                source.spatialBlend = 1f;
                source.minDistance = 3f;
                source.maxDistance = 30f;
                source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
            }

            // Vanilla prefabs are not loaded yet during Awake, so the clip lookup waits for this
            // event. OnDestroy removes the handler.
            PrefabManager.OnVanillaPrefabsAvailable += PrepareWardSound;
        }

        private void PrepareWardSound()
        {
            GameObject ward = PrefabManager.Instance.GetPrefab("guard_stone");
            // Each step tolerates a missing prefab, component or effect list, and leaves _clips
            // null.
            PrivateArea area = ward != null ? ward.GetComponent<PrivateArea>() : null;
            EffectList.EffectData[] activation = area != null ? area.m_activateEffect?.m_effectPrefabs : null;
            if (activation == null)
                return;

            for (int i = 0; i < activation.Length; i++)
            {
                GameObject effect = activation[i]?.m_prefab;
                if (effect == null)
                    continue;

                // Inactive children are included. The first ZSFX with a non-empty clip array wins
                // and ends the search.
                ZSFX[] sounds = effect.GetComponentsInChildren<ZSFX>(true);
                for (int j = 0; j < sounds.Length; j++)
                {
                    if (sounds[j].m_audioClips != null && sounds[j].m_audioClips.Length > 0)
                    {
                        _clips = sounds[j].m_audioClips;
                        return;
                    }
                }
            }
        }

        internal static void Play(Vector3 position)
        {
            CircleActivationFeedback feedback = _instance;
            // Does nothing before Awake, after destruction, or while the component is disabled.
            if (feedback == null || !feedback.isActiveAndEnabled)
                return;

            for (int i = 0; i < feedback._voices.Length; i++)
            {
                AudioSource source = feedback._voices[i];
                if (source == null || source.isPlaying)
                    continue;

                source.transform.position = position;
                // Random.Range with int bounds excludes the upper bound, so any index from 0 to
                // Length-1 can be picked.
                source.clip = feedback._clips != null
                    ? feedback._clips[Random.Range(0, feedback._clips.Length)]
                    : feedback._fallback;
                // Scaled by the game's SFX volume clamped to 0..1; for example, a setting of 0.5
                // gives 0.35.
                source.volume = 0.7f * Mathf.Clamp01(AudioMan.GetSFXVolume());
                source.Play();
                return;
            }
        }

        private static AudioClip CreateChime()
        {
            // The sample count equals the sample rate, so the clip lasts one second and elapsed
            // runs from 0 to just under 1.
            const int sampleCount = 22050;
            float[] data = new float[sampleCount];
            for (int i = 0; i < data.Length; i++)
            {
                float elapsed = i / (float)sampleCount;
                // The envelope rises linearly over the first 25 ms, decays exponentially, and
                // fades linearly to zero over the last 0.1 s so the clip ends silent. At elapsed
                // 0.5 it is 1 × e^-2.5 ≈ 0.082; at 0.95 the last factor halves e^-4.75 to about
                // 0.004.
                float envelope = Mathf.Clamp01(elapsed / 0.025f)
                    * Mathf.Exp(-elapsed * 5f)
                    * Mathf.Clamp01((1f - elapsed) / 0.1f);
                // Three sine partials at 440, 660 and 880 Hz with amplitudes summing to 0.63, so
                // with an envelope of at most 1 the samples stay within ±0.63.
                float tone = Mathf.Sin(elapsed * 2f * Mathf.PI * 440f) * 0.35f
                    + Mathf.Sin(elapsed * 2f * Mathf.PI * 660f) * 0.2f
                    + Mathf.Sin(elapsed * 2f * Mathf.PI * 880f) * 0.08f;
                data[i] = envelope * tone;
            }

            // Mono and not streamed. This component owns the clip and destroys it in OnDestroy.
            AudioClip clip = AudioClip.Create("MT_RunestoneActivation", data.Length, 1, sampleCount, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void OnDisable()
        {
            for (int i = 0; i < _voices.Length; i++)
            {
                if (_voices[i] != null)
                    _voices[i].Stop();
            }
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= PrepareWardSound;
            // Stops both voices before their objects are destroyed.
            OnDisable();
            for (int i = 0; i < _voices.Length; i++)
            {
                if (_voices[i] != null)
                    Destroy(_voices[i].gameObject);
            }

            if (_fallback != null)
                Destroy(_fallback);
            // Avoids clearing a newer instance that replaced this one in its own Awake.
            if (_instance == this)
                _instance = null;
        }
    }
}
