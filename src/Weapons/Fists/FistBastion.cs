/*
 * Holds the fist Bastion ability's stored charge, its sound playback and its shared mesh assets.
 * FistBastionReserve banks blocked damage and push force up to caps, then pays them out in equal
 * shares across a number of punches set by rank, and it rejects repeated or stale attack ids.
 * FistBastionAudio resolves four sound cues when it is constructed and plays them round-robin
 * through four pooled 3D audio sources. FistBastionModel loads the part meshes and one palette
 * material once, and its mesh accessors return null until Preload has run.
 */
using System;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Sword;
using PRIRONOR.Weapons.Talents;
using UnityEngine;
using Jotunn.Managers;

namespace PRIRONOR.Weapons.Fists
{
    /// <summary>
    /// Punches starts at zero, so Charge and Release do nothing until Reset has been called with a
    /// rank that yields punches.
    /// </summary>
    internal sealed class FistBastionReserve
    {
        /// <summary>
        /// Upper bound on stored Damage, set by Reset; a cap of 0 keeps Damage at zero because
        /// Accumulate clamps every sum to the cap.
        /// </summary>
        float _damageCap;
        /// <summary>
        /// Id of the last attack that drew a release; Release accepts only strictly larger ids, so
        /// one attack spends at most one share and older ids are ignored.
        /// </summary>
        long _lastAttack;

        internal float Damage { get; private set; }
        internal float Force { get; private set; }
        internal int Punches { get; private set; }

        internal void Reset(float capacity, int rank)
        {
            // Clear runs first so a new capacity or rank never inherits stored charge or the
            // previous attack id.
            Clear();
            // A capacity that fails Finite becomes 0, and a negative one is raised to 0, e.g. -5
            // gives 0 and 150 gives 150.
            _damageCap = FistBastionRules.Finite(capacity) ? Math.Max(0f, capacity) : 0f;
            Punches = FistBastionRules.Punches(rank);
        }

        internal void Charge(float damage, float force)
        {
            if (Punches <= 0) return;
            Damage = Accumulate(Damage, damage, _damageCap);
            // Force has a fixed cap of 40 that does not depend on the damage capacity.
            Force = Accumulate(Force, force, 40f);
        }

        static float Accumulate(float current, float incoming, float cap)
        {
            if (!FistBastionRules.Finite(incoming) || incoming <= 0f) return current;
            // The incoming value is clipped to the cap, then the sum is clipped again. Example
            // with cap 100: current 70 plus incoming 50 gives min(100, 120) = 100. Non-positive
            // incoming, or incoming that fails Finite, leaves current unchanged.
            return Math.Min(cap, current + Math.Min(cap, incoming));
        }

        /// <summary>
        /// Lowers only Damage and floors it at zero; Force, Punches and the attack id are
        /// untouched.
        /// </summary>
        internal void Absorb(float amount) { Damage = Math.Max(0f, Damage - amount); }

        internal bool Release(long attack, out float damage, out float force)
        {
            damage = force = 0f;
            // Rejects ids of zero or below, ids not newer than the last release, an exhausted
            // reserve, and a reserve with nothing stored. The out values stay 0 in each of these
            // cases.
            if (attack <= 0 || attack <= _lastAttack || Punches <= 0 || (Damage <= 0f && Force <= 0f)) return false;
            _lastAttack = attack;
            // Each release takes an equal share of what remains. With 90 damage and 3 punches the
            // releases are 90/3 = 30, then 60/2 = 30, then 30/1 = 30. Any Charge between releases
            // raises the later shares.
            damage = Damage / Punches;
            force = Force / Punches;
            Damage = Math.Max(0f, Damage - damage);
            Force = Math.Max(0f, Force - force);
            Punches--;
            return true;
        }

        /// <summary>
        /// The cap is zeroed too, so Charge adds nothing until the next Reset.
        /// </summary>
        internal void Clear() { Force = Damage = _damageCap = 0f; Punches = 0; _lastAttack = 0; }
    }

    internal sealed class FistBastionAudio
    {
        /// <summary>
        /// Index of the voice the next Play uses. It cycles through the four sources, so up to four
        /// cues can overlap and a fifth cue cuts off the oldest one.
        /// </summary>
        int _next;
        readonly Transform _root;
        readonly ZSFX[] _cues = new ZSFX[4];
        readonly AudioSource[] _voices = new AudioSource[4];

        internal FistBastionAudio(Player player, Transform root)
        {
            _root = root;
            ItemDrop.ItemData.SharedData shared = player.GetCurrentWeapon()?.m_shared;
            // Each cue comes first from the player's or the equipped weapon's effect list, then
            // from a named prefab. Cue 4 falls back to cue 2 when the weapon has no usable destroy
            // effect.
            _cues[0] = Find(player.m_perfectBlockEffect) ?? Prefab("sfx_perfectblock");
            _cues[1] = Find(shared?.m_blockEffect) ?? Prefab("sfx_metal_blocked") ?? Prefab("sfx_wood_blocked");
            _cues[2] = Find(shared?.m_triggerEffect) ?? Prefab("sfx_sword_swing");
            _cues[3] = Find(shared?.m_destroyEffect) ?? _cues[1];
            for (int i = 0; i < _voices.Length; i++)
            {
                // Voices are parented to root and keep their local transform, so the fully 3D
                // sound follows root, with linear falloff between 2 and 35 metres.
                GameObject voice = new GameObject("BastionAudio");
                voice.transform.SetParent(root, false);
                _voices[i] = voice.AddComponent<AudioSource>();
                _voices[i].playOnAwake = false;
                _voices[i].loop = false;
                _voices[i].spatialBlend = 1f;
                _voices[i].minDistance = 2f;
                _voices[i].maxDistance = 35f;
                _voices[i].rolloffMode = AudioRolloffMode.Linear;
            }
        }

