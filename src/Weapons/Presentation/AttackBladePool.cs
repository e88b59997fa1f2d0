/*
 * Pooled visuals and audio for weapon arts. AttackBladePool builds one spear mesh and one knife
 * mesh from stacked diamonds, plus 32 hidden AttackBladeView objects that it hands out in a ring.
 * Each view hides itself after its duration, so the pool never reclaims views explicitly.
 * AxeArtAudio loads seven clips and keeps 14 positional audio sources. Every play request takes
 * the first idle source, starting after the one used last. Both classes must be initialized before
 * use; until then, and after Dispose, their calls return without effect.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation {
    internal static class AttackBladePool {
        private static AttackBladeView[] _views;
        private static Mesh _spear;
        private static Mesh _knife;
        private static Material _material;
        private static int _next;

        internal static void Initialize(Transform parent) {
            // Repeated calls do nothing. If the shader is missing, _views stays null, so Project
            // and Guard keep returning early.
            if (_views != null || GUIManager.IsHeadless()) return;
            Shader shader = SwordVisualResources.FindShader("Sprites/Default");
            if (shader == null) return;
            _material = SwordVisualResources.Counted(new Material(shader) { mainTexture = Texture2D.whiteTexture });
            _spear = Weapon(true);
            _knife = Weapon(false);
            // Views are reused in a ring, so a 33rd request takes over the first view even if it
            // is still showing.
            _views = new AttackBladeView[32];
            for (int i = 0; i < _views.Length; i++) {
                var go = new GameObject("MT_AttackBlade");
                go.transform.SetParent(parent, false);
                var filter = go.AddComponent<MeshFilter>(); var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                _views[i] = go.AddComponent<AttackBladeView>(); _views[i].Build(filter, r); go.SetActive(false);
            }
        }

        internal static void Project(Vector3 from, Vector3 to, Color color, bool spear, float delay = 0f) {
            // A travel shorter than about 0.03 units (squared 0.001) is skipped, which also keeps
            // the zero vector out of normalized and LookRotation.
            if (_views == null || !SwordPresentationConfig.SlashEffects || (to - from).sqrMagnitude < 0.001f) return;
            var view = _views[_next]; _next = (_next + 1) % _views.Length;
            // A projected blade lasts 0.30 s and moves from `from` to `to`.
            view.Show(spear ? _spear : _knife, from, to, (to - from).normalized, color, 0.30f, delay, true);
        }

        internal static void Guard(Vector3 tip, Vector3 direction, Color color, bool spear, float seconds) {
            if (_views == null || !SwordPresentationConfig.SlashEffects) return;
            var view = _views[_next]; _next = (_next + 1) % _views.Length;
            // A guard blade has no travel: it stays at the tip for `seconds` with no delay.
            view.Show(spear ? _spear : _knife, tip, tip, direction, color, seconds, 0f, false);
        }

        internal static void Dispose() {
            if (_views != null) for (int i = 0; i < _views.Length; i++) if (_views[i] != null) UnityEngine.Object.Destroy(_views[i].gameObject);
            // Resetting to null lets Initialize build the pool again.
            _views = null; _next = 0;
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_spear != null) UnityEngine.Object.Destroy(_spear); if (_knife != null) UnityEngine.Object.Destroy(_knife);
            _material = null; _knife = null; _spear = null;
        }

        private static Mesh Weapon(bool spear) {
            var v = new List<Vector3>(); var t = new List<int>(); var c = new List<Color>();
            // The main blade ends at z = 0 and runs back along -z. For a spear it is 0.16 wide and
            // reaches z = -0.50.
            Diamond(v, t, c, spear ? 0.16f : 0.13f, spear ? -0.50f : -0.40f, 0f, Color.white);
            // A thin second diamond 0.032 wide; for a spear it spans z -2.20 to -0.42.
            Diamond(v, t, c, 0.032f, spear ? -2.20f : -0.72f, spear ? -0.42f : -0.32f, new Color(0.45f, 0.6f, 0.65f));
            // Only the knife gets this third, short and wide diamond at z -0.43 to -0.35.
            if (!spear) Diamond(v, t, c, 0.19f, -0.43f, -0.35f, new Color(0.7f, 0.75f, 0.9f));
            var mesh = new Mesh { name = spear ? "MT_SpectralSpear" : "MT_FanKnife" };
            mesh.SetVertices(v); mesh.SetTriangles(t, 0); mesh.SetColors(c);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Diamond(List<Vector3> v, List<int> t, List<Color> c, float width, float back, float front, Color color) {
            // The side ring sits 35% of the way from back to front. With back -0.50 and front 0,
            // side is -0.325.
            int start = v.Count; float side = Mathf.Lerp(back, front, 0.35f);
            // Vertex order: front point, back point, then four side points at +x, +y, -x and -y.
            // The y extent is 35% of the width, so the diamond is flat.
            v.Add(new Vector3(0f, 0f, front)); v.Add(new Vector3(0f, 0f, back)); v.Add(new Vector3(width, 0f, side));
            v.Add(new Vector3(0f, width * 0.35f, side)); v.Add(new Vector3(-width, 0f, side)); v.Add(new Vector3(0f, -width * 0.35f, side));
            // The -x and -y vertices are darkened to 65%, and alpha is forced to 1 on all six.
            for (int i = 0; i < 6; i++) { var k = color; if (i == 4 || i == 5) k *= 0.65f; k.a = 1f; c.Add(k); }
            // Each of the four side edges makes one triangle to the front point and one to the
            // back point with reversed winding, giving eight triangles per diamond.
            for (int i = 0; i < 4; i++) { int a = start + 2 + i, b = start + 2 + (i + 1) % 4;
                t.Add(start); t.Add(a); t.Add(b); t.Add(start + 1); t.Add(b); t.Add(a); }
        }
    }

    internal sealed class AttackBladeView : MonoBehaviour {
        private static readonly int Tint = Shader.PropertyToID("_Color");
        private MeshFilter _filter; private MeshRenderer _renderer; private MaterialPropertyBlock _properties;
        private Vector3 _from, _to; private Color _color; private float _start, _duration; private bool _travels;

        internal void Build(MeshFilter filter, MeshRenderer renderer) {
            _filter = filter; _renderer = renderer; _properties = new MaterialPropertyBlock();
        }

        /// <summary>
        /// The renderer stays off until LateUpdate runs after the delay has passed.
        /// </summary>
        internal void Show(Mesh mesh, Vector3 from, Vector3 to, Vector3 direction, Color color, float duration, float delay, bool travels) {
            _filter.sharedMesh = mesh; _from = from; _to = to; _color = color;
            _duration = duration; _travels = travels; _start = Time.time + delay;
            // When the direction is within about 11° of vertical (|dot| > 0.98), forward is used
            // as up so LookRotation does not degenerate.
            Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            transform.SetPositionAndRotation(from, Quaternion.LookRotation(direction, up));
            _renderer.enabled = false; gameObject.SetActive(true);
        }

        private void LateUpdate() {
            // A negative age means the delay is still running.
            float age = Time.time - _start;
            if (age < 0f) return;
            if (age >= _duration || !SwordPresentationConfig.SlashEffects) { gameObject.SetActive(false); return; }
            // Travel finishes at 60% of the duration. With 0.30 s, the blade reaches `to` at 0.18
            // s.
            _renderer.enabled = true; if (_travels) transform.position = Vector3.Lerp(_from, _to, Mathf.Clamp01(age / (_duration * 0.6f)));
            // Alpha stays at 0.85 until the last 40%, then fades. With 0.30 s at age 0.24, the
            // factor is 0.06 / 0.12 = 0.5, giving 0.425 of the base alpha.
            Color color = _color; color.a *= 0.85f * Mathf.Clamp01((_duration - age) / (_duration * 0.4f));
            // A property block tints each view without altering the shared material.
            _properties.SetColor(Tint, color); _renderer.SetPropertyBlock(_properties);
        }
    }

    internal static class AxeArtAudio {
        private static AudioClip _cleave;
        private static AudioClip _echo;
        private static AudioClip _thirst;
        private static AudioClip _bloodChain;
        private static AudioClip _spinWhip;
        private static AudioClip _boomerang;
        private static AudioClip _splitter;
        private static AudioSource[] _voices;
        private static int _nextVoice;

        internal static void Initialize(Transform parent) {
            // Repeated calls do nothing; headless runs load no clips and create no sources.
            if (GUIManager.IsHeadless() || _voices != null) return;
            _cleave = WeaponAudioSample.LoadWavFromResource("Audio/axe_cleave_slash.wav", "MT_AxeCleaveSlash");
            _echo = WeaponAudioSample.LoadWavFromResource("Audio/axe_echo_slash.wav", "MT_AxeEchoSlash");
            _thirst = WeaponAudioSample.LoadWavFromResource("Audio/axe_thirst_siphon.wav", "MT_AxeThirstSiphon");
            _bloodChain = WeaponAudioSample.LoadWavFromResource("Audio/axe_bloodchain_rend.wav", "MT_AxeBloodChainRend");
            _spinWhip = WeaponAudioSample.LoadWavFromResource("Audio/axe_spin_whip.wav", "MT_AxeSpinWhip");
            _boomerang = WeaponAudioSample.LoadWavFromResource("Audio/axe_boomerang_flight.wav", "MT_AxeBoomerangFlight");
            _splitter = WeaponAudioSample.LoadWavFromResource("Audio/axe_splitter_impact.wav", "MT_AxeSplitterImpact");
            // Fourteen fully 3D voices with logarithmic rolloff between 3 and 60 units and no
            // doppler.
            _voices = new AudioSource[14];
            for (int i = 0; i < _voices.Length; i++) {
                var go = new GameObject("AxeArtAudioVoice");
                go.transform.SetParent(parent, false);
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false; source.loop = false;
                source.spatialBlend = 1f; source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 3f; source.maxDistance = 60f;
                source.dopplerLevel = 0f; source.priority = 84;
                _voices[i] = source;
            }
        }

        internal static void PlayCleave(Vector3 position, bool finisher) {
            PlayClip(position, _cleave, finisher ? 0.95f : 0.85f, Random.Range(0.95f, 1.04f));
            SwordSonicAudio.Launch(position);
            if (finisher) { PlayClip(position, _splitter, 0.92f, 0.98f); PlayClip(position, _bloodChain, 0.75f, 1.02f); }
        }
        internal static void PlayWhirl(Vector3 position, int pulse) {
            // Pitch cycles every three pulses: 0 gives 0.96, 1 gives 1.01, 2 gives 1.06, 3 gives
            // 0.96 again.
            float pitch = 0.96f + (pulse % 3) * 0.05f;
            PlayClip(position, _spinWhip, 0.90f, pitch);
            PlayClip(position, _boomerang, 0.78f, pitch);
            SwordSonicAudio.Launch(position);
        }
        internal static void PlayEcho(Vector3 start, Vector3 end, int pulse) {
            // Pulse is clamped to 0–3, so pitch runs from 0.96 up to 1.14.
            float pitch = 0.96f + Mathf.Clamp(pulse, 0, 3) * 0.06f;
            PlayClip(start, _echo, 0.9f, pitch);
            PlayClip(end, _spinWhip, 0.72f, pitch + 0.04f);
            SwordSonicAudio.Snap(end);
        }
        internal static void PlayThirstSiphon(Vector3 target) {
            PlayClip(target, _bloodChain, 0.82f, Random.Range(0.94f, 1.05f));
        }
        internal static void PlayThirstAbsorb(Vector3 feet) {
            PlayClip(feet + Vector3.up, _thirst, 0.95f, 0.98f);
            PlayClip(feet + Vector3.up, _cleave, 0.7f, 0.92f);
        }
        internal static void PlayBoomerang(Vector3 start, Vector3 end, bool returning) {
            if (!returning) {
                PlayClip(start, _boomerang, 0.92f, Random.Range(0.97f, 1.03f));
                PlayClip(start, _spinWhip, 0.88f, 1.04f);
                SwordSonicAudio.Launch(start);
            } else {
                PlayClip(start, _spinWhip, 0.85f, 1.08f);
                PlayClip(end, _cleave, 0.85f, 1.02f);
                SwordSonicAudio.Snap(end);
            }
        }
        internal static void PlayBloodChain(Vector3 point, bool impact = false) {
            PlayClip(point, _bloodChain, 0.92f, impact ? Random.Range(0.96f, 1.04f) : 0.9f);
            if (impact) ClubGuardAudio.Play(point);
        }
        internal static void PlayBreach(Vector3 point, bool prepare = false) {
            if (prepare) PlayClip(point, _echo, 0.8f, 0.9f);
            else {
                ClubGuardAudio.Play(point);
                PlayClip(point, _splitter, 0.95f, 1.02f);
                PlayClip(point, _echo, 0.82f, 0.95f);
            }
        }
        internal static void PlayFury(Vector3 chest, bool strike = false) {
            if (strike) {
                PlayClip(chest, _echo, 0.82f, Random.Range(0.96f, 1.06f));
                PlayClip(chest, _spinWhip, 0.78f, Random.Range(0.95f, 1.05f));
            } else {
                PlayClip(chest, _thirst, 0.95f, 0.94f);
                PlayClip(chest, _cleave, 0.88f, 0.96f);
            }
        }
        internal static void PlaySplitter(Vector3 ground) {
            PlayClip(ground, _splitter, 0.98f, 0.96f);
            PlayClip(ground, _cleave, 0.88f, 0.92f);
            ClubGuardAudio.Play(ground);
        }
        private static void PlayClip(Vector3 position, AudioClip clip, float volume, float pitch) {
            // Does nothing when sounds are off, the pool is not initialized, or the clip failed to
            // load.
            if (!SwordPresentationConfig.AbilitySounds || _voices == null || clip == null) return;
            // Volumes are scaled by the game's SFX volume, clamped to 0–1.
            float master = Mathf.Clamp01(AudioMan.GetSFXVolume());
            // Searches from _nextVoice for an idle source; when all 14 are busy, the sound is
            // dropped.
            for (int i = 0; i < _voices.Length; i++) {
                int index = (_nextVoice + i) % _voices.Length;
                AudioSource source = _voices[index];
                if (source == null || source.isPlaying) continue;
                // The next search starts after this voice, spreading playback across the pool.
                _nextVoice = (index + 1) % _voices.Length;
                source.transform.position = position;
                source.clip = clip; source.volume = volume * master; source.pitch = pitch;
                source.Play();
                return;
            }
        }
        internal static void Dispose() {
            if (_voices != null) for (int i = 0; i < _voices.Length; i++)
                if (_voices[i] != null) UnityEngine.Object.Destroy(_voices[i].gameObject);
            _voices = null;
            // Clips are destroyed and nulled, so later plays stop at the null-clip check.
            DestroyClip(ref _cleave); DestroyClip(ref _echo); DestroyClip(ref _thirst);
            DestroyClip(ref _bloodChain); DestroyClip(ref _spinWhip); DestroyClip(ref _boomerang);
            DestroyClip(ref _splitter);
        }
        private static void DestroyClip(ref AudioClip clip) {
            if (clip != null) UnityEngine.Object.Destroy(clip);
            // Passing by ref lets the static field itself be cleared.
            clip = null;
        }
    }
}
