/*
 * Plays a looping two-layer chant from two embedded WAV clips on an object placed 1.6 units above
 * a parent, crossfading from the low layer to the high one as charge rises. Preload loads the
 * clips once into static fields shared by every instance and skips this when headless. Attach
 * creates the object and two 3D sources, and Set starts both layers in sync. Update ramps volume
 * toward the configured murmur volume and disables the component after fading out, and OnDisable
 * stops the sources. Clear destroys the shared clips.
 */
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation;

internal sealed class RunicChant : MonoBehaviour
{
    private static AudioClip _lowClip, _highClip;

    private AudioSource _low, _high;
    private bool _active;
    private float _heat;
    private float _volume;

    internal static bool Available => _lowClip != null && _highClip != null;

    internal static void Preload()
    {
        if (Vfx.ElementalVfxRpc.Headless || Available) return;

        // Drops any half-loaded pair before retrying.
        Clear();
        _lowClip = EmbeddedAudioSample.LoadWavFromResource("Audio/runic_chant_low.wav", "MT_RunicChantLow");
        _highClip = EmbeddedAudioSample.LoadWavFromResource("Audio/runic_chant_high.wav", "MT_RunicChantHigh");
        if (!Available)
            Jotunn.Logger.LogWarning("Runic chant unavailable; using the original murmur.");
    }

    internal static RunicChant Attach(Transform parent)
    {
        var go = new GameObject("MT_RunicChant");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * 1.6f;
        var source = go.AddComponent<RunicChant>();
        source._low = source.CreateVoice();
        source._high = source.CreateVoice();
        // Stays disabled and silent until Set is called.
        source.enabled = false;
        return source;
    }

    private AudioSource CreateVoice()
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 16f;
        source.dopplerLevel = 0f;
        source.volume = 0f;
        return source;
    }

    internal void Set(bool active)
    {
        // Repeated calls do nothing. _active can only become true when both clips are loaded;
        // otherwise Update simply fades out and disables the component.
        if (active == _active) return;
        _active = active && Available;

        // If playback is still running during a fade-out, it resumes at its current position
        // instead of restarting.
        if (_active && !_low.isPlaying)
        {
            _low.clip = _lowClip;
            _high.clip = _highClip;

            // Both layers start together at the same random offset.
            var offset = Random.Range(0f, _lowClip.length);
            _low.time = offset;
            _high.time = offset;
            // Scheduling 30 ms ahead on the DSP clock starts both sources on the same audio sample
            // rather than in separate frames.
            var start = AudioSettings.dspTime + 0.03;
            _low.PlayScheduled(start);
            _high.PlayScheduled(start);
        }

        enabled = true;
    }

    internal void SetCharge(float heat) => _heat = float.IsNaN(heat) ? 0f : Mathf.Clamp01(heat);

    private void Update()
    {
        var target = _active && Vfx.MagicSoundSettings.Murmur != Vfx.MurmurVoice.Off
            ? Vfx.MagicSoundSettings.MurmurVolume
            : 0f;
        // Fades in at 1.5 volume units per second and out at 3. Example: 0 to 0.45 takes 0.3 s.
        _volume = Mathf.MoveTowards(_volume, target, Time.deltaTime * (_active ? 1.5f : 3f));

        var gain = _volume * Mathf.Clamp01(AudioMan.GetSFXVolume());
        // At heat 0.5 the two layers play at equal volume.
        var blend = Mathf.SmoothStep(0f, 1f, _heat);
        _low.volume = gain * (1f - blend);
        _high.volume = gain * blend;

        // Disables only once inactive and nearly silent, which triggers OnDisable.
        if (_active || _volume > 0.001f) return;
        enabled = false;
    }

    private void OnDisable()
    {
        _active = false;
        _volume = 0f;
        if (_low != null)
        {
            _low.Stop();
            _low.volume = 0f;
        }
        if (_high != null)
        {
            _high.Stop();
            _high.volume = 0f;
        }
    }

    internal static void Clear()
    {
        if (_lowClip != null) Destroy(_lowClip);
        if (_highClip != null) Destroy(_highClip);
        _lowClip = _highClip = null;
    }
}
