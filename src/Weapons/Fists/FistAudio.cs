/*
 * Plays positional fist sounds through a pool of 16 AudioSource voices owned by one shared
 * instance. Initialize loads four clips under a host and builds the voices; it does nothing on a
 * headless instance or once an instance exists. Punch, Sequence and Show pick a clip, volume and
 * pitch and pass them to Play and PlayClip, which take the next voice in turn, stop it and replay
 * it at the point. No sound plays before Initialize, or while ability sounds are off. OnDestroy
 * releases the static instance and the clips.
 */
using System.Collections;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistAudio : MonoBehaviour
    {
        /// <summary>
        /// Every static entry point routes through this instance, and null silences them all.
        /// </summary>
        private static FistAudio _current;
        private readonly AudioSource[] _voices = new AudioSource[16];
        private AudioClip _punch;
        private AudioClip _impact;
        private AudioClip _charge;
        private AudioClip _palm;
        /// <summary>
        /// Index of the next voice. It wraps at 16, so a 17th overlapping sound cuts off the oldest
        /// one.
        /// </summary>
        private int _cursor;

        internal static void Initialize(Transform host)
        {
            if (_current != null || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }
            var root = new GameObject("MT_FistAudio");
            root.transform.SetParent(host, false);
            var voice = root.AddComponent<FistAudio>();
            voice._punch = WeaponAudioSample.LoadWavFromResource(
                "Audio/supersonic_aircut.wav", "fist_air");
            voice._impact = WeaponAudioSample.LoadWavFromResource(
                "Audio/supersonic_snap.wav", "fist_hit");
            voice._palm = WeaponAudioSample.LoadWavFromResource(
                "Audio/fist_palm_impact.wav", "fist_palm");
            voice._charge = WeaponAudioSample.LoadWavFromResource(
                "Audio/supersonic_whipturn.wav", "fist_charge");
            for (int index = 0; index < voice._voices.Length; index++)
            {
                var obj = new GameObject("fist_voice");
                obj.transform.SetParent(root.transform, false);
                AudioSource source = obj.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Fully 3D with a linear fade between 3 m and 40 m, and no doppler shift.
                source.spatialBlend = 1f;
                source.minDistance = 3f;
                source.maxDistance = 40f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.dopplerLevel = 0f;
                voice._voices[index] = source;
            }
            _current = voice;
        }

        internal static void Punch(Vector3 point)
        {
            Play(point, 0, 0.22f);
        }

        internal static void Sequence(Humanoid actor, Vector3 point, int count, float beat)
        {
            if (_current == null || actor == null || !SwordPresentationConfig.AbilitySounds)
            {
                return;
            }
            // The count is clamped to 1..14, and one WaitForSeconds object is reused for every
            // beat.
            _current.StartCoroutine(Punches(actor, point, Mathf.Clamp(count, 1, 14),
                new WaitForSeconds(beat)));
        }

        private static IEnumerator Punches(
            Humanoid actor, Vector3 point, int count, WaitForSeconds beat)
        {
            for (int index = 0; index < count; index++)
            {
                var weapon = actor?.GetCurrentWeapon();
                // Each beat rechecks the actor and ends the sequence once it dies, staggers,
                // teleports or holds a weapon whose skill is not Unarmed.
                if (actor == null || actor.IsDead() || actor.IsStaggering() ||
                    actor.IsTeleporting() || weapon?.m_shared?.m_skillType !=
                        Skills.SkillType.Unarmed)
                {
                    yield break;
                }

                Punch(point);
                // No wait is taken after the last punch.
                if (index + 1 < count)
                {
                    yield return beat;
                }
            }
        }

        internal static void Show(FistVisualKind kind, Vector3 point)
        {
            if (kind == FistVisualKind.Palm)
            {
                // Palm bypasses Play and uses its own clip at pitch 1.
                PlayClip(point, _current != null ? _current._palm : null, 0.4f, 1f);
                return;
            }

            if (kind == FistVisualKind.Punch)
            {
                Punch(point);
            }
            else if (kind == FistVisualKind.Prepare || kind == FistVisualKind.Guard)
            {
                Play(point, 2, 0.30f);
            }
            else if (kind == FistVisualKind.Impact || kind == FistVisualKind.Expansion)
            {
                Play(point, 1, 0.40f);
            }
            else if (kind == FistVisualKind.Projectile || kind == FistVisualKind.Step)
            {
                Play(point, 0, 0.40f);
            }
        }

        private static void Play(Vector3 point, int kind, float volume)
        {
            if (_current == null || !SwordPresentationConfig.AbilitySounds)
            {
                return;
            }

            // Kind 2 selects the charge clip, 1 the impact clip, and anything else the punch clip.
            AudioClip clip = kind == 2
                ? _current._charge
                : kind == 1
                ? _current._impact
                : _current._punch;

            // Impacts play lower at pitch 0.85 and the rest at 1.1.
            PlayClip(point, clip, volume, kind == 1 ? 0.85f : 1.1f);
        }

        private static void PlayClip(Vector3 point, AudioClip clip, float volume, float pitch)
        {
            if (_current == null || clip == null || !SwordPresentationConfig.AbilitySounds)
            {
                return;
            }
            // Round-robin reuse: the chosen voice is stopped first, so a still-playing sound on it
            // is cut.
            AudioSource source = _current._voices[_current._cursor];
            _current._cursor = (_current._cursor + 1) % _current._voices.Length;
            source.Stop();
            source.transform.position = point;
            source.pitch = pitch;
            source.clip = clip;
            // Example: volume 0.4 with the SFX volume at 0.5 plays at 0.2.
            source.volume = volume * Mathf.Clamp01(AudioMan.GetSFXVolume());
            source.Play();
        }

        private void OnDestroy()
        {
            if (_current == this)
            {
                _current = null;
            }
            // The clips loaded in Initialize are destroyed with the component.
            Destroy(_punch);
            Destroy(_impact);
            Destroy(_charge);
            Destroy(_palm);
        }
    }
}
