using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// Crescent trail behind a projectile, scaled with charge: air = three white swoosh crescents (alpha-blended),
    /// the element (fire or frost) = a broad glow and a bright core (additive) plus drifting embers. Owned by the projectile, so it dies with it.
    internal static class ProjectileTrail
    {
        internal enum Kind { Air, Fire }

        /// <param name="pigment">The element's colour (<c>null</c> falls back to the fire default), used for the glow, core and embers.</param>
        internal static void Attach(GameObject projectile, Kind kind, float charge, Color? pigment = null)
        {
            if (!MagicVfxSettings.CustomEffects || !MagicVfxSettings.ProjectileTrails || projectile == null) return;
            // Charge scales the trail by its square root, held between 1 and 2.5. A charge of 4
            // gives k = 2, a charge of 9 or more gives 2.5, and any charge at or below 1 gives 1.
            float k = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(1f, charge)), 1f, 2.5f);
            if (kind == Kind.Air)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three crescents spaced 120 degrees apart, each offset 0.18 * k from the
                    // projectile's axis in its local XY plane.
                    float a = i * 120f * Mathf.Deg2Rad;
                    Line(projectile, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.18f * k,
                        0.06f * k, 0.25f * k, new Color(1f, 1f, 1f, 0.55f), new Color(0.85f, 0.92f, 1f, 0f), false);
                }
                return;
            }
            if (pigment != null)
            {
                Color body = pigment.Value;
                // The transparent end keeps the pigment's hue, so the fade only loses alpha and
                // never drifts toward black or another colour.
                Color clear = body;
                clear.a = 0f;
                Line(projectile, Vector3.zero, 0.45f * k, 0.35f * k, body, clear, true);
                // The core is the pigment moved 45% of the way toward white, so it reads brighter
                // than the glow around it.
                Line(projectile, Vector3.zero, 0.18f * k, 0.15f * k, Color.Lerp(body, Color.white, 0.45f), clear, true);
                Embers(projectile, k, body);
                return;
            }
            // These are the fire defaults, used only when no pigment is given.
            Line(projectile, Vector3.zero, 0.45f * k, 0.35f * k, new Color(1f, 0.55f, 0.15f, 0.9f), new Color(0.6f, 0.08f, 0f, 0f), true);
            Line(projectile, Vector3.zero, 0.18f * k, 0.15f * k, new Color(1f, 0.9f, 0.5f, 1f), new Color(1f, 0.5f, 0.1f, 0f), true);
            Embers(projectile, k, null);
        }

        /// <summary>
        /// One tapering trail: full width at the head, nothing at the tail, fading from <paramref name="from"/> to <paramref name="to"/>
        /// over <paramref name="time"/> seconds.
        /// </summary>
        private static void Line(GameObject parent, Vector3 offset, float width, float time, Color from, Color to, bool additive)
        {
            var trailObj = new GameObject("MT_Trail");
            trailObj.transform.SetParent(parent.transform, false);
            trailObj.transform.localPosition = offset;

            var trail = trailObj.AddComponent<TrailRenderer>();
            trail.time = time;
            trail.minVertexDistance = 0.1f;
            Keyframe[] taper = new[] { new Keyframe(0f, 1f), new Keyframe(1f, 0f) };
            trail.widthCurve = new AnimationCurve(taper);
            trail.widthMultiplier = width;

            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(from.a, 0f), new GradientAlphaKey(to.a, 1f) });
            trail.colorGradient = gradient;

            trail.sharedMaterial = MagicMaterials.Particles(additive, MagicMaterials.Dot());
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }

        private static void Embers(GameObject parent, float k, Color? pigment = null)
        {
            var embersObj = new GameObject("MT_TrailEmbers");
            embersObj.transform.SetParent(parent.transform, false);
            var ps = embersObj.AddComponent<ParticleSystem>();
            // The system is stopped and cleared while its modules are set up, and only starts
            // playing at the end of the method.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f * k, 0.1f * k);
            main.startColor = pigment != null
                ? new ParticleSystem.MinMaxGradient(Color.Lerp(pigment.Value, Color.white, 0.3f), pigment.Value)
                : new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.3f), new Color(1f, 0.4f, 0.1f));
            main.gravityModifier = 0.3f;
            // Embers are simulated in world space, so they stay where they were emitted and fall
            // behind the moving projectile.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            var emission = ps.emission;
            // Emission is tied only to distance: 4 * k embers per metre travelled. A projectile
            // that does not move emits none.
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 4f * k;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f * k;
            // Linear fade to nothing over each ember's life.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var eg = new Gradient();
            eg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = eg;
            var renderer = embersObj.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = MagicMaterials.Particles(true, MagicMaterials.Dot());
            ps.Play();
        }
    }

    /// <summary>
    /// A shield sphere's death: the vanilla SE_Shield break burst, respawned at the given point wearing the elemental tint,
    /// so the shell pops in its element.
    /// Nothing of it stays networked: every network component is stripped, the effects live out their lifetime, and every
    /// tinted material is owned by the instance and destroyed with it. Headless no-op, so safe from any caller.
    /// </summary>
    internal static class SpellSphereBreak
    {
        /// <summary>The status effects whose break effects are borrowed, tried in order.</summary>
        private static readonly int[] ShieldIds = { StringExtensionMethods.GetStableHashCode("goblinshamanSE_Shield"),
            StringExtensionMethods.GetStableHashCode("GoblinShaman_shield") };
        /// <summary>Minimum gap between audible breaks, so several breaks in one instant play one sound.</summary>
        private const float SoundCooldown = 0.2f;
        /// <summary>The floor when the prefab carries no longer lifetime of its own.</summary>
        private const float DefaultEffectLifetime = 5f;

        private static ObjectDB _database;
        private static EffectList.EffectData[] _effects;
        private static Transform _stagingRoot;
        private static float _nextSound, _lookupAt;
        private static readonly List<ZSyncTransform> SyncTransformBuffer = new(4);
        private static readonly List<ZSyncAnimation> SyncAnimBuffer = new(4);
        private static readonly List<TimedDestruction> TimedDestructionBuffer = new(4);
        private static readonly List<ZNetView> NetViewBuffer = new(4);
        private static readonly List<ZSFX> SfxBuffer = new(8);
        private static readonly List<AudioSource> AudioBuffer = new(8);

        private static readonly int[] ColorProperties =
        {
            Shader.PropertyToID("_Color"), Shader.PropertyToID("_TintColor"), Shader.PropertyToID("_BaseColor"),
            Shader.PropertyToID("_EmissionColor"), Shader.PropertyToID("_EmissiveColor"),
        };
        private static readonly List<ParticleSystem> ParticleBuffer = new(16);
        private static readonly List<Renderer> RendererBuffer = new(16);
        private static readonly List<Light> LightBuffer = new(4);

        internal static void Show(Vector3 at, Color tint, float radius)
        {
            if (GUIManager.IsHeadless() || !Finite(radius) || !Finite(at.x) || !Finite(at.y) || !Finite(at.z) ||
                !Finite(tint.r) || !Finite(tint.g) || !Finite(tint.b)) return;
            if (!Resolve()) return;
            // The burst is sized to the sphere's diameter, held between 0.6 and 6. A radius of 1
            // gives 2, a radius of 0.1 gives 0.6, and a radius of 5 gives 6.
            float scale = Mathf.Clamp(radius * 2f, 0.6f, 6f);
            // The cooldown runs on the unscaled wall clock.
            bool audible = Time.unscaledTime >= _nextSound; // the cap: rapid breaks still get their light and colour, only the sound thins out
            // An audible break pushes the next allowed sound 0.2 s into the future. Any break
            // before then is muted.
            if (audible) _nextSound = Time.unscaledTime + SoundCooldown;
            var stagingRoot = GetOrCreateStagingRoot();

            for (int i = 0; i < _effects.Length; i++)
            {
                var entry = _effects[i];
                if (entry == null || !entry.m_enabled || entry.m_prefab == null) continue;
                // Born under a deactivated staging root, so it is stripped and tinted before it wakes, then freed.
                var instance = UnityEngine.Object.Instantiate(entry.m_prefab, stagingRoot, false);
                // The instance stays inactive on its own, so it does not wake when it leaves the
                // inactive staging root.
                instance.SetActive(false);
                instance.transform.position = at;
                instance.transform.rotation = entry.m_randomRotation ? UnityEngine.Random.rotation : Quaternion.identity;
                // Prefabs flagged to scale are set to the uniform burst scale. All others keep
                // their own proportions, multiplied by the burst scale.
                instance.transform.localScale = entry.m_scale ? Vector3.one * scale : instance.transform.localScale * scale;
                float lifetime = StripNetworkComponentsAndGetLifetime(instance);
                var owner = instance.AddComponent<SpellSphereBreakMaterials>();
                Tint(instance, tint, owner);
                if (!audible) MuteAudioComponents(instance);
                // The instance is detached with its world position kept, and only then activated,
                // so it wakes already stripped, tinted and, when needed, muted.
                instance.transform.SetParent(null, true);
                instance.SetActive(true);
                // Destruction follows the lifetime taken from the stripped timeouts, so the
                // removed TimedDestruction is never needed.
                UnityEngine.Object.Destroy(instance, lifetime);
            }
        }

        private static Transform GetOrCreateStagingRoot()
        {
            if (_stagingRoot != null) return _stagingRoot;
            var root = new GameObject("MT_ShieldBreakStagingPool");
            root.SetActive(false);
            // The root survives scene loads. If it is destroyed anyway, the null check above
            // builds a new one.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _stagingRoot = root.transform;
            return _stagingRoot;
        }

        /// <summary>Strips every network component and timed destruction off the instance immediately, and returns its lifetime:
        /// the longest positive timeout found, at least <see cref="DefaultEffectLifetime"/>.</summary>
        private static float StripNetworkComponentsAndGetLifetime(GameObject instance)
        {
            float lifetime = DefaultEffectLifetime;
            SyncTransformBuffer.Clear();
            instance.GetComponentsInChildren(true, SyncTransformBuffer);
            // Removal is immediate because the instance is activated later in this same call. A
            // deferred Destroy would leave these components in place when it wakes.
            for (int i = 0; i < SyncTransformBuffer.Count; i++) if (SyncTransformBuffer[i] != null) UnityEngine.Object.DestroyImmediate(SyncTransformBuffer[i]);
            SyncTransformBuffer.Clear();
            SyncAnimBuffer.Clear();
            instance.GetComponentsInChildren(true, SyncAnimBuffer);
            for (int i = 0; i < SyncAnimBuffer.Count; i++) if (SyncAnimBuffer[i] != null) UnityEngine.Object.DestroyImmediate(SyncAnimBuffer[i]);
            SyncAnimBuffer.Clear();
            TimedDestructionBuffer.Clear();
            instance.GetComponentsInChildren(true, TimedDestructionBuffer);
            for (int i = 0; i < TimedDestructionBuffer.Count; i++)
            {
                var timed = TimedDestructionBuffer[i];
                if (timed != null)
                {
                    // The lifetime is the largest positive timeout, with a floor of 5 s. A timeout
                    // of 3 gives 5, and a timeout of 8 gives 8.
                    if (timed.m_timeout > 0f && timed.m_timeout > lifetime) lifetime = timed.m_timeout;
                    UnityEngine.Object.DestroyImmediate(timed);
                }
            }
            TimedDestructionBuffer.Clear();
            NetViewBuffer.Clear();
            instance.GetComponentsInChildren(true, NetViewBuffer);
            for (int i = 0; i < NetViewBuffer.Count; i++) if (NetViewBuffer[i] != null) UnityEngine.Object.DestroyImmediate(NetViewBuffer[i]);
            NetViewBuffer.Clear();
            return lifetime;
        }

        private static void MuteAudioComponents(GameObject instance)
        {
            SfxBuffer.Clear();
            instance.GetComponentsInChildren(true, SfxBuffer);
            for (int i = 0; i < SfxBuffer.Count; i++) if (SfxBuffer[i] != null) SfxBuffer[i].enabled = false;
            SfxBuffer.Clear();
            AudioBuffer.Clear();
            instance.GetComponentsInChildren(true, AudioBuffer);
            // Turning off playOnAwake and muting both apply, so the source stays silent when the
            // instance activates.
            for (int i = 0; i < AudioBuffer.Count; i++) { var source = AudioBuffer[i]; if (source == null) continue; source.playOnAwake = false; source.mute = true; }
            AudioBuffer.Clear();
        }

        /// <summary>Finds the break effects. ObjectDB can change across returns to a menu, hence the rebind; a failed lookup is retried
        /// at most once a second, and the cached effects are bound to their database.</summary>
        private static bool Resolve()
        {
            var db = ObjectDB.instance;
            if (db == null) return false;
            // A database that is already bound and has effects is reused with no new lookup.
            if (ReferenceEquals(_database, db) && _effects != null && _effects.Length > 0) return true;
            // On the same database, a failed lookup is not repeated until a second has passed
            // since the last try.
            if (ReferenceEquals(_database, db) && Time.unscaledTime < _lookupAt) return false;
            _database = db;
            _lookupAt = Time.unscaledTime + 1f;
            // The old effects are cleared first, so effects from a previous database are never
            // returned for the new one.
            _effects = null;
            foreach (int id in ShieldIds)
                if (db.GetStatusEffect(id) is SE_Shield shield && shield.m_breakEffects != null)
                {
                    _effects = shield.m_breakEffects.m_effectPrefabs;
                    // The first listed status effect that has break prefabs wins. An empty list
                    // falls through to the next id.
                    if (_effects is { Length: > 0 }) return true;
                }
            return false;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Keeps the source brightness (its brightest channel) and alpha, takes the tint's hue.</summary>
        private static Color Recolor(Color source, Color tint)
        {
            // The result is the tint scaled by the source's brightest channel, with the source's
            // alpha kept. A source of (0.8, 0.4, 0.2, 0.5) with a blue tint (0, 0, 1) gives (0, 0,
            // 0.8, 0.5). With a white tint it gives a grey of 0.8.
            float v = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
            return new Color(tint.r * v, tint.g * v, tint.b * v, source.a);
        }

        private static Gradient Recolor(Gradient source, Color tint)
        {
            if (source == null) return null;
            var keys = source.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Recolor(keys[i].color, tint);
            // A new gradient is built with the source's blend mode, so the source gradient is left
            // unchanged.
            var copy = new Gradient { mode = source.mode };
            copy.SetKeys(keys, source.alphaKeys);
            return copy;
        }

        private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient source, Color tint)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Recolor(source.color, tint));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Recolor(source.colorMin, tint), Recolor(source.colorMax, tint));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Recolor(source.gradientMin, tint), Recolor(source.gradientMax, tint));
                // The remaining modes carry a single gradient. The source mode is put back after
                // construction, because the constructor sets its own mode.
                default: var copy = new ParticleSystem.MinMaxGradient(Recolor(source.gradient, tint)) { mode = source.mode }; return copy;
            }
        }

        private static void Tint(GameObject instance, Color tint, SpellSphereBreakMaterials owner)
        {
            // The particle modules first: their own colours are reduced to neutral brightness, so the tinted materials below
            // carry the hue instead of mixing with the native colours.
            ParticleBuffer.Clear();
            instance.GetComponentsInChildren(true, ParticleBuffer);
            for (int i = 0; i < ParticleBuffer.Count; i++)
            {
                var ps = ParticleBuffer[i];
                if (ps == null) continue;
                var main = ps.main;
                // With a white tint, each colour becomes a grey at its own brightness.
                main.startColor = Recolor(main.startColor, Color.white);
                var col = ps.colorOverLifetime;
                if (col.enabled) col.color = Recolor(col.color, Color.white);
                var bySpeed = ps.colorBySpeed;
                if (bySpeed.enabled) bySpeed.color = Recolor(bySpeed.color, Color.white);
                var trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Recolor(trails.colorOverLifetime, Color.white);
                    trails.colorOverTrail = Recolor(trails.colorOverTrail, Color.white);
                }
            }
            ParticleBuffer.Clear();

            // Then every renderer's materials: each is copied, owned by the instance, and its colour properties take the tint's hue
            // at their own brightness.
            RendererBuffer.Clear();
            instance.GetComponentsInChildren(true, RendererBuffer);
            for (int i = 0; i < RendererBuffer.Count; i++)
            {
                var renderer = RendererBuffer[i];
                if (renderer == null) continue;
                var materials = renderer.sharedMaterials;
                for (int j = 0; j < materials.Length; j++)
                {
                    if (materials[j] == null) continue;
                    // The material is copied, so the prefab's shared material is never recoloured.
                    var tinted = MagicMaterials.Counted(new Material(materials[j]));
                    owner.Own(tinted);                                     // destroyed with the instance
                    for (int p = 0; p < ColorProperties.Length; p++)
                    {
                        int property = ColorProperties[p];
                        if (tinted.HasProperty(property)) tinted.SetColor(property, Recolor(tinted.GetColor(property), tint));
                    }
                    materials[j] = tinted;
                }
                renderer.sharedMaterials = materials;                      // the copies, never the prefab's shared materials
            }
            RendererBuffer.Clear();

            LightBuffer.Clear();
            instance.GetComponentsInChildren(true, LightBuffer);
            // Lights take the tint's hue at their own brightness, like the materials.
            for (int i = 0; i < LightBuffer.Count; i++) if (LightBuffer[i] != null) LightBuffer[i].color = Recolor(LightBuffer[i].color, tint);
            LightBuffer.Clear();
        }
    }

    /// <summary>
    /// Holds the materials cloned for one break effect instance and destroys them when the instance is destroyed.
    /// </summary>
    internal sealed class SpellSphereBreakMaterials : MonoBehaviour
    {
        private readonly List<Material> _owned = new List<Material>(4);

        internal void Own(Material material) { if (material != null) _owned.Add(material); }

        private void OnDestroy()
        {
            // Materials already destroyed elsewhere are skipped by the null check.
            for (int i = 0; i < _owned.Count; i++) if (_owned[i] != null) UnityEngine.Object.Destroy(_owned[i]);
            _owned.Clear();
        }
    }

    /// <summary>
    /// Shield spheres drawn with the camera's native shield dome pass: one fullscreen blit per colour layer, not per sphere,
    /// each layer carrying all spheres of its tint.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    internal sealed class SpellSphereRenderer : MonoBehaviour
    {
        /// <summary>One render call: the spheres that share a tint (and clearness). A layer left empty survives when the leaving
        /// sphere caches its tint, so it can be reused.</summary>
        internal sealed class Layer
        {
            internal readonly Color Tint;
            internal readonly bool Clear;
            internal readonly List<SpellSphereVisual> Spheres = new List<SpellSphereVisual>();
            /// <summary>
            /// A clear layer has no refraction and no curl distortion, and uses 15% of the source's
            /// depth fade and edge glow distances.
            /// </summary>
            private const float ClearRefract = 0f, ClearCurl = 0f, ClearContact = 0.15f;
            private ComputeBuffer _buffer;
            private ShieldDomeImageEffect.ShieldDome[] _data = new ShieldDomeImageEffect.ShieldDome[16];
            private readonly Material _material;                   // one material per layer, so each keeps its own buffer and gradient
            private readonly Texture2D _gradient;                  // the shield reads its tint from this

            internal Layer(Color tint, Shader shader, bool clear)
            {
                Tint = tint;
                Clear = clear;
                _material = MagicMaterials.Counted(new Material(shader));
                // The gradient is 256 by 1 texels, read from the rim (left) to the core (right). A
                // solid layer runs from 35% to 100% of the tint. A clear layer runs from 8% to
                // 70%.
                _gradient = new Texture2D(256, 1, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < 256; i++) _gradient.SetPixel(i, 0, clear
                    ? Color.Lerp(tint * 0.08f, tint * 0.7f, i / 255f)   // faint rim, modest core: a clear shield reads as glass
                    : Color.Lerp(tint * 0.35f, tint, i / 255f));
                _gradient.Apply();
                _material.SetTexture("_ShieldColorGradient", _gradient);
                // Each element takes 24 bytes, which is six 4-byte values: the position's three
                // components, the radius, the fuel factor and the last hit time.
                _buffer = new ComputeBuffer(_data.Length, 24, ComputeBufferType.Structured);
            }

            internal void Add(SpellSphereVisual sphere)
            {
                Spheres.Add(sphere);
                // Capacity doubles once the spheres outgrow it, so the 17th sphere grows it from
                // 16 to 32. Old contents are not copied, because Draw refills every live sphere
                // each frame.
                if (Spheres.Count > _data.Length)
                {
                    _data = new ShieldDomeImageEffect.ShieldDome[_data.Length * 2];
                    _buffer.Release();
                    _buffer = new ComputeBuffer(_data.Length, 24, ComputeBufferType.Structured);
                }
            }

            internal void Draw(Camera camera, ShieldDomeImageEffect source, RenderTexture input, RenderTexture output)
            {
                for (int j = 0; j < Spheres.Count; j++)
                {
                    var sphere = Spheres[j];
                    _data[j].position = sphere.Center;
                    // The radius never drops below 0.05.
                    _data[j].radius = Mathf.Max(0.05f, sphere.CurrentRadius);
                    _data[j].fuelFactor = 1f;                                        // no fuel gate
                    _data[j].lastHitTime = sphere.LastHit;
                }
                _buffer.SetData(_data, 0, 0, Spheres.Count);                         // only the live spheres
                _material.SetBuffer("_DomeBuffer", _buffer);
                _material.SetInt("_DomeCount", Spheres.Count);
                // The view corners feed the dome's world-space reconstruction.
                _material.SetVector("_TopLeft", camera.ViewportPointToRay(new Vector3(0f, 1f)).direction);
                _material.SetVector("_TopRight", camera.ViewportPointToRay(new Vector3(1f, 1f)).direction);
                _material.SetVector("_BottomLeft", camera.ViewportPointToRay(new Vector3(0f, 0f)).direction);
                _material.SetVector("_BottomRight", camera.ViewportPointToRay(new Vector3(1f, 0f)).direction);
                _material.SetFloat("_Smoothing", source.m_smoothing);
                _material.SetFloat("_DepthFade", source.m_depthFadeDistance * (Clear ? ClearContact : 1f));
                _material.SetFloat("_EdgeGlow", source.m_edgeGlowDistance * (Clear ? ClearContact : 1f));
                _material.SetFloat("_DrawDistance", source.m_drawDistance);
                _material.SetFloat("_ShieldTime", Time.time);
                _material.SetTexture("_NoiseTexture", source.m_noiseTexture);
                _material.SetTexture("_CurlNoiseTexture", source.m_curlNoiseTexture);
                _material.SetFloat("_NoiseSize", source.m_noiseSize);
                _material.SetFloat("_CurlNoiseSize", source.m_curlSize);
                _material.SetFloat("_CurlNoiseStrength", source.m_curlStrength * (Clear ? ClearCurl : 1f));
                _material.SetFloat("_RefractStrength", source.m_refractStrength * (Clear ? ClearRefract : 1f));
                _material.SetFloat("_SurfaceDistance", source.m_surfaceDistance);
                _material.SetFloat("_NormalBias", source.m_normalBias);
                // Ray steps grow with the active graphics LOD: 32 + lod * 32, so LOD 2 gives 96.
                // The value is 32 when there is no settings manager.
                _material.SetInt("_MaxSteps", GraphicsSettingsManager.Instance != null
                    ? 32 + GraphicsSettingsManager.Instance.ActiveSettings.m_lod * 32 : 32);
                Graphics.Blit(input, output, _material);
            }

            internal void Release()
            {
                _buffer.Release();
                UnityEngine.Object.Destroy(_gradient);
                UnityEngine.Object.Destroy(_material);
            }
        }

        private static SpellSphereRenderer? _current;
        private readonly List<Layer> _layers = new List<Layer>();
        private ShieldDomeImageEffect? _source;
        private Camera? _camera;
        private Shader? _shader;

        internal static SpellSphereRenderer? Acquire() => Acquire(Utils.GetMainCamera());

        /// <summary>
        /// Returns the renderer on the given camera, creating it when the current one sits on another camera. Live spheres are
        /// rebound to the new renderer before the old one is destroyed. Null when headless or the camera has no dome effect.
        /// </summary>
        internal static SpellSphereRenderer? Acquire(Camera camera)
        {
            if (ElementalVfxRpc.Headless) return null;
            if (camera == null) return null;
            // A renderer already on this camera is reused, so a camera never receives a second
            // one.
            if (_current != null && _current._camera == camera) return _current;
            var source = camera.GetComponent<ShieldDomeImageEffect>();
            var shader = MagicMaterials.FindShader("Hidden/ShieldDomePass");
            if (source == null || shader == null || !shader.isSupported) return null;
            var renderer = camera.gameObject.AddComponent<SpellSphereRenderer>();
            renderer._camera = camera;
            renderer._source = source;
            renderer._shader = shader;
            // The dome pass reads scene depth, so the camera must produce a depth texture.
            camera.depthTextureMode |= DepthTextureMode.Depth;
            var previous = _current;
            _current = renderer;
            // Spheres move to the new renderer before the old one is destroyed. When its OnDestroy
            // runs, _current already points elsewhere and stays set.
            SpellSphereVisual.RebindAll(renderer);
            if (previous != null) UnityEngine.Object.Destroy(previous);
            return renderer;
        }

        /// <summary>Drops every sphere and the camera renderer.</summary>
        internal static void Cleanup()
        {
            SpellSphereVisual.Cleanup();
            if (_current != null) UnityEngine.Object.Destroy(_current);
            _current = null;
        }

        internal Layer Add(SpellSphereVisual sphere, Color tint, bool clear = false)
        {
            for (int i = 0; i < _layers.Count; i++)
                if (_layers[i].Tint == tint && _layers[i].Clear == clear)
                {
                    _layers[i].Add(sphere);
                    // Adding a sphere re-enables the renderer in case the last removal disabled
                    // it.
                    enabled = true;
                    return _layers[i];
                }
            var layer = new Layer(tint, _shader!, clear);
            layer.Add(sphere);
            _layers.Add(layer);
            enabled = true;
            return layer;
        }

        internal void Remove(Layer layer, SpellSphereVisual sphere)
        {
            layer.Spheres.Remove(sphere);
            // An emptied layer is kept only when the leaving sphere caches its tint. Otherwise it
            // is removed and its GPU resources are released.
            if (!sphere.CacheTint && layer.Spheres.Count == 0) { _layers.Remove(layer); layer.Release(); }
            // With every layer empty the component is disabled, so OnRenderImage no longer runs.
            enabled = LastVisible() >= 0;
        }

        /// <summary>The highest occupied layer, or -1 when every layer is empty.</summary>
        private int LastVisible()
        {
            for (int i = _layers.Count - 1; i >= 0; i--) if (_layers[i].Spheres.Count > 0) return i;
            return -1;
        }

        /// <summary>
        /// One fullscreen blit per occupied layer, each feeding the next. The pass is single-tinted, so layers are what give
        /// several tints on screen at once.
        /// </summary>
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            int target = LastVisible();
            // With nothing to draw, or with no dome effect left on the camera, the frame still has
            // to be copied through unchanged.
            if (target < 0 || _source == null) { Graphics.Blit(source, destination); return; }
            var input = source;
            RenderTexture? created = null;              // the blit's scratch buffers, never the camera's source or destination
            try
            {
                // Empty layers are skipped; only layers that drew advance the chain.
                for (int i = 0; i <= target; i++)
                {
                    if (_layers[i].Spheres.Count == 0) continue;
                    bool lastDraw = i == target;
                    // Only the last drawing layer writes to the destination. Every earlier layer
                    // writes to a temporary texture.
                    var output = lastDraw ? destination : RenderTexture.GetTemporary(source.descriptor);
                    var retired = created;
                    created = output == destination ? null : output;
                    try { _layers[i].Draw(_camera!, _source, input, output); }
                    finally { if (retired != null) RenderTexture.ReleaseTemporary(retired); }
                    input = output;
                }
            }
            finally
            {
                // A failure anywhere in the chain must still hand the last scratch buffer back.
                if (created != null) RenderTexture.ReleaseTemporary(created);
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _layers.Count; i++) _layers[i].Release();   // last holder of each layer's material and gradient
            _layers.Clear();
            if (_current == this) _current = null;
        }
    }

    /// <summary>
    /// When a game camera wakes while spheres are active, the renderer moves onto it.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class SpellSphereCameraCreated
    {
        private static void Postfix(GameCamera __instance)
        {
            // A new camera only receives a renderer while spheres are active.
            if (SpellSphereVisual.HasActive) SpellSphereRenderer.Acquire(__instance.GetComponent<Camera>());
        }
    }
}