        /// <summary>
        /// Returns the first ZSFX that has at least one clip, searching in effect order and then in
        /// child order, with inactive children included. Disabled entries and entries without a
        /// prefab are skipped, and a null list yields null.
        /// </summary>
        static ZSFX Find(EffectList list)
        {
            EffectList.EffectData[] effects = list?.m_effectPrefabs;
            if (effects == null) return null;
            for (int i = 0; i < effects.Length; i++)
            {
                EffectList.EffectData effect = effects[i];
                if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
                ZSFX[] sounds = effect.m_prefab.GetComponentsInChildren<ZSFX>(true);
                for (int j = 0; j < sounds.Length; j++)
                    if (sounds[j].m_audioClips != null && sounds[j].m_audioClips.Length != 0) return sounds[j];
            }
            return null;
        }

        static ZSFX Prefab(string name)
        {
            // Yields null while no ZNetScene instance exists, so the fallback chains in the
            // constructor can end in a null cue.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
        }

        internal void Play(int sound)
        {
            // Sound indices are 1-based (1..4 map to _cues[0..3]), so 0 or any out-of-range value
            // plays nothing, as does turning ability sounds off.
            if (!SwordPresentationConfig.AbilitySounds || sound < 1 || sound > _cues.Length) return;
            ZSFX cue = _cues[sound - 1];
            AudioClip[] clips = cue != null ? cue.m_audioClips : null;
            if (clips == null || clips.Length == 0)
            {
                // With no usable clip, cue 3 falls back to SwordSonicAudio and every other cue
                // falls back to ClubGuardAudio, both at root's position. Nothing plays if root is
                // null.
                if (_root != null)
                {
                    if (sound == 3) SwordSonicAudio.Launch(_root.position);
                    else ClubGuardAudio.Play(_root.position);
                }
                return;
            }
            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip == null) return;
            AudioSource voice = _voices[_next];
            _next = (_next + 1) % _voices.Length;
            // The reused voice is stopped first so the new clip replaces whatever it was still
            // playing.
            voice.Stop();
            AudioSource template = cue.GetComponent<AudioSource>();
            // The mixer group is copied from the cue's own AudioSource when it has one, otherwise
            // it is cleared.
            voice.outputAudioMixerGroup = template != null ? template.outputAudioMixerGroup : null;
            // Pitch and volume are drawn between the cue's bounds, then clamped to 0.1–3 and 0–1.
            voice.pitch = Mathf.Clamp(UnityEngine.Random.Range(cue.m_minPitch, cue.m_maxPitch), .1f, 3f);
            voice.volume = Mathf.Clamp01(UnityEngine.Random.Range(cue.m_minVol, cue.m_maxVol));
            voice.clip = clip;
            voice.Play();
        }

        internal void Stop()
        {
            for (int i = 0; i < _voices.Length; i++)
                if (_voices[i] != null) _voices[i].Stop();
        }
    }

    /// <summary>
    /// Meshes follow Parts order: index 0 is the frame, indices 1–4 are the cells (Cell(0) is
    /// upper_left) and the last index is the knuckles.
    /// </summary>
    internal static class FistBastionModel
    {
        internal static Material Surface { get; private set; }
        internal static Mesh Frame => Meshes[0];
        internal static Mesh Cell(int index) => Meshes[index + 1];
        internal static Mesh Knuckles => Meshes[Meshes.Length - 1];

        internal static void Preload()
        {
            // Skipped once Surface exists or when running headless, so repeated calls are cheap
            // and no render assets load without a GUI.
            if (Surface != null || GUIManager.IsHeadless()) return;
            System.Reflection.Assembly assembly = typeof(FistBastionModel).Assembly;
            for (int i = 0; i < Parts.Length; i++)
            {
                Meshes[i] = SwordEmbeddedModel.LoadGeometry(assembly, "fist_bastion_" + Parts[i]);
                // A missing mesh throws before Surface is set, so a later Preload retries the
                // whole load. Meshes loaded before the failure stay in the array.
                if (Meshes[i] == null) throw new InvalidOperationException("Missing Blender Bastion mesh: " + Parts[i]);
            }
            Shader shader = SwordVisualResources.FindShader("Sprites/Default");
            Texture2D palette = SwordEmbeddedModel.LoadTextureDirect(assembly, "fist_bastion_palette.png");
            if (shader == null || palette == null) throw new InvalidOperationException("Missing Bastion palette/shader.");
            // Point filtering keeps each palette texel's colour unblended with its neighbours.
            palette.filterMode = FilterMode.Point;
            Surface = SwordVisualResources.Counted(new Material(shader));
            Surface.name = "MT_BastionBlenderEnergy";
            Surface.SetTexture("_MainTex", palette);
            // Queue 3000 is Unity's transparent render queue.
            Surface.renderQueue = 3000;
        }

        internal static void Clear()
        {
            // Only the material is destroyed; mesh references are just dropped, and the next
            // Preload reloads every part.
            if (Surface != null) UnityEngine.Object.Destroy(Surface);
            Surface = null;
            for (int i = 0; i < Meshes.Length; i++) Meshes[i] = null;
        }

        static readonly string[] Parts = { "frame", "upper_left", "upper_right", "lower_left", "lower_right", "knuckles" };
        static readonly Mesh[] Meshes = new Mesh[Parts.Length];
    }
}
