/*
 * Drives short-lived weapon visuals and sounds: a per-frame tick for AxeArtFx, floating crescent
 * arcs that travel and fade, and ground gashes painted with a generated crack texture. Bow shots
 * fired under the focus status get a green trail, which other clients also show. The shooter sets
 * a flag on the projectile's networked data, and a Projectile.Awake patch on each copy reads it
 * back. Reticle progress goes to a foundation service, and club and gravity sounds play from a
 * static pool of 3D audio sources. That pool must be built by ClubGuardAudio.Initialize before any
 * sound plays and is torn down by Dispose.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// AxeArtFx.Tick runs once per frame, with the frame's delta time, only while an active and
    /// enabled instance of this component exists.
    /// </summary>
    internal sealed class AxeArtFxDriver : MonoBehaviour
    {
        private void Update()
        {
            AxeArtFx.Tick(Time.deltaTime);
        }
    }

    /// <summary>One floating arc: a glowing body ribbon plus a hot filament on it.</summary>
    internal sealed class AxeCrescent : MonoBehaviour
    {
        private MeshRenderer _body, _core;
        private Vector3 _from, _to, _bow, _normal, _middle;
        /// <summary>
        /// _age starts at minus the delay and counts up in seconds, so it stays negative while the
        /// crescent waits to start.
        /// </summary>
        private float _radius, _arc, _width, _intensity, _life, _spin, _age;
        private bool _mirror;
        private Color _color;

        /// <summary>
        /// Must run before Show, because Show returns at once while _body is null. The core is
        /// offset by -0.01 on local z so the two layers do not sit at the same depth.
        /// </summary>
        internal void Initialize()
        {
            _body = SwordVisualResources.Arc(transform, "Body");
            _core = SwordVisualResources.Arc(transform, "Core");
            if (_core != null) _core.transform.localPosition = new Vector3(0f, 0f, -0.01f);
        }

        /// <summary>
        /// Normal falls back to up when near zero. Middle is flattened onto the normal's plane so
        /// it can serve as the up vector in Place; if it lay along the normal, the fallback (0.3,
        /// 0, 1) is used. With normal = up and middle = up, the middle becomes about (0.287, 0,
        /// 0.958).
        /// </summary>
        internal void Show(Vector3 from, Vector3 to, Vector3 bow, Vector3 normal, Vector3 middle,
            float radius, float arc, Color color, float width, float intensity, float life,
            bool mirror, float spin, float delay)
        {
            if (_body == null) return;
            _from = from; _to = to; _bow = bow;
            _normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            _middle = Vector3.ProjectOnPlane(middle, _normal);
            if (_middle.sqrMagnitude < 0.001f)
                _middle = Vector3.ProjectOnPlane(Vector3.forward + Vector3.right * 0.3f, _normal);
            _middle.Normalize();
            _radius = radius;
            // The arc is clamped to 30..300 here; the core layer later gets 92% of the clamped
            // value.
            _arc = Mathf.Clamp(arc, 30f, 300f);
            _color = color; _width = width; _intensity = intensity;
            // The 0.1 floor keeps Update's _age / _life division away from zero and very short
            // lives.
            _life = Mathf.Max(0.1f, life);
            _mirror = mirror;
            _spin = spin;
            _age = -delay;
            // Scale is relative to 0.45, the same base passed as the last argument of both Paint
            // calls, so a radius of 0.9 gives a scale of 2. A mirrored crescent flips only X.
            float scale = radius / 0.45f;
            transform.localScale = new Vector3(mirror ? -scale : scale, scale, 1f);
            // Pose and paint are set before activation, so the first visible frame does not show
            // values left over from the previous use.
            Place(0f);
            Paint(0f);
            gameObject.SetActive(true);
        }

        /// <summary>
        /// For example, with a life of 0.5 and a delay of 0.1, the arc holds at progress 0 for 0.1
        /// s, is halfway at age 0.25, and hides at age 0.5. A spinning arc fades over its last
        /// quarter: at progress 0.875 the fade is 0.5.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            if (_age < 0f) { Paint(0f, 1f); return; }
            float progress = _age / _life;
            if (progress >= 1f) { gameObject.SetActive(false); return; }
            Place(progress);
            Paint(_spin != 0f ? 0.62f : progress,         // the spinning crescent holds a fixed bow
                _spin != 0f ? Mathf.Clamp01((1f - progress) / 0.25f) : 1f);   // fade alone at the end
        }

        private void Place(float t)
        {
            // A non-negligible bow vector sends the path through ThrownAxeVisual.FigureEightPoint
            // with the mirror flag. Otherwise the path is a straight line from _from to _to.
            Vector3 position = _bow.sqrMagnitude > 0.0001f
                ? ThrownAxeVisual.FigureEightPoint(_from, _to, _bow, t, _mirror)
                : Vector3.LerpUnclamped(_from, _to, t);
            // While it spins, the middle turns about the normal.
            Vector3 middle = _spin != 0f
                ? Quaternion.AngleAxis(_spin * Mathf.Max(0f, _age), _normal) * _middle
                : _middle;
            // Local forward faces along the normal and local up toward the middle. The spin angle
            // is _spin times the age in seconds, with negative ages clamped to 0, so Show's
            // initial Place does not pre-rotate during a delay.
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(_normal, middle));
        }

        /// <summary>
        /// The core is a narrower and hotter copy of the body. Its color moves 70% toward white,
        /// with 92% of the arc, 30% of the width and 1.2 times the intensity.
        /// </summary>
        private void Paint(float progress, float fade = 1f)
        {
            SwordVisualResources.Paint(_body, _color, progress, _arc, _width, 0.6f,
                _intensity * fade, 0.45f);
            SwordVisualResources.Paint(_core, Color.Lerp(_color, Color.white, 0.7f), progress,
                _arc * 0.92f, _width * 0.3f, 0.45f, _intensity * 1.2f * fade, 0.45f);
        }
    }

    /// <summary>
    /// One ground scar of the splitter: a red furrow, darkest down its middle, which then
    /// fades out and disappears.
    /// </summary>
    internal sealed class AxeGash : MonoBehaviour
    {
        private static readonly int Tint = Shader.PropertyToID("_TintColor");
        private static readonly int ColourId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Seconds a gash stays visible; the last 1.5 s of it are the fade.
        /// </summary>
        private const float Life = 5f;
        private MeshRenderer _renderer;
        private float _age;

        /// <summary>One shared "crack" alpha texture, closed at both ends and darkest along its line.</summary>
        internal static Material CreateMaterial()
        {
            Shader shader = SwordVisualResources.FindShader("Legacy Shaders/Particles/Alpha Blended")
                ?? SwordVisualResources.FindShader("Sprites/Default");
            return shader == null ? null : SwordVisualResources.Counted(new Material(shader)
            {
                mainTexture = Texture(),
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            });
        }

        /// <summary>
        /// Each of the 128 rows along the crack gets a half-width shaped like a lens. Worked
        /// example: at t = 0.5 the sine is 1, giving a half-width of 0.45 scaled by 0.8..1.0 from
        /// Perlin noise. At t = 0 and t = 1 the half-width is 0, so the end rows are fully
        /// transparent.
        /// </summary>
        private static Texture2D Texture()
        {
            const int length = 128, width = 32;
            Texture2D texture = new Texture2D(width, length, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "MT_AxeGash",
            };
            Color32[] pixels = new Color32[length * width];
            for (int v = 0; v < length; v++)
            {
                float t = v / (float)(length - 1);                       // 0 root .. 1 tip
                float half = Mathf.Sin(t * Mathf.PI);                    // a lens: closed both ends
                half = 0.45f * Mathf.Pow(half, 0.7f);
                half *= 0.8f + 0.2f * Mathf.PerlinNoise(t * 9f, 0.3f);   // the crack jags
                for (int u = 0; u < width; u++)
                {
                    // c runs from about 0.016 at the central columns to 0.5 at the edges; with 32
                    // columns no pixel lies exactly on the line.
                    float c = Mathf.Abs(u / (float)(width - 1) - 0.5f);  // from the crack line
                    // Alpha ramps from 0 at c = half up to full at c = 0.4·half. The core weight
                    // is 1 on the line and 0 at 0.4·half, so brightness goes from 0.55 at the rim
                    // down to 0.18 on the line. That makes the centre darkest red, with green and
                    // blue only 5% and 4% of red, and alpha at most 0.9.
                    float body = half <= 0.001f ? 0f : Mathf.Clamp01((half - c) / (half * 0.6f));
                    float core = Mathf.Clamp01(1f - c / Mathf.Max(0.001f, half * 0.4f));
                    byte light = (byte)(255f * Mathf.Lerp(0.55f, 0.18f, core));
                    pixels[v * width + u] = new Color32(light, (byte)(light * 0.05f),
                        (byte)(light * 0.04f), (byte)(255f * body * 0.9f));
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy is released, so the pixels cannot be read or
            // rewritten later.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Expects a MeshRenderer on the same object; the material is shared, and per-gash alpha
        /// goes through a property block instead.
        /// </summary>
        internal void Initialize(Material material)
        {
            _renderer = GetComponent<MeshRenderer>();
            _renderer.sharedMaterial = material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
        }

        /// <summary>
        /// The furrow direction is flattened onto the surface, with forward as the fallback when
        /// `along` is parallel to the normal. The object is lifted 0.03 off the surface and faces
        /// into it, with local up along the furrow, so local Y takes the length and X takes the
        /// width.
        /// </summary>
        internal void Show(Vector3 point, Vector3 normal, Vector3 along, float length, float width)
        {
            Vector3 direction = Vector3.ProjectOnPlane(along, normal);
            if (direction.sqrMagnitude < 0.001f)
                direction = Vector3.ProjectOnPlane(Vector3.forward, normal);
            transform.SetPositionAndRotation(point + normal * 0.03f,
                Quaternion.LookRotation(-normal, direction.normalized));
            transform.localScale = new Vector3(width, length, 1f);
            _age = 0f;
            Paint(1f);
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Alpha is (5 - age) / 1.5 clamped to 0..1: it stays 1 until age 3.5, is 0.5 at 4.25, and
        /// the gash hides at 5.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= Life) { gameObject.SetActive(false); return; }
            // Full strength until the last one and a half seconds, then fading out.
            Paint(Mathf.Clamp01((Life - _age) / 1.5f));
        }

        /// <summary>
        /// The shared block is cleared first so no properties from other renderers carry over. Both
        /// _TintColor (legacy particle shaders) and _Color (Sprites/Default) are set, because
        /// either shader may back the material.
        /// </summary>
        private void Paint(float alpha)
        {
            MaterialPropertyBlock block = SwordVisualResources.Block;
            block.Clear();
            block.SetColor(Tint, new Color(0.5f, 0.5f, 0.5f, 0.5f * alpha));
            block.SetColor(ColourId, new Color(1f, 1f, 1f, alpha));
            _renderer.SetPropertyBlock(block);
        }
    }

    /// <summary>
    /// The marker holds the trail, which lives on a child object; its presence also stops Attach
    /// from adding a second trail.
    /// </summary>
    internal sealed class FocusArrowTrace : MonoBehaviour
    {
        internal TrailRenderer Trail;
    }

    internal static class BowFocusArrowTrail
    {
        /// <summary>
        /// Key of a boolean on the projectile's ZDO that marks it as a focus-arrow shot for every
        /// client.
        /// </summary>
        private static readonly int Signal = "MT_Weapons_FocusArrowTrail_v1".GetStableHashCode();

        /// <summary>
        /// Acts only for the local player's own bow shot while the bow focus status is active. The
        /// flag is written only when this client owns the projectile's view, so copies spawned
        /// elsewhere can pick it up in RemoteSpawn. The trail is then attached locally.
        /// </summary>
        internal static void Setup(Projectile projectile, Character owner, ItemDrop.ItemData weapon)
        {
            if (projectile == null || owner == null || owner != Player.m_localPlayer ||
                !owner.IsOwner() || weapon?.m_shared?.m_skillType != Skills.SkillType.Bows ||
                owner.GetSEMan()?.HaveStatusEffect(Bow.BowFocusEffect.Hash) != true)
                return;
            ZNetView view = projectile.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(Signal, true);
            Attach(projectile);
        }

        private static void Attach(Projectile projectile)
        {
            // Nothing is attached on a headless instance, when slash effects are turned off, or
            // when the projectile already carries a trace.
            if (Jotunn.Managers.GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects ||
                projectile.GetComponent<FocusArrowTrace>() != null)
                return;
            GameObject traceObject = new GameObject("FocusArrowTrace");
            traceObject.transform.SetParent(projectile.transform, false);
            TrailRenderer trail = traceObject.AddComponent<TrailRenderer>();
            projectile.gameObject.AddComponent<FocusArrowTrace>().Trail = trail;
            trail.sharedMaterial = SwordVisualResources.Line;
            // The trail lasts 0.16 s, tapers from 0.045 to 0.006 in width, and fades from opaque
            // green to transparent.
            trail.time = 0.16f;
            trail.minVertexDistance = 0.12f;
            trail.startWidth = 0.045f;
            trail.endWidth = 0.006f;
            trail.startColor = new Color(0.22f, 1f, 0.35f, 0.85f);
            trail.endColor = new Color(0.12f, 0.7f, 0.22f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }

        [HarmonyPatch(typeof(Projectile), "Awake")]
        private static class RemoteSpawn
        {
            /// <summary>
            /// On every client, any projectile whose ZDO already holds the flag when Awake finishes
            /// gets the trail. When the flag is not yet set at that point, the shooter gets it from
            /// Setup instead.
            /// </summary>
            private static void Postfix(Projectile __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetBool(Signal, false))
                    Attach(__instance);
            }
        }

        [HarmonyPatch(typeof(Projectile), "RPC_OnHit")]
        private static class Impact
        {
            /// <summary>
            /// Stopping emission adds no new points after the hit; points already laid keep fading
            /// over the trail's 0.16 s time.
            /// </summary>
            private static void Postfix(Projectile __instance)
            {
                TrailRenderer trail = __instance.GetComponent<FocusArrowTrace>()?.Trail;
                if (trail != null)
                    trail.emitting = false;
            }
        }
    }

    internal static class ChannelReticleBar
    {
        internal static readonly Color Wind = new Color(0.45f, 1f, 0.6f);
        internal static readonly Color Repair = new Color(1f, 0.78f, 0.35f);

        /// <summary>
        /// Returns silently on a headless instance or when no reticle bar service is available.
        /// Progress is clamped to 0..1 before it is reported.
        /// </summary>
        internal static void Report(float progress, Color color)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() ||
                !Foundation.Kernel.MTFoundationPlugin.TryGetReticleBar(
                    out Foundation.Public.Presentation.IReticleBarService bar))
                return;
            bar.Report(10, Mathf.Clamp01(progress), color);
        }
    }

    internal static class ClubGuardAudio
    {
        private static AudioClip _guardImpact, _seismicRockBreak, _heavySplitter,
            _gravityImplosion, _gravityPulse, _earthRumble, _bellResonance;
        /// <summary>
        /// The pool holds 14 reused 3D voices; null means Initialize has not run yet or Dispose has
        /// run. _nextVoice is the round-robin cursor where PlayVoice starts looking.
        /// </summary>
        private static AudioSource[] _voices;
        private static int _nextVoice;

        /// <summary>
        /// Does nothing while the pool exists, so repeat calls are harmless and a call after
        /// Dispose rebuilds everything. Voices are parented under `parent`, fully 3D, with
        /// logarithmic rolloff from 3.5 to 58 and no doppler.
        /// </summary>
        internal static void Initialize(Transform parent)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() || _voices != null) return;
            _guardImpact = WeaponAudioSample.LoadWavFromResource(
                "Audio/club_guard_impact.wav", "MT_ClubGuardImpact");
            _seismicRockBreak = WeaponAudioSample.LoadWavFromResource(
                "Audio/club_seismic_rock_break.wav", "MT_ClubSeismicRockBreak");
            _heavySplitter = WeaponAudioSample.LoadWavFromResource(
                "Audio/axe_splitter_impact.wav", "MT_ClubHeavySplitter");
            _gravityImplosion = PRIRONOR.Visuals.GravityAudioClips.BuildGravityImplosionClip();
            _gravityPulse = PRIRONOR.Visuals.GravityAudioClips.BuildGravityPulseClip();
            _earthRumble = PRIRONOR.Visuals.GravityAudioClips.BuildEarthRumbleClip();
            _bellResonance = BuildBellResonanceClip();
            _voices = new AudioSource[14];
            for (int i = 0; i < _voices.Length; i++)
            {
                GameObject holder = new GameObject("ClubGuardAudioVoice");
                holder.transform.SetParent(parent, false);
                AudioSource source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 3.5f;
                source.maxDistance = 58f;
                source.dopplerLevel = 0f;
                source.priority = 84;
                _voices[i] = source;
            }
        }

        internal static void Play(Vector3 position)
        {
            PlayVoice(position, _guardImpact, 0.88f, UnityEngine.Random.Range(0.95f, 1.04f));
        }

        /// <summary>
        /// Each cue is a layer of several clips played on separate voices, at lower pitches for a
        /// heavier sound, plus the first vanilla effect from the listed names.
        /// </summary>
        internal static void PlayGravityImpact(Vector3 position)
        {
            PlayVoice(position, _gravityImplosion, 0.96f, UnityEngine.Random.Range(0.94f, 1.03f));
            PlayVoice(position, _guardImpact, 0.9f, 0.78f);
            PlayVoice(position, _heavySplitter, 0.85f, 0.74f);
            SwordVanillaFx.SpawnFirst(position, null, "sfx_sledge_hit", "sfx_rock_destroyed");
        }

        internal static void PlayGravityPulse(Vector3 position, bool initial = false)
        {
            PlayVoice(position, _gravityPulse, initial ? 0.92f : 0.78f,
                initial ? 0.95f : UnityEngine.Random.Range(0.92f, 1.06f));
            if (initial)
            {
                PlayVoice(position, _guardImpact, 0.82f, 0.84f);
                SwordVanillaFx.SpawnFirst(position, null, "sfx_sledge_hit", "sfx_metal_blocked");
            }
        }

        internal static void PlayGravityPressureZone(Vector3 position)
        {
            PlayVoice(position, _gravityImplosion, 0.92f, 0.82f);
            PlayVoice(position, _guardImpact, 0.88f, 0.86f);
            PlayVoice(position, _earthRumble, 0.8f, 0.92f);
            SwordVanillaFx.SpawnFirst(position, null, "sfx_sledge_hit", "sfx_rock_hit");
        }

        internal static void PlayEarthWave(Vector3 position, int pulse)
        {
            // Only the first pulse of a wave plays a sound; later pulses are silent.
            if (pulse == 0) PlaySeismicRockBreak(position);
        }

        /// <summary>
        /// Copies counted are those already playing within 8 m (64 is 8²). One within 2 m is
        /// stopped and replaced, and others in range are counted. With two or more counted, nothing
        /// plays. With one copy 5 m away the new one plays at 0.38 instead of 0.52.
        /// </summary>
        internal static void PlaySeismicRockBreak(Vector3 position)
        {
            if (!SwordPresentationConfig.AbilitySounds || _voices == null ||
                _seismicRockBreak == null) return;
            // Nearby copies already playing would stack into a wash.
            int already = 0;
            for (int i = 0; i < _voices.Length; i++)
            {
                AudioSource voice = _voices[i];
                if (voice == null || !voice.isPlaying || voice.clip != _seismicRockBreak)
                    continue;
                if ((voice.transform.position - position).sqrMagnitude > 64f) continue;
                // A copy at nearly the same point is the same impact heard twice:
                // the newcomer replaces it.
                if ((voice.transform.position - position).sqrMagnitude < 4f)
                    voice.Stop();
                else
                    already++;
            }
            if (already >= 2) return;
            PlayVoice(position, _seismicRockBreak, already > 0 ? 0.38f : 0.52f, 1f);
        }

        internal static void PlayLandslideSweep(Vector3 position, int pulse)
        {
            // Pitch cycles 0.9, 0.95, 1.0 over pulses 0, 1, 2, and the splitter layer plays at
            // 0.85 of that. A negative pulse gives a negative remainder, so pulse -1 gives 0.85.
            float pitch = 0.9f + (pulse % 3) * 0.05f;
            PlayVoice(position, _earthRumble, 0.86f, pitch);
            PlayVoice(position, _heavySplitter, 0.76f, pitch * 0.85f);
            SwordSonicAudio.Launch(position);
        }

        internal static void PlayShockwaveBell(Vector3 position)
        {
            PlayVoice(position, _bellResonance, 0.95f, UnityEngine.Random.Range(0.96f, 1.03f));
            PlayVoice(position, _guardImpact, 0.92f, 0.8f);
            PlayVoice(position, _earthRumble, 0.88f, 0.86f);
            SwordVanillaFx.SpawnFirst(position, null, "sfx_sledge_hit", "sfx_rock_destroyed");
        }

        internal static void PlayGeologicalFault(Vector3 position)
        {
            PlayVoice(position, _earthRumble, 0.98f, 0.74f);
            PlayVoice(position, _gravityImplosion, 0.92f, 0.78f);
            PlayVoice(position, _heavySplitter, 0.95f, 0.72f);
            PlayVoice(position, _guardImpact, 0.92f, 0.75f);
            SwordVanillaFx.SpawnFirst(position, null, "sfx_rock_destroyed", "sfx_sledge_hit");
        }

        internal static void PlaySeismicFrenzy(Vector3 position)
        {
            PlayVoice(position, _guardImpact, 0.86f, UnityEngine.Random.Range(0.88f, 1.02f));
            PlayVoice(position, _earthRumble, 0.76f, UnityEngine.Random.Range(0.95f, 1.08f));
            SwordVanillaFx.SpawnFirst(position, null, "sfx_sledge_hit", "sfx_rock_hit");
        }

        /// <summary>
        /// Scans from the cursor for the first idle voice, and drops the sound when all 14 are
        /// busy. For example, with the cursor at 12, voice 12 busy and voice 13 idle, the sound
        /// plays on 13 and the cursor wraps to 0. Volume is scaled by the game's SFX volume clamped
        /// to 0..1.
        /// </summary>
        private static void PlayVoice(Vector3 position, AudioClip clip, float volume, float pitch)
        {
            if (!SwordPresentationConfig.AbilitySounds || _voices == null || clip == null) return;
            float sfx = Mathf.Clamp01(AudioMan.GetSFXVolume());
            for (int offset = 0; offset < _voices.Length; offset++)
            {
                int index = (_nextVoice + offset) % _voices.Length;
                AudioSource source = _voices[index];
                if (source == null || source.isPlaying) continue;
                _nextVoice = (index + 1) % _voices.Length;
                source.transform.position = position;
                source.clip = clip;
                // The rock break carries over a shorter range than the other clips.
                bool impact = clip == _seismicRockBreak;
                // Distances are reset on every play because voices are shared and the rock break
                // narrows them to 2..32.
                source.minDistance = impact ? 2f : 3.5f;
                source.maxDistance = impact ? 32f : 58f;
                source.volume = volume * sfx;
                source.pitch = pitch;
                source.Play();
                return;
            }
        }

        /// <summary>
        /// Builds a 0.85 s mono bell from partials at 110, 220, 348 and 512 Hz, each decaying
        /// faster than the one below it. At the midpoint the fundamental's envelope is e^-1.6,
        /// about 0.2. A linear attack over the first 0.8% of the clip, about 300 samples, avoids a
        /// click, and the sum is clamped to ±0.98.
        /// </summary>
        private static AudioClip BuildBellResonanceClip()
        {
            const int rate = 44100, length = 37485; // 0.85 s
            float[] samples = new float[length];
            for (int i = 0; i < length; i++)
            {
                float time = i / (float)rate;
                float progress = i / (float)length;
                float fundamental = Mathf.Sin(2f * Mathf.PI * 110f * time) * Mathf.Exp(-progress * 3.2f);
                float octave = Mathf.Sin(2f * Mathf.PI * 220f * time) * 0.55f * Mathf.Exp(-progress * 4.5f);
                float fifth = Mathf.Sin(2f * Mathf.PI * 348f * time) * 0.35f * Mathf.Exp(-progress * 6.5f);
                float shimmer = Mathf.Sin(2f * Mathf.PI * 512f * time) * 0.22f * Mathf.Exp(-progress * 9f);
                float attack = Mathf.Clamp01(progress / 0.008f);
                samples[i] = Mathf.Clamp((fundamental + octave + fifth + shimmer) * attack * 0.65f, -0.98f, 0.98f);
            }
            AudioClip clip = AudioClip.Create("MT_ClubBellResonance", length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Destroys the voice objects and every clip and nulls them all, so later Play calls return
        /// at the null pool check and Initialize can build everything again.
        /// </summary>
        internal static void Dispose()
        {
            if (_voices != null)
                for (int i = 0; i < _voices.Length; i++)
                    if (_voices[i] != null)
                        UnityEngine.Object.Destroy(_voices[i].gameObject);
            _voices = null;
            if (_guardImpact != null) UnityEngine.Object.Destroy(_guardImpact);
            if (_seismicRockBreak != null) UnityEngine.Object.Destroy(_seismicRockBreak);
            _seismicRockBreak = null;
            if (_heavySplitter != null) UnityEngine.Object.Destroy(_heavySplitter);
            if (_gravityImplosion != null) UnityEngine.Object.Destroy(_gravityImplosion);
            if (_gravityPulse != null) UnityEngine.Object.Destroy(_gravityPulse);
            if (_earthRumble != null) UnityEngine.Object.Destroy(_earthRumble);
            if (_bellResonance != null) UnityEngine.Object.Destroy(_bellResonance);
            _bellResonance = _earthRumble = _gravityPulse = _gravityImplosion = _heavySplitter = _guardImpact = null;
        }
    }
}
