/*
 * Plays a knife wielder's own weapon swing sounds at a chosen world point, through a pool of eight
 * 3D audio sources parented to the actor. Prepare adds the component once and binds the held
 * knife's shared item data, which caches up to three sound cues for the primary attack and three
 * for the secondary. Play picks the cue set by whether the current attack is secondary, plays each
 * distinct cue once on the next pooled voice, and falls back to a generic sound when none could be
 * played. Voices are reused in rotation, so a new cue cuts off whatever the oldest-started voice
 * was playing.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>R-03：风刃使用自身攻击刀刃切风音源，以付诸实施的落点定位。</summary>
    internal sealed class KnifeAttackAudio : MonoBehaviour
    {
        /// <summary>
        /// Reads whether the humanoid's current attack is its secondary one; Play uses it to choose
        /// between the two cue sets.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool>
            Secondary = PRIRONOR.Foundation.Public.Npc.ValheimAi.CurrentAttackIsSecondary;
        /// <summary>
        /// Eight voices are used in rotation, so at most eight cues overlap; a ninth Emit reuses
        /// and stops the first voice.
        /// </summary>
        private readonly AudioSource[] _voices = new AudioSource[8];
        /// <summary>
        /// In both cue arrays, slot 0 holds the item's own trigger effect, slot 1 the attack start
        /// effect and slot 2 the attack trigger effect; a slot is null where no usable sound was
        /// found.
        /// </summary>
        private readonly ZSFX[] _primary = new ZSFX[3];
        private readonly ZSFX[] _secondary = new ZSFX[3];
        /// <summary>
        /// The shared data the cues were last read from; Bind compares by reference to skip
        /// rereading.
        /// </summary>
        private ItemDrop.ItemData.SharedData _shared;
        private int _next;

        /// <summary>
        /// Builds the voice pool once, with local placement under the actor, full 3D blend, and a
        /// linear fade from 3 to 50 metres.
        /// </summary>
        private void Awake()
        {
            for (var i = 0; i < _voices.Length; i++)
            {
                var go = new GameObject("KnifeAttackVoice");
                go.transform.SetParent(transform, false);
                var voice = go.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.loop = false;
                voice.spatialBlend = 1f;
                voice.minDistance = 3f;
                voice.maxDistance = 50f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                _voices[i] = voice;
            }
        }

        /// <summary>
        /// Returns without adding anything on a headless instance, with ability sounds off, or when
        /// the held weapon's skill is not knives.
        /// </summary>
        internal static void Prepare(Humanoid actor)
        {
            if (actor == null || GUIManager.IsHeadless() || !SwordPresentationConfig.AbilitySounds
                || actor.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Knives)
            {
                return;
            }

            var audio = actor.GetComponent<KnifeAttackAudio>();
            if (audio == null)
            {
                audio = actor.gameObject.AddComponent<KnifeAttackAudio>();
            }
            audio.Bind(actor.GetCurrentWeapon().m_shared);
        }

        internal static void Play(Humanoid actor, Vector3 point)
        {
            if (actor == null || !SwordPresentationConfig.AbilitySounds
                || PRIRONOR.Weapons.Knives.KnifeVeilSilence.Veiled(actor))
            {
                return;
            }
            // Rebinds in case the weapon changed; when Prepare returned early and no component was
            // ever added, the lookup below finds none and nothing plays, not even the fallback.
            Prepare(actor);
            var audio = actor.GetComponent<KnifeAttackAudio>();
            if (audio == null)
            {
                return;
            }
            var cues = Secondary(actor) ? audio._secondary : audio._primary;
            var played = false;
            for (var i = 0; i < cues.Length; i++)
            {
                if (cues[i] == null)
                {
                    continue;
                }
                // The same ZSFX can fill several slots, so earlier slots are scanned and only the
                // first occurrence plays; cues {A, B, A} play A and B.
                var duplicate = false;
                for (var earlier = 0; earlier < i; earlier++)
                {
                    duplicate |= ReferenceEquals(cues[earlier], cues[i]);
                }
                if (!duplicate)
                {
                    played |= audio.Emit(cues[i], point);
                }
            }
            // 一个音源都没放出来时，改用通用音效，绝不静默缺席。
            if (!played)
            {
                SwordSonicAudio.Launch(point);
            }
        }

        /// <summary>
        /// The same shared data keeps its cached cues; any other reference rereads both sets.
        /// </summary>
        private void Bind(ItemDrop.ItemData.SharedData shared)
        {
            if (ReferenceEquals(_shared, shared))
            {
                return;
            }
            _shared = shared;
            Read(_primary, shared, shared.m_attack);
            Read(_secondary, shared, shared.m_secondaryAttack);
        }

        /// <summary>
        /// A missing attack leaves slots 1 and 2 null through the null-conditional access.
        /// </summary>
        private static void Read(ZSFX[] cues, ItemDrop.ItemData.SharedData shared, Attack attack)
        {
            cues[0] = Find(shared.m_triggerEffect);
            cues[1] = Find(attack?.m_startEffect);
            cues[2] = Find(attack?.m_triggerEffect);
        }

        /// <summary>
        /// Returns the first ZSFX with at least one clip, searching inactive children too, from the
        /// first enabled effect prefab that has one; later effects are not examined after a match.
        /// </summary>
        private static ZSFX Find(EffectList list)
        {
            var effects = list?.m_effectPrefabs;
            if (effects == null)
            {
                return null;
            }
            for (var i = 0; i < effects.Length; i++)
            {
                var effect = effects[i];
                if (effect == null || !effect.m_enabled || effect.m_prefab == null)
                {
                    continue;
                }
                foreach (var cue in effect.m_prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    if (cue.m_audioClips != null && cue.m_audioClips.Length > 0)
                    {
                        return cue;
                    }
                }
            }
            return null;
        }

        private bool Emit(ZSFX cue, Vector3 point)
        {
            var clips = cue.m_audioClips;
            if (clips == null || clips.Length == 0)
            {
                return false;
            }
            // Integer Random.Range excludes its upper bound, so any index from 0 to Length-1 can
            // be drawn.
            var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip == null)
            {
                return false;
            }
            var voice = _voices[_next];
            // Advances the ring index before playing, wrapping 7 back to 0.
            _next = (_next + 1) % _voices.Length;
            voice.Stop();
            voice.transform.position = point;
            var source = cue.GetComponent<AudioSource>();
            // Routes through the cue's own AudioSource mixer group when it has one, otherwise
            // through no group.
            voice.outputAudioMixerGroup = source != null ? source.outputAudioMixerGroup : null;
            voice.volume = Mathf.Clamp01(UnityEngine.Random.Range(cue.m_minVol, cue.m_maxVol));
            // Volume is clamped to 0..1 and pitch to 0.1..3; a rolled pitch of 3.4 plays at 3.
            voice.pitch = Mathf.Clamp(UnityEngine.Random.Range(cue.m_minPitch, cue.m_maxPitch), 0.1f, 3f);
            voice.clip = clip;
            voice.Play();
            return true;
        }

        /// <summary>
        /// Halts every pooled voice when the component is disabled.
        /// </summary>
        private void OnDisable()
        {
            for (var i = 0; i < _voices.Length; i++)
            {
                if (_voices[i] != null)
                {
                    _voices[i].Stop();
                }
            }
        }
    }
}
