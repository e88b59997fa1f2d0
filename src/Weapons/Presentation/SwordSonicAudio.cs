/*
 * Plays the sword's supersonic sounds through a pool of sixteen 3D AudioSources. Two clips are
 * synthesized in code: a short air release and a longer crack. Three launch samples and a snap
 * sample are loaded from embedded WAV resources. Initialize must run first; before it, after
 * Dispose, or on a headless server, every play call returns without sound. Each play takes the
 * first idle voice, moves it to the position, scales its volume by the game's SFX volume and
 * starts it, and when all sixteen voices are busy the sound is dropped.
 */
using UnityEngine;
using Jotunn.Managers;
using PRIRONOR.Weapons.Runtime;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class SwordSonicAudio
    {
        /// <summary>
        /// Order matters: AirCutClip reads index 2, and Launch cycles through the entries in this
        /// order.
        /// </summary>
        private static readonly string[] LaunchSamples =
        {
            "supersonic_swipe",
            "supersonic_whipturn",
            "supersonic_aircut"
        };

        private static AudioClip _release, _crack, _snap;
        private static AudioClip[] _launches;
        private static int _nextLaunch;
        /// <summary>
        /// Null until Initialize has loaded the samples, and null again after Dispose.
        /// </summary>
        internal static AudioClip AirCutClip => _launches == null ? null : _launches[2];
        private static AudioSource[] _voices;

        internal static void Initialize(Transform parent)
        {
            // The voice array doubles as the initialized flag, so a second call keeps the existing
            // clips and voices; Dispose clears it so Initialize can rebuild everything.
            if (GUIManager.IsHeadless() || _voices != null)
            {
                return;
            }

            _release = Create("MT_AirRelease", false);
            _crack = Create("MT_SonicCrack", true);
            _launches = new AudioClip[LaunchSamples.Length];
            for (int i = 0; i < LaunchSamples.Length; i++)
            {
                _launches[i] = WeaponAudioSample.LoadWavFromResource(
                    "Audio/" + LaunchSamples[i] + ".wav", LaunchSamples[i]);
            }

            _nextLaunch = 0;
            _snap = WeaponAudioSample.LoadWavFromResource(
                "Audio/supersonic_snap.wav", "MT_SupersonicSnap");
            // Voices are children of the given parent so they move and are destroyed with it; each
            // is a non-looping 3D one-shot with logarithmic falloff between 2.5 and 65 units and
            // no Doppler shift.
            _voices = new AudioSource[16];
            for (int i = 0; i < _voices.Length; i++)
            {
        var go = new GameObject("SonicPressureVoice");
                go.transform.SetParent(parent, false);
                var source = go.AddComponent<AudioSource>();
                _voices[i] = source;
                source.playOnAwake = false; source.loop = false; source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = 2.5f;
                source.maxDistance = 65f; source.dopplerLevel = 0f; source.priority = 90;
            }
        }

        internal static void Launch(Vector3 position)
        {
            if (!SwordPresentationConfig.AbilitySounds || _launches == null)
            {
                return;
            }
            // Rotate complete iconic cuts so consecutive casts do not blend into
            // an aggregate tone.
            PlayClip(position, _launches[_nextLaunch], 0.85f, Random.Range(0.97f, 1.03f));
            // Advance the rotation with wraparound; with three samples the order is 0, 1, 2, 0, so
            // the same cut never plays twice in a row.
            _nextLaunch = (_nextLaunch + 1) % _launches.Length;
        }
        private static void PlayClip(Vector3 position, AudioClip clip, float volume, float pitch)
        {
            if (!SwordPresentationConfig.AbilitySounds || _voices == null || clip == null)
            {
                return;
            }
            // First-fit search: the lowest-numbered idle voice wins, and when the pool is full the
            // new sound is dropped rather than cutting off one already playing.
            for (int i = 0; i < _voices.Length; i++)
            {
                var source = _voices[i];
                if (source == null || source.isPlaying)
                {
                    continue;
                }
                source.transform.position = position;
                source.clip = clip;
                // SFX volume is clamped to 0..1, so a launch at 0.85 with SFX volume at 0.5 plays
                // at 0.425.
                source.volume = volume * Mathf.Clamp01(AudioMan.GetSFXVolume());
                source.pitch = pitch;
                source.Play();
                return;
            }
        }

        internal static void Play(Vector3 position, bool crack = false)
        {
            if (!SwordPresentationConfig.AbilitySounds || _voices == null)
            {
                return;
            }
            for (int i = 0; i < _voices.Length; i++)
            {
                var source = _voices[i];
                if (source == null || source.isPlaying)
                {
                    continue;
                }
                source.transform.position = position;
                source.clip = crack ? _crack : _release;
                // The crack plays louder (0.75) than the release (0.45), both at normal pitch.
                source.volume = (crack ? 0.75f : 0.45f) * Mathf.Clamp01(AudioMan.GetSFXVolume());
                source.pitch = 1f;
                source.Play();
                return;
            }
        }

        /// <summary>
        /// Builds a mono 44.1 kHz clip from xorshift noise with a fixed seed, so both clips come
        /// out identical on every run: the crack lasts 0.48 s (21168 samples) and the release 0.22
        /// s (9702 samples).
        /// </summary>
        private static AudioClip Create(string name, bool crack)
        {
            int n = Mathf.RoundToInt(44100 * (crack ? 0.48f : 0.22f));
            var voice = new float[n];
            uint seed = 167903u;
            float smooth = 0f, previous = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                // The low 16 bits map to about -1..1: a value of 0 gives -1 and 65535 gives 1.
                float raw = ((seed & 65535) / 32767.5f) - 1f;
                // smooth is a one-pole low-pass of the noise that moves 15% toward each new value;
                // edge is the difference from the previous sample and keeps only the sharp
                // high-frequency part.
                smooth += (raw - smooth) * 0.15f;
                float edge = raw - previous; previous = raw;
                // Fades in over 1.5 ms (about 66 samples) so the clip does not start with a click.
                float envelope = Mathf.Clamp01(t / 0.0015f);
                float air = smooth * Mathf.Exp(-t * (crack ? 16f : 28f));
                // The phase 2π(105t − 55t²) gives a tone that slides down from 105 Hz at 110 Hz
                // per second, reaching about 52 Hz at the end of the crack, while decaying with
                // exp(−26t).
                float body = Mathf.Sin(Mathf.PI * 2f * (105f * t - 55f * t * t)) * Mathf.Exp(-t * 26f);
                float impact = edge * Mathf.Exp(-t * 330f);
                // Bright secondary strike keeps the dark impact readable when this
                // one-shot clip is played through the game’s compressed SFX mix.
                float delayed = t < 0.018f ? 0f : edge * Mathf.Exp(-(t - 0.018f) * 260f);
                // The release mixes only decaying air and a little impact; the body tone and the
                // delayed strike are added only for the crack.
                float sample = crack ? air * 0.30f + body * 0.38f + impact * 0.55f + delayed * 0.30f : air * 0.75f + impact * 0.12f;
                // Clamped to ±0.95 so the summed layers cannot exceed full scale.
                voice[i] = Mathf.Clamp(sample * envelope, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(voice, 0);
            return clip;
        }

        /// <summary>
        /// Quieter than a launch (0.4) and at fixed pitch; it plays nothing while _snap is null.
        /// </summary>
        internal static void Snap(Vector3 position)
        {
            PlayClip(position, _snap, 0.4f, 1f);
        }

        /// <summary>
        /// Destroys the voice objects and every clip, then nulls the fields so play calls go silent
        /// and Initialize can run again.
        /// </summary>
        internal static void Dispose()
        {
            if (_voices != null)
            {
                for (int i = 0; i < _voices.Length; i++)
                {
                    if (_voices[i] != null)
                    {
                        Object.Destroy(_voices[i].gameObject);
                    }
                }
            }
            _voices = null;
            if (_release != null) Object.Destroy(_release);
            if (_crack != null) Object.Destroy(_crack);
            if (_launches != null)
            {
                for (int i = 0; i < _launches.Length; i++)
                {
                    if (_launches[i] != null) Object.Destroy(_launches[i]);
                }
            }
            _launches = null;
            _nextLaunch = 0;
            if (_snap != null) Object.Destroy(_snap);
            _snap = null;
            _crack = null; _release = null;
        }
    }
}
