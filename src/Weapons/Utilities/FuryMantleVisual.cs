/*
 * Adds flame particle effects to a character's body. FuryMantleVisual creates a point light and
 * three hidden ring meshes in Awake. While it is enabled, it tries every half second to add flame
 * emitters to the hand attachments and to the named skeleton bones. Update pulses the emitters and
 * the light twice each second, and it animates the rings after Shout. LastStandFlames builds body
 * flames once bones exist and switches between calm and intense settings based on the actor's
 * health. Both classes use the static Flame factory and the IsCore name filter. The material,
 * texture and mesh are static, created lazily and shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class FuryMantleVisual : MonoBehaviour
    {
        /// <summary>
        /// Bone names that get flames. IsCore matches a name exactly, or as a suffix after a ':' or
        /// '_' prefix; matching is case-sensitive.
        /// </summary>
        private static readonly string[] CoreBones = new[]
        {
            "Hips","Spine","Spine1","Spine2","Neck","Head","LeftArm","LeftForeArm",
            "RightArm","RightForeArm","LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg",
            "RightLeg","RightFoot"
        };

        /// <summary>
        /// FuryHot and FuryTip bound each particle's random start color; FuryStart and FuryEnd form
        /// the color-over-lifetime gradient.
        /// </summary>
        private static readonly Color FuryHot = new Color(1f, 0.08f, 0.04f, 0.95f);
        private static readonly Color FuryTip = new Color(1f, 0.35f, 0.15f, 0.85f);
        private static readonly Color FuryStart = new Color(1f, 0.45f, 0.3f);
        private static readonly Color FuryEnd = new Color(0.75f, 0.02f, 0.01f);
        /// <summary>
        /// Wave i starts i*WaveSpacing seconds after Shout, grows for WaveTravel seconds, then
        /// fades for WaveFade seconds. The last of the three waves therefore ends at
        /// 2*0.09+0.35+0.18 = 0.71 s.
        /// </summary>
        private const int Waves = 3;
        private const float WaveTravel = 0.35f;
        private const float WaveSpacing = 0.09f;
        private const float WaveFade = 0.18f;
        private const float WaveRadius = 4f;
        /// <summary>
        /// These statics are built once and reused across all instances, and OnDestroy does not
        /// destroy them.
        /// </summary>
        private static Material _flameMaterial;
        private static Material _waveMaterial;
        private static Texture2D _dot;
        private static Mesh _waveMesh;
        private Character _actor;
        private VisEquipment _equipment;
        private FuryShellVisual _shell;
        /// <summary>
        /// Holds the hand emitters and the body emitters; this component destroys them all in
        /// OnDestroy. Entries can become null once Unity destroys their objects, and loops skip
        /// those entries.
        /// </summary>
        private readonly List<ParticleSystem> _emitters = new List<ParticleSystem>();
        private ParticleSystem _leftHand;
        private ParticleSystem _rightHand;
        /// <summary>
        /// Set once the body bones have been scanned, so body flames are created at most once per
        /// component.
        /// </summary>
        private bool _bodyDone;
        private Light _light;
        private readonly Transform[] _waves = new Transform[Waves];
        private readonly MeshRenderer[] _waveRenderers = new MeshRenderer[Waves];
        private MaterialPropertyBlock _block;
        /// <summary>
        /// A negative value means no warcry is playing; Shout sets it to 0 and UpdateWaves advances
        /// it.
        /// </summary>
        private float _shoutAge = -1f;

        internal static FuryMantleVisual Attach(Character actor)
        {
            // Returns null when there is no actor or when slash effects are turned off in the
            // presentation config.
            if (actor == null || !Presentation.SwordPresentationConfig.SlashEffects) return null;
            var mantle = actor.gameObject.AddComponent<FuryMantleVisual>();
            // The shell component is owned by this mantle and is destroyed in its OnDestroy.
            mantle._shell = FuryShellVisual.Attach(actor);
            return mantle;
        }

        private void Awake()
        {
            _actor = GetComponent<Character>();
            _equipment = GetComponent<VisEquipment>();
            _block = new MaterialPropertyBlock();
            var light = new GameObject("MT_FuryLight");
            light.transform.SetParent(transform, false);
            // The light sits 1.1 units above the root; Update drives its intensity and range every
            // frame.
            light.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            _light = light.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.12f, 0.06f);
            _light.shadows = LightShadows.None;
            CreateWaves();
        }

        private void OnEnable()
        {
            // Runs at once, then repeats every 0.5 s. Hands or a body model that appear later
            // still get flames, and a hand flame destroyed with its parent is recreated.
            InvokeRepeating(nameof(EnsureEmitters), 0f, 0.5f);
        }

        internal void Shout()
        {
            // Restarts the ring sequence from the beginning, even if a previous one is still
            // playing.
            _shoutAge = 0f;
        }

        private void Update()
        {
            // The kick has two Gaussian pulses in each second: a peak of 1 at phase 0.1 and a peak
            // of 0.6 at phase 0.32. At phase 0.1 the kick is about 1, giving rate 32, size
            // multiplier 1.55, light intensity 3.4 and range 5. Near phase 0.6 the kick is about
            // 0, giving rate 14.
            float phase = Time.time % 1f;
            float kick = Mathf.Exp(-Mathf.Pow((phase - 0.1f) / 0.07f, 2f))
                + 0.6f * Mathf.Exp(-Mathf.Pow((phase - 0.32f) / 0.07f, 2f));
            float rate = 14f + 18f * kick;
            for (int i = 0; i < _emitters.Count; i++)
            {
                var ps = _emitters[i];
                if (ps == null) continue;
                var emission = ps.emission;
                // Hand emitters burn 1.6 times denser than body emitters, for example 51.2
                // particles per second at the peak.
                emission.rateOverTime = (ps == _leftHand || ps == _rightHand) ? rate * 1.6f : rate;
                var main = ps.main;
                main.startSizeMultiplier = 1f + 0.55f * kick;
            }

            if (_light != null)
            {
                _light.intensity = 1.2f + 2.2f * kick;
                _light.range = 3.8f + 1.2f * kick;
            }
            UpdateWaves();
        }

        private void EnsureEmitters()
        {
            // No new emitters are added after death, but existing ones keep running.
            if (_actor == null || _actor.IsDead()) return;
            if (_equipment == null) _equipment = GetComponent<VisEquipment>();
            if (_equipment == null) return;

            // The null check also becomes true when a previous hand flame was destroyed. A new
            // emitter is then added, and the stale list entry stays as a null.
            if (_leftHand == null && _equipment.m_leftHand != null)
            {
                _emitters.Add(_leftHand = Flame(_equipment.m_leftHand, 0.08f, 0.1f, 0.22f));
            }
            if (_rightHand == null && _equipment.m_rightHand != null)
            {
                _emitters.Add(_rightHand = Flame(_equipment.m_rightHand, 0.08f, 0.1f, 0.22f));
            }

            // The scan needs both a body model and its bones array. Until both exist, it is
            // retried on the next repeat.
            if (_bodyDone || _equipment.m_bodyModel == null || _equipment.m_bodyModel.bones == null) return;
            _bodyDone = true;

            var bones = _equipment.m_bodyModel.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                if (bone == null || !IsCore(bone.name)) continue;
                // Spine bones, including Spine1 and Spine2, and Hips get a wider emission sphere
                // of 0.18 instead of 0.1.
                bool upper = bone.name.IndexOf("Spine", System.StringComparison.OrdinalIgnoreCase) >= 0
                             || bone.name.IndexOf("Hips", System.StringComparison.OrdinalIgnoreCase) >= 0;
                _emitters.Add(Flame(bone, upper ? 0.18f : 0.1f, 0.16f, 0.34f));
            }
        }

        /// <summary>
        /// For example, "mixamorig:LeftArm" and "Armature_Head" match. "UpperLeftArm" does not
        /// match, because the character before the suffix is 'r'.
        /// </summary>
        internal static bool IsCore(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < CoreBones.Length; i++)
            {
                string core = CoreBones[i];
                if (name == core) return true;
                if (name.EndsWith(core, System.StringComparison.Ordinal) && name.Length > core.Length)
                {
                    char separator = name[name.Length - core.Length - 1];
                    if (separator == ':' || separator == '_') return true;
                }
            }
            return false;
        }

        internal static ParticleSystem Flame(Transform parent, float radius, float sizeMin, float sizeMax, Color hot, Color tip, Color start, Color end)
        {
            var go = new GameObject("MT_FuryFlame");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped first because Unity does not allow changing duration while a
            // particle system plays. Play is called only after all modules are set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(hot, tip);
            // Negative gravity makes particles rise. World simulation space leaves them trailing
            // behind a moving bone.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.4f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;

            var emission = ps.emission;
            // Emission starts at zero; the owning component's Update sets the real rate every
            // frame.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades in to 0.95 by 15% of the lifetime and then fades out to 0, so particles
            // have no hard pop.
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.15f), new GradientAlphaKey(0f, 1f)
                });
            col.color = g;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle shrinks linearly to 30% of its start size by the end of its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = FlameMaterial();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        private static ParticleSystem Flame(Transform parent, float radius, float sizeMin, float sizeMax)
        {
            return Flame(parent, radius, sizeMin, sizeMax, FuryHot, FuryTip, FuryStart, FuryEnd);
        }

        private static Material FlameMaterial()
        {
            // Created once and shared by every emitter of both classes. If the additive particle
            // shader cannot be found, Sprites/Default is used instead.
            if (_flameMaterial != null) return _flameMaterial;
            _flameMaterial = Presentation.SwordVisualResources.Counted(new Material(Presentation.SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive")
                               ?? Presentation.SwordVisualResources.FindShader("Sprites/Default"))
            {
                mainTexture = Dot(),
                hideFlags = HideFlags.HideAndDontSave
            });
            return _flameMaterial;
        }

        private static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "MT_Fury_Dot", hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Gives a radial falloff from the texture center at (15.5, 15.5), with alpha
                    // equal to (1 - d/16) squared. A pixel at distance 8 gets alpha 0.25, and the
                    // corners, beyond distance 16, get 0.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f));
                    float a = Mathf.Clamp01(1f - d / 16f);
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            _dot.Apply();
            return _dot;
        }

        private void CreateWaves()
        {
            if (_waveMaterial == null)
            {
                var shader = Presentation.SwordVisualResources.FindShader("Sprites/Default");
                // If the shader is missing, no waves are created. The wave arrays stay null, and
                // UpdateWaves skips those slots.
                if (shader == null) return;
                _waveMaterial = Presentation.SwordVisualResources.Counted(new Material(shader) { hideFlags = HideFlags.HideAndDontSave });
            }
            if (_waveMesh == null) _waveMesh = RingMesh();
            for (int i = 0; i < Waves; i++)
            {
                var wave = new GameObject("MT_FuryWarcryWave");
                wave.transform.SetParent(transform, false);
                wave.transform.localPosition = Vector3.up * 1.1f;
                wave.AddComponent<MeshFilter>().sharedMesh = _waveMesh;
                var renderer = wave.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _waveMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Rings stay hidden until UpdateWaves gives them a positive alpha after a Shout.
                renderer.enabled = false;
                _waves[i] = wave.transform;
                _waveRenderers[i] = renderer;
            }
        }

        private void UpdateWaves()
        {
            if (_shoutAge < 0f) return;
            _shoutAge += Time.deltaTime;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            bool alive = false;
            for (int i = 0; i < Waves; i++)
            {
                if (_waveRenderers[i] == null) continue;
                // For example, at shoutAge 0.2 wave 1 has age 0.11. Its fade-in factor is min(1,
                // 0.11/0.045) = 1 and its fade-out factor is 1, so its alpha is 1/1.7 ≈ 0.59. Its
                // scale is 4*sqrt(0.11/0.35) ≈ 2.24.
                float age = _shoutAge - i * WaveSpacing;
                float alpha = age <= 0f || age >= WaveTravel + WaveFade
                    ? 0f
                    : Mathf.Min(1f, age / 0.045f) * (1f - Mathf.Max(0f, (age - WaveTravel) / WaveFade)) / (1f + i * 0.7f);
                // A wave counts as alive until its travel and fade time is over, including before
                // it has started, when its age is still negative.
                if (age < WaveTravel + WaveFade) alive = true;
                _waveRenderers[i].enabled = alpha > 0f;
                if (alpha <= 0f) continue;
                // The square root makes each ring expand quickly at first and slow down as it
                // nears WaveRadius.
                _waves[i].localScale = Vector3.one * (WaveRadius * Mathf.Sqrt(Mathf.Clamp01(age / WaveTravel)));
                // The rings lie in the local XY plane. Copying the camera rotation makes them face
                // the viewer.
                if (cam != null) _waves[i].rotation = cam.rotation;
                // A property block tints each ring separately while all rings share one material.
                _block.SetColor("_Color", new Color(1f, 0.15f, 0.08f, alpha));
                _waveRenderers[i].SetPropertyBlock(_block);
            }
            // Once every wave has finished, the sequence stops until the next Shout.
            if (!alive) _shoutAge = -1f;
        }

        private static Mesh RingMesh()
        {
            const int segments = 96;
            // The mesh has four concentric rings with vertex alphas 0, 0.18, 0.55 and 0, making a
            // thin band with soft edges; WaveFade is reused here as an alpha value. Each ring has
            // 97 vertices, because the first vertex is repeated at 2π to close the seam. Three
            // bands of 96 quads need 1728 triangle indices.
            var radii = new[] { 0.94f, 0.965f, 0.985f, 1f };
            var lineColor = new[]
            {
                new Color(1f, 0.2f, 0.1f, 0f), new Color(1f, 0.2f, 0.1f, WaveFade),
                new Color(1f, 0.75f, 0.6f, 0.55f), new Color(1f, 0.75f, 0.6f, 0f)
            };
            int ringVertices = segments + 1;
            var vertices = new Vector3[ringVertices * radii.Length];
            var colors = new Color[vertices.Length];
            var triangles = new int[segments * (radii.Length - 1) * 6];
            for (int r = 0; r < radii.Length; r++)
                for (int i = 0; i <= segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / segments;
                    int index = r * ringVertices + i;
                    vertices[index] = new Vector3(Mathf.Cos(angle) * radii[r], Mathf.Sin(angle) * radii[r], 0f);
                    colors[index] = lineColor[r];
                }
            int cursor = 0;
            for (int ring = 0; ring < radii.Length - 1; ring++)
                for (int i = 0; i < segments; i++)
                {
                    // Vertex b is the same angle on the next ring outward. Each segment becomes
                    // two triangles joining a, b, a+1 and b+1.
                    int a = ring * ringVertices + i;
                    int b = a + ringVertices;
                    triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = a + 1;
                    triangles[cursor++] = a + 1; triangles[cursor++] = b; triangles[cursor++] = b + 1;
                }
            var mesh = new Mesh { name = "MT_Fury_WarcryRing", vertices = vertices, colors = colors, triangles = triangles, hideFlags = HideFlags.HideAndDontSave };
            mesh.RecalculateBounds();
            return mesh;
        }

        private void OnDisable()
        {
            // Stops the repeating EnsureEmitters call; OnEnable starts it again.
            CancelInvoke();
        }

        private void OnDestroy()
        {
            // Destroys only the objects this instance created. The shared static material, texture
            // and mesh stay alive for other instances.
            for (int i = 0; i < _emitters.Count; i++)
                if (_emitters[i] != null) Object.Destroy(_emitters[i].gameObject);
            _emitters.Clear();
            for (int i = 0; i < Waves; i++)
                if (_waves[i] != null) Object.Destroy(_waves[i].gameObject);
            if (_light != null) Object.Destroy(_light.gameObject);
            if (_shell != null) Object.Destroy(_shell);
        }
    }

    internal sealed class LastStandFlames : MonoBehaviour
    {
        private static readonly Color Hot = new Color(1f, 0.5f, 0.08f, 0.9f);
        private static readonly Color Tip = new Color(1f, 0.8f, 0.3f, 0.8f);
        private static readonly Color Start = new Color(1f, 0.85f, 0.35f);
        private static readonly Color End = new Color(1f, 0.3f, 0.02f);

        private Character _actor;
        private VisEquipment _equipment;
        private readonly System.Collections.Generic.List<ParticleSystem> _emitters = new System.Collections.Generic.List<ParticleSystem>();
        private bool _built;
        private Light _light;

        internal static LastStandFlames Attach(Character actor)
        {
            if (actor == null || !Presentation.SwordPresentationConfig.SlashEffects) return null;
            return actor.gameObject.AddComponent<LastStandFlames>();
        }

        private void Awake()
        {
            _actor = GetComponent<Character>();
            _equipment = GetComponent<VisEquipment>();
            var go = new GameObject("MT_LastStandLight");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1f, 0f);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.5f, 0.15f);
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Build is retried every frame until the body model and its bones are available.
            if (!_built) Build();
            bool desperate = _actor != null && MartialPostureRules.IsDesperate(_actor.GetHealth(), _actor.GetMaxHealth());
            // The flicker swings the light between 0.7 and 1.0 times its base intensity, at about
            // 1.4 cycles per second (9 rad/s).
            float flicker = 0.85f + 0.15f * Mathf.Sin(Time.time * 9f);
            // A desperate actor, as judged by MartialPostureRules from current and maximum health,
            // gets denser flames (26 vs 7 per second), larger particles (1.5 vs 0.9) and a
            // stronger, wider light.
            float rate = desperate ? 26f : 7f;
            for (int i = 0; i < _emitters.Count; i++)
            {
                var ps = _emitters[i];
                if (ps == null) continue;
                var emission = ps.emission;
                emission.rateOverTime = rate;
                var main = ps.main;
                main.startSizeMultiplier = desperate ? 1.5f : 0.9f;
            }
            if (_light != null)
            {
                _light.intensity = (desperate ? 2.4f : 0.8f) * flicker;
                _light.range = desperate ? 5f : 3f;
            }
        }

        private void Build()
        {
            if (_equipment == null) _equipment = GetComponent<VisEquipment>();
            if (_equipment == null || _equipment.m_bodyModel == null || _equipment.m_bodyModel.bones == null) return;
            // The bone scan runs once. Bones added to the body model later get no flames.
            _built = true;
            var bones = _equipment.m_bodyModel.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                if (bone == null || !FuryMantleVisual.IsCore(bone.name)) continue;
                bool upper = bone.name.IndexOf("Spine", System.StringComparison.OrdinalIgnoreCase) >= 0
                             || bone.name.IndexOf("Hips", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // Uses the shared factory with orange colors, and a slightly wider 0.2 radius on
                // spine and hips than the mantle uses.
                _emitters.Add(FuryMantleVisual.Flame(bone, upper ? 0.2f : 0.1f, 0.16f, 0.36f, Hot, Tip, Start, End));
            }
        }

        private void OnDestroy()
        {
            // Destroys the emitters and the light this component created; the shared flame
            // material is not destroyed.
            for (int i = 0; i < _emitters.Count; i++)
                if (_emitters[i] != null) Object.Destroy(_emitters[i].gameObject);
            _emitters.Clear();
            if (_light != null) Object.Destroy(_light.gameObject);
        }
    }
}
