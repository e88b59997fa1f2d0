/*
 * Plays a 3D chronosphere sound for presentation only, from one shared clip loaded from an
 * embedded WAV resource. Create adds a source under a given parent, up to 16 at a time, and starts
 * it at the offset that "30 minus remaining" implies. Update then stops playback once the clip
 * reaches PauseAt. Release either discards the sound or, on natural expiry, detaches it and plays
 * the clip's tail from ResumeAt to the end. A static list tracks live instances for the cap and
 * for Cleanup, which stops everything and frees the clip.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Gravity
{
    /// <summary>Presentation copy of the original PCM strip; never feeds gameplay time.</summary>
    internal sealed class ChronosphereAudio : MonoBehaviour
    {
        /// <summary>
        /// Instances join in Create and leave in OnDestroy, so the count always reflects live
        /// sounds for the cap of 16.
        /// </summary>
        private static readonly List<ChronosphereAudio> Active =
            new List<ChronosphereAudio>();

        /// <summary>
        /// Clip offsets in seconds: playback holds at PauseAt, and the tail resumes at ResumeAt,
        /// skipping the part between.
        /// </summary>
        private const float PauseAt = 7.1f;
        private const float ResumeAt = 8.55f;

        /// <summary>
        /// Shared by all instances; it stays null when headless or when the load fails, and then
        /// Create returns null.
        /// </summary>
        private static AudioClip _clip;

        private AudioSource _source;

        internal static void Preload()
        {
            if (ElementalVfxRpc.Headless || _clip != null)
                return;
            _clip = EmbeddedAudioSample.LoadWavFromResource(
                "Audio/chronosphere_time.wav",
                "MT_ChronosphereTime");
        }

        /// <summary>
        /// Example: with remaining 25, elapsed is 5, which is below 6.6, so playback starts at 5 s.
        /// With remaining 22, elapsed is 8, so playback starts from 0.
        /// </summary>
        internal static ChronosphereAudio Create(Transform parent, float remaining)
        {
            if (ElementalVfxRpc.Headless || Active.Count >= 16)
                return null;
            Preload();
            if (_clip == null)
                return null;

            var go = new GameObject("MT_ChronosphereAudio");
            go.transform.SetParent(parent, false);
            var audio = go.AddComponent<ChronosphereAudio>();
            audio._source = go.AddComponent<AudioSource>();
            var source = audio._source;
            source.playOnAwake = false;
            source.clip = _clip;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 20f;
            source.maxDistance = 80f;
            source.dopplerLevel = 0f;
            source.priority = 64;
            if (AudioMan.instance != null)
                source.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            source.volume = Mathf.Clamp01(AudioMan.GetSFXVolume()) *
                            MagicSoundSettings.HumVolume;
            float elapsed = Mathf.Max(0f, 30f - remaining);
            // Any elapsed time at or past 0.5 s before the hold point restarts the clip from the
            // beginning.
            source.time = elapsed < PauseAt - 0.5f ? elapsed : 0f;
            source.Play();
            audio.enabled = true;
            Active.Add(audio);
            return audio;
        }

        /// <summary>
        /// Once it stops, the component disables itself, so later frames skip the check.
        /// </summary>
        private void Update()
        {
            // Purely cosmetic nearest-frame policy; exact elapsed time is not gameplay state.
            if (_source != null && _source.isPlaying && _source.time >= PauseAt)
            {
                _source.Stop();
                enabled = false;
            }
        }

        /// <summary>
        /// Anything other than a natural expiry with a valid source and clip just destroys the
        /// sound.
        /// </summary>
        internal void Release(bool naturalExpiry)
        {
            if (!naturalExpiry || _source == null || _clip == null)
            {
                Destroy(gameObject);
                return;
            }
            // Finish the held tail after its owning FX unit is already gone.
            transform.SetParent(null, true);
            // Disabled before replaying so Update cannot stop the tail, which starts past PauseAt.
            enabled = false;
            _source.Stop();
            _source.time = ResumeAt;
            _source.volume = Mathf.Clamp01(AudioMan.GetSFXVolume()) *
                MagicSoundSettings.HumVolume;
            _source.Play();
            // The object lives for the tail length plus 0.1 s, at least 0.2 s; a 10 s clip gives
            // 1.45 + 0.1 = 1.55 s.
            Destroy(gameObject, Mathf.Max(0.1f, _clip.length - ResumeAt) + 0.1f);
        }

        private void OnDestroy()
        {
            if (_source != null)
                _source.Stop();
            // Keeps the registry and the cap accurate however the object is destroyed.
            Active.Remove(this);
        }

        /// <summary>
        /// Destroy is deferred, so the list is cleared here directly. Freeing the clip makes the
        /// next Preload load it again.
        /// </summary>
        internal static void Cleanup()
        {
            for (int i = 0; i < Active.Count; i++)
            {
                if (Active[i] != null)
                {
                    if (Active[i]._source != null)
                        Active[i]._source.Stop();
                    Destroy(Active[i].gameObject);
                }
            }
            Active.Clear();
            if (_clip != null)
                Destroy(_clip);
            _clip = null;
        }
    }
}
