/*
 * Shows a timed breath aura around a character. BreathVisual drives it, BreathTide draws rising
 * rings and BreathAudio plays a generated sigh. Preload builds one disabled component and tide per
 * character, so Attach only needs to restart the runes and timers. While enabled, Update pulses
 * the tide every three seconds until the duration ends or the carrier dies. Disabling the
 * component stops the runes and hides the tide. Nothing is created on a headless instance.
 */
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class BreathVisual : MonoBehaviour
    {
        internal const string AuraId = "breath";
        private static readonly Color Water = new Color(.55f, .92f, 1f, .75f);
        private Character _carrier;
        private float _until;
        private float _next;
        private BreathTide _tide;
        private ArcaneAuraParticles _runes;

        /// <summary>
        /// Returns any existing component unchanged, so the tide and audio setup runs only on first
        /// use per character.
        /// </summary>
        internal static BreathVisual Preload(Character carrier)
        {
            if (carrier == null || Jotunn.Managers.GUIManager.IsHeadless()) return null;
            var existing = carrier.GetComponent<BreathVisual>();
            if (existing != null) return existing;
            var visual = carrier.gameObject.AddComponent<BreathVisual>();
            visual._carrier = carrier;
            visual._tide = BreathTide.Create(carrier.transform, Water);
            visual.enabled = false;
            BreathAudio.Preload();
            return visual;
        }
        internal static BreathVisual Attach(Character carrier, float duration)
        {
            if (carrier == null || Jotunn.Managers.GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
                return null;
            var visual = Preload(carrier);
            // Stops the previous runes first, so re-attaching during an active aura replaces it
            // rather than stacking a second emitter.
            if (visual._runes != null) visual._runes.Stop();
            visual._runes = ArcaneAuraParticles.Attach(carrier.transform, carrier, Water, duration);
            // The first pulse comes 0.05 s in, then every 3 s. A 20 s duration gives pulses at
            // about 0.05, 3.05 and so on up to 18.05, seven in all.
            visual._until = Time.time + duration; visual._next = Time.time + .05f; visual.enabled = true;
            return visual;
        }
        internal static void Detach(Character carrier)
        {
            var visual = carrier != null ? carrier.GetComponent<BreathVisual>() : null;
            // Only disables the component: OnDisable does the cleanup, and the component and tide
            // stay for the next Attach.
            if (visual != null) visual.enabled = false;
        }
        private void Update()
        {
            // Self-disables on timeout, death or a destroyed carrier, which routes through
            // OnDisable.
            if (_carrier == null || _carrier.IsDead() || Time.time > _until) { enabled = false; return; }
            if (Time.time < _next) return;
            _next = Time.time + 3f; _tide.Pulse();
            if (SwordPresentationConfig.AbilitySounds)
                BreathAudio.Play(_carrier.transform.position + Vector3.up * 1.4f);
        }
        private void OnDisable()
        {
            if (_runes != null) _runes.Stop();
            if (_tide != null) _tide.Hide();
        }
        private void OnDestroy()
        {
            // The tide is a separate child object, so it is destroyed explicitly with its owner.
            if (_tide != null) Destroy(_tide.gameObject);
        }
    }

    internal sealed class BreathTide : MonoBehaviour
    {
        private const int Points = 36;
        private const float Life = .8f;
        private readonly LineRenderer[] _rings = new LineRenderer[2];
        private Color _color;
        private float _age;
        internal static BreathTide Create(Transform carrier, Color color)
        {
            var root = new GameObject("MT_BreathTide");
            root.transform.SetParent(carrier, false);
            var tide = root.AddComponent<BreathTide>(); tide._color = color;
            for (var index = 0; index < tide._rings.Length; index++)
            {
                var ring = SwordVisualResources.NewLine(root.transform, false,
                    AnimationCurve.Constant(0, 1, .035f));
                ring.positionCount = Points; ring.loop = true; tide._rings[index] = ring;
            }
            // Paints once so the rings hold valid positions, then hides them until the first
            // Pulse.
            tide.Paint(); tide.Hide();
            return tide;
        }
        /// <summary>
        /// Restarts from age 0 even if a pulse is still animating, so rapid pulses restart rather
        /// than overlap.
        /// </summary>
        internal void Pulse() { _age = 0; enabled = true; for (var index = 0; index < _rings.Length; index++) _rings[index].enabled = true; Paint(); }
        internal void Hide()
        {
            enabled = false;
            for (var index = 0; index < _rings.Length; index++) if (_rings[index] != null) _rings[index].enabled = false;
        }
        private void Update()
        {
            _age += Time.deltaTime; if (_age >= Life) { Hide(); return; } Paint();
        }
        private void Paint()
        {
            for (var ringIndex = 0; ringIndex < _rings.Length; ringIndex++)
            {
                var ring = _rings[ringIndex]; if (ring == null) continue;
                // The second ring lags by 0.12 s. Each ring sweeps 0 to 1 over 0.68 s, so ring 0
                // finishes at age 0.68 and ring 1 exactly at Life.
                var offset = Mathf.Clamp01((_age - ringIndex * .12f) / (Life - .12f));
                // Quadratic ease-out: offset 0.5 becomes 0.75, so rings move fast at first and
                // settle.
                var eased = 1f - (1f - offset) * (1f - offset);
                var height = Mathf.Lerp(.08f, 1.3f, eased);
                var width = Mathf.Lerp(.95f, .32f, eased);
                // Alpha follows a sine arch peaking mid-sweep, at the colour's 0.75 for Water, and
                // is zero at both ends.
                var alpha = Mathf.Sin(offset * Mathf.PI) * _color.a;
                for (var point = 0; point < Points; point++)
                {
                    var angle = point * Mathf.PI * 2 / Points;
                    // Five lobes ripple the radius by ±5% and travel with age.
                    var wobble = 1f + Mathf.Sin(angle * 5 + _age * 9) * .05f;
                    ring.SetPosition(point, new Vector3(Mathf.Cos(angle) * width * wobble,
                        height, Mathf.Sin(angle) * width * wobble));
                }
                var color = new Color(_color.r, _color.g, _color.b, alpha);
                ring.startColor = color;
                ring.endColor = color;
            }
        }
    }

    internal static class BreathAudio
    {
        private static AudioClip _sigh;
        /// <summary>
        /// One shared, scene-persistent source plays for every character, and each Play moves it to
        /// the caller's position.
        /// </summary>
        private static AudioSource _voice;

        internal static void Preload()
        {
            if (_voice == null)
            {
                var root = new GameObject("MT_BreathSigh");
                Object.DontDestroyOnLoad(root);
                _voice = root.AddComponent<AudioSource>();
                _voice.playOnAwake = false; _voice.spatialBlend = 1;
                _voice.dopplerLevel = 0; _voice.rolloffMode = AudioRolloffMode.Logarithmic;
                _voice.minDistance = 2; _voice.maxDistance = 25;
            }
            if (_sigh == null) _sigh = Create();
        }
        internal static void Play(Vector3 position)
        {
            // Calling Preload here lets Play work even if nothing was preloaded.
            Preload();
            _voice.transform.position = position; _voice.pitch = Random.Range(.94f, 1.06f);
            _voice.PlayOneShot(_sigh, .5f * Mathf.Clamp01(AudioMan.GetSFXVolume()));
        }
        /// <summary>
        /// Builds a 0.9 s mono clip at 44100 Hz (39690 samples) from xorshift noise with a fixed
        /// seed, so the clip is identical every time. The noise passes through two one-pole
        /// low-pass stages and is shaped by a smooth rise-and-fall envelope.
        /// </summary>
        private static AudioClip Create()
        {
            const float rate = 44100, seconds = .9f;
            var samples = Mathf.RoundToInt(rate * seconds);
            var data = new float[samples];
            var state = 0x0000CA25u; var first = 0f; var second = 0f;
            for (var i = 0; i < samples; i++)
            {
                var t = i / rate; state ^= state << 13; state ^= state >> 17; state ^= state << 5;
                // Maps the low 16 bits to about -1..1: 0 gives -1 and 65535 gives 1.
                var white = (state & 0xffff) / 32767.5f - 1;
                var progress = t / seconds;
                // The filter opens from 0.04 to 0.14 mid-clip and closes again, brightening the
                // middle of the breath.
                var cutoff = Mathf.Lerp(.04f, .14f, Mathf.Sin(progress * Mathf.PI));
                first += (white - first) * cutoff; second += (first - second) * .5f;
                // The envelope rises over the first 40% of the clip and decays over the remaining
                // 60%.
                var envelope = progress < .4f ? Mathf.SmoothStep(0, 1, progress / .4f)
                    : Mathf.SmoothStep(1, 0, (progress - .4f) / .6f);
                // Subtracts part of the smoother stage to thin the low end, then boosts and clamps
                // to ±0.9.
                data[i] = Mathf.Clamp((first - second * .6f) * envelope * 2.2f, -.9f, .9f);
            }
            var clip = AudioClip.Create("MT_BreathSigh", samples, 1, (int)rate, false);
            clip.SetData(data, 0); return clip;
        }
    }
}
