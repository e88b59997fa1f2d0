/*
 * Pooled single-instance flash for a reflection blink: particle bursts at the arrival and impact
 * points plus an expanding violet distortion sphere at the impact. Initialize creates the pool
 * once under a parent. The static Play emits particles into its one looping system and restarts
 * the next of twelve prebuilt spheres in turn. Update grows and fades the active spheres and
 * disables itself when none remain. Dispose destroys the pool, and OnDestroy releases the
 * distortion material.
 */
using PRIRONOR.Visuals;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class ReflectionBlinkFx : MonoBehaviour
    {
        private const int Warps = 12;
        private const float WarpLife = 0.18f;
        private static readonly Color Violet = new(0.68f, 0.25f, 1f, 0.85f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The single pool instance; it is null until Initialize runs and is reset to null when
        /// destroyed, and Play does nothing while it is null.
        /// </summary>
        private static ReflectionBlinkFx _pool;
        private ParticleSystem _particles;
        private readonly Transform[] _warps = new Transform[Warps];
        private readonly MeshRenderer[] _renderers = new MeshRenderer[Warps];
        private readonly MaterialPropertyBlock[] _blocks = new MaterialPropertyBlock[Warps];
        /// <summary>
        /// Time.time at which each sphere was started; -100 marks a slot that has never been used.
        /// </summary>
        private readonly float[] _born = new float[Warps];
        private Material _warpMaterial;
        private int _next;

        internal static void Initialize(Transform parent)
        {
            // Does nothing on headless instances or once a pool exists.
            if (_pool != null || Jotunn.Managers.GUIManager.IsHeadless()) return;
            GameObject g = new("MT_ReflectionBlinkFx");
            g.transform.SetParent(parent, false);
            _pool = g.AddComponent<ReflectionBlinkFx>();
            _pool.Build();
        }

        private void Build()
        {
            _particles = SwordVisualResources.Particles(transform, Violet,
                0.3f, 0.06f, 384, 0f);
            ParticleSystem.MainModule main = _particles.main;
            // Kept playing and looping so Emit calls can add particles at any time.
            main.loop = true;
            main.playOnAwake = false;
            ParticleSystemRenderer renderer = _particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = SwordVisualResources.Particle;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            _particles.Play();
            _warpMaterial = SwordVisualResources.Counted(GhostSilhouette.Create(Violet));
            // Distortion tuning is applied only when the shader exposes _Strength.
            if (_warpMaterial != null && _warpMaterial.HasProperty("_Strength"))
            {
                _warpMaterial.SetFloat("_Strength", 0.009f);
                _warpMaterial.SetFloat("_Ripple", 0.003f);
                _warpMaterial.SetFloat("_Edge", 0.1f);
                _warpMaterial.SetFloat("_InnerGlow", 0.010f);
                _warpMaterial.SetFloat("_Boost", 1f);
            }
            for (int i = 0; i < Warps; i++)
            {
                GameObject warp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                warp.name = "MT_ReflectionDistortion";
                warp.transform.SetParent(transform, false);
                // Each sphere's collider is disabled and destroyed, leaving a purely visual mesh
                // that starts inactive.
                Collider c = warp.GetComponent<Collider>();
                c.enabled = false; Object.Destroy(c);
                _warps[i] = warp.transform;
                _renderers[i] = warp.GetComponent<MeshRenderer>();
                _renderers[i].sharedMaterial = _warpMaterial;
                _renderers[i].shadowCastingMode = ShadowCastingMode.Off;
                _renderers[i].receiveShadows = false;
                _blocks[i] = new();
                _born[i] = -100f;
                warp.SetActive(false);
            }
            enabled = false;
        }

        internal static void Play(Vector3 arrival, Vector3 impact)
        {
            if (_pool == null || !SwordPresentationConfig.SlashEffects) return;
            // The arrival gets one broad tinted flash (size 0.7, 0.065 s), and the impact a
            // smaller white one.
            _pool.Emit(arrival, Vector3.zero, new(0.85f, 0.6f, 1f, 0.8f), 0.7f, 0.065f);
            _pool.Emit(impact, Vector3.zero, Color.white, 0.4f, 0.055f);
            for (int i = 0; i < Warps; i++)
            {
                Vector3 direction = UnityEngine.Random.onUnitSphere *
                    UnityEngine.Random.Range(1.8f, 3.4f);
                // Twelve sparks scatter outward at 1.8 to 3.4 units per second; indices 0, 4 and 8
                // are white and the rest violet.
                _pool.Emit(impact, direction, (i & 3) == 0 ? Color.white : Violet,
                    UnityEngine.Random.Range(0.035f, 0.075f),
                    UnityEngine.Random.Range(WarpLife, 0.34f));
            }
            // Without a distortion material the spheres are skipped, though the particles still
            // play.
            if (_pool._warpMaterial == null) return;
            // Round-robin slot: with more than twelve blinks inside 0.18 s, the oldest active
            // sphere is restarted.
            int index = _pool._next;
            _pool._next = (index + 1) % Warps;
            _pool._born[index] = Time.time;
            _pool._warps[index].position = impact;
            _pool._warps[index].localScale = Vector3.one * 0.15f;
            _pool._warps[index].gameObject.SetActive(true);
            _pool.enabled = true;
        }

        private void Emit(Vector3 at, Vector3 velocity, Color color,
            float size, float life)
        {
            ParticleSystem.EmitParams emit = new()
            {
                position = at, velocity = velocity, startColor = color,
                startSize = size, startLifetime = life, applyShapeToPosition = false
            };
            _particles.Emit(emit, 1);
        }

        private void Update()
        {
            bool active = false;
            for (int i = 0; i < Warps; i++)
            {
                // Each active sphere grows from 0.15 to 0.7 over 0.18 s while its alpha falls from
                // 0.32 to 0; at phase 0.5 the scale is 0.425 and the alpha 0.16.
                if (!_warps[i].gameObject.activeSelf) continue;
                float phase = (Time.time - _born[i]) / WarpLife;
                if (phase >= 1f) { _warps[i].gameObject.SetActive(false); continue; }
                active = true;
                _warps[i].localScale = Vector3.one * Mathf.Lerp(0.15f, 0.7f, phase);
                Color color = Violet; color.a = (1f - phase) * 0.32f;
                // A property block sets the colour of each sphere without changing the shared
                // material.
                _blocks[i].SetColor(ColorId, color);
                _renderers[i].SetPropertyBlock(_blocks[i]);
            }
            // Update stops once every sphere has finished; Play enables it again.
            if (!active) enabled = false;
        }

        internal static void Dispose()
        {
            if (_pool != null) UnityEngine.Object.Destroy(_pool.gameObject);
            _pool = null;
        }
        private void OnDestroy()
        {
            if (_warpMaterial != null) Destroy(_warpMaterial);
            // Clears the static reference only when it points at this instance.
            if (_pool == this) _pool = null;
        }
    }
}
