// Stand-in for the Unity engine's audio module (UnityEngine.AudioModule): nothing is played; each keeps what was set.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public static partial class AudioSettings
    {
        /// <summary>The audio clock: here the unscaled time since start.</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
    public sealed partial class AudioClip : Object
    {
        private float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public bool loadInBackground => false;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
            return c;
        }
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels)); return true; }
        /// <summary>
        /// Reads stop at the clip's end here, where Unity wraps around to its start.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_data.Length - offsetSamples * channels)); return true; }
        public bool LoadAudioData() => true;
    }
    public sealed partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop or Pause; in Unity it turns false when a non-looping
        /// clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        /// <summary>
        /// The delay is ignored and playback counts as started at once, where Unity starts it
        /// later.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        private readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> m_curves = new System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves.TryGetValue(type, out var c) ? c : null;
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = clip != null; }
        /// <summary>
        /// Does nothing here; Unity spawns a temporary object with an AudioSource to play the clip.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
    public sealed partial class AudioListener : Behaviour { public static float volume { get; set; } = 1f; public static bool pause { get; set; } }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object { public bool SetFloat(string name, float value) => true; public bool GetFloat(string name, out float value) { value = 0f; return true; } }
    public partial class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}
