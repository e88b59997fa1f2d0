/*
 * Keeps a fixed pool of four positioned AudioSources on child objects, fills it with clips taken
 * from the game's troll sound prefabs, and plays a random clip at a given point per slot. Awake
 * builds the sources, Warmup must run once ZNetScene exists before Play makes any sound, and Clear
 * stops every slot and drops the clips. OnDisable calls Clear, so after re-enabling, Warmup has to
 * run again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Touki.Aura
{
    /// <summary>Pooled world voices, each stopped before reuse.</summary>
    internal sealed class WarcryAudio : MonoBehaviour
    {
        internal const int Capacity = 4;
        private static readonly string[] Voices = { "sfx_troll_alerted", "sfx_troll_attacking" };
        private readonly AudioSource[] _sources = new AudioSource[Capacity];
        private AudioClip[] _clips;
        private float _volume = 1f;

        private void Awake()
        {
            // Fully 3D voices with no Doppler shift, fading logarithmically from 3 to 50 units.
            for (var i = 0; i < Capacity; i++)
            {
                var child = new GameObject("MT_Warcry_Voice");
                child.transform.SetParent(transform, false);
                var source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                source.dopplerLevel = 0f;
                source.minDistance = 3f;
                source.maxDistance = 50f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                _sources[i] = source;
            }
        }

        internal void Warmup()
        {
            // Clearing first means a failed warmup leaves no stale clips behind.
            Clear();
            var scene = ZNetScene.instance;
            if (scene == null) return;
            var clips = new List<AudioClip>();
            for (var i = 0; i < Voices.Length; i++)
            {
                var prefab = scene.GetPrefab(Voices[i]);
                // Searches inactive children as well.
                var entry = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
                if (entry == null || entry.m_audioClips == null) continue;
                for (var j = 0; j < entry.m_audioClips.Length; j++)
                {
                    var clip = entry.m_audioClips[j];
                    if (clip == null) continue;
                    clips.Add(clip);
                    // Loads the clip's sample data now rather than on its first play.
                    clip.LoadAudioData();
                }
                // clips gathers across both voices, so a later voice without clips of its own
                // still reaches this step when an earlier one had some; _volume ends up from the
                // last entry that passes.
                if (clips.Count == 0) continue;
                _volume = Mathf.Clamp01(entry.m_maxVol);
                var template = entry.GetComponent<AudioSource>();
                for (var j = 0; j < Capacity; j++)
                {
                    // Each source takes a mixer group only while it has none, so the first
                    // template found wins.
                    if (template != null && _sources[j].outputAudioMixerGroup == null)
                        _sources[j].outputAudioMixerGroup = template.outputAudioMixerGroup;
                }
            }
            if (clips.Count > 0) _clips = clips.ToArray();
            else Debug.LogWarning("MT Touki: no native warcry voice with audio clips was available.");
        }

        internal void Play(int slot, Vector3 origin)
        {
            if (_clips == null || _clips.Length == 0) return;
            // slot must be 0 to 3; any other index throws.
            var source = _sources[slot];
            // Stopping first lets a reused slot cut off its previous voice.
            source.Stop();
            source.transform.position = origin;
            // The int overload of Random.Range excludes its upper bound, so any clip in the array
            // can be picked.
            source.clip = _clips[Random.Range(0, _clips.Length)];
            source.pitch = 1f;
            source.volume = _volume;
            source.Play();
        }

        internal void Stop(int slot)
        {
            if (_sources[slot] == null) return;
            _sources[slot].Stop();
            // Dropping the clip leaves the slot silent until the next Play.
            _sources[slot].clip = null;
        }

        internal void Clear()
        {
            for (var i = 0; i < Capacity; i++) Stop(i);
            _clips = null;
        }

        private void OnDisable() => Clear();
    }
}
