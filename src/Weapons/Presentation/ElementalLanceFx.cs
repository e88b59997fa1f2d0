using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    // Elemental lance: green wind, blue water or orange fire. One point travels the geometry.
    // The ribbon trails it; two helix strands wrap it; a half-transparent deforming body
    // fills between them.
    internal sealed class ElementalLanceFx : MonoBehaviour
    {
        private const int PoolSize = 10;
        private const int HelixPoints = 28;
        private const int HazePoints = 12;
        private const float HelixLength = 3.2f;
        private const float HeadLength = 1.5f;
        private const float FadeTime = 0.45f;

        /// <summary>
        /// The head is thin at its tip, widest a quarter of the way back and tapers to nothing
        /// behind.
        /// </summary>
        private static readonly AnimationCurve HeadWidth =
            new AnimationCurve(new Keyframe(0f, 0.02f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0f));

        private static readonly AnimationCurve WakeWidth =
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.35f, 0.7f), new Keyframe(1f, 0f));

        private static readonly AnimationCurve HelixWidth =
            new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f));

        private static readonly AnimationCurve HazeWidth =
            new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.7f, 1f), new Keyframe(1f, 0.2f));

        private static readonly Color WindCore = new Color(0.72f, 1f, 0.78f, 0.9f);
        private static readonly Color WindEdge = new Color(0.42f, 0.9f, 0.55f, 0.55f);
        private static readonly Color WaterCore = new Color(0.06f, 0.32f, 0.95f, 0.9f);
        private static readonly Color WaterEdge = new Color(0.3f, 0.85f, 1f, 0.85f);
        // Orange / red for the fire build.
        private static readonly Color FireCore = new Color(1f, 0.85f, 0.4f, 0.95f);
        private static readonly Color FireEdge = new Color(1f, 0.38f, 0.05f, 0.7f);

        private static Material _hazeMaterial;
        private static Material _headMaterial;
        private static Texture2D _noise;
        private static readonly List<ElementalLanceFx> Pool = new List<ElementalLanceFx>(PoolSize);
        /// <summary>
        /// The property ID is looked up once so the per-frame property block write does not hash
        /// the name.
        /// </summary>
        private static readonly int MainTexSt = Shader.PropertyToID("_MainTex_ST");

        private TrailRenderer _wake;
        // A second trail that rides the head alongside the wake.
        private TrailRenderer _crest;
        private LineRenderer _lance;
        private LineRenderer _haze;
        private readonly LineRenderer[] _helix = new LineRenderer[2];
        private ParticleSystem _leaves;
        private ParticleSystem _embers;
        private MaterialPropertyBlock _block;

        private Transform _follow;
        private Vector3 _start;
        private Vector3 _end;
        private Vector3 _head;
        private Vector3 _direction;
        private Vector3 _right;
        private Vector3 _up;
        private float _age;
        private float _travel;
        private float _arrivedAt;
        private float _seed;
        private bool _water;
        private bool _fire;
        private bool _arrived;
        private bool _busy;
        private bool _tracking;
        private int _nextShock;
        private int _nextLeaf;

        // Aimed cast: the strokes lead it, so it arrives where the aim was.
        internal static void Fire(Vector3 start, Vector3 end, bool water, float speed = 42f, bool fire = false)
        {
            // 0.04 is 0.2 m squared, so casts shorter than 0.2 m draw nothing. This also keeps the
            // direction normalised in Begin away from a near-zero vector.
            if (!Visible || (end - start).sqrMagnitude < 0.04f) return;
            // Travel time is distance over speed with a floor of 0.12 s. For example, 21 m at 42
            // gives 0.5 s, while 3 m would give 0.07 s and is raised to 0.12 s. Fire wins over
            // water here: water is only passed on when fire is false.
            Take()?.Begin(start, end, null, water && !fire, Mathf.Max(0.12f, (end - start).magnitude / speed), fire);
        }

        // Thrown weapon: attaches to a projectile already flying, follows it, and only
        // comes alive when that projectile hits or dies.
        internal static void Follow(Transform projectile, bool water)
        {
            if (!Visible || projectile == null) return;
            Take()?.Begin(projectile.position, projectile.position, projectile, water, 0f);
        }

        // World change: the scene these belong to is gone. Destroyed, not recycled, or
        // the next world would draw a lance that was already finished.
        internal static void ClearAll()
        {
            // Walking backwards is harmless here since the list is only cleared after the loop.
            for (int i = Pool.Count - 1; i >= 0; i--)
                if (Pool[i] != null) Destroy(Pool[i].gameObject);
            Pool.Clear();
        }

        internal static void Impact(Transform projectile, Vector3 point)
        {
            for (int i = 0; i < Pool.Count; i++)
            {
                // Only lances that are live, still tracking and attached to this exact projectile
                // take the hit. One that has already arrived has _tracking cleared and is left
                // alone.
                if (Pool[i] == null || !Pool[i]._busy || !Pool[i]._tracking || Pool[i]._follow != projectile) continue;
                Pool[i]._head = point;
                Pool[i].Arrive();
            }
        }

        /// <summary>
        /// Nothing is drawn on a headless instance or when slash effects are switched off.
        /// </summary>
        private static bool Visible => SwordPresentationConfig.SlashEffects && !Jotunn.Managers.GUIManager.IsHeadless();

        private static ElementalLanceFx Take()
        {
            for (int i = 0; i < Pool.Count; i++)
                if (Pool[i] != null && !Pool[i]._busy) return Pool[i];
            if (Pool.Count >= PoolSize)
            {
                // Full: the oldest effect is reused rather than growing the pool.
                ElementalLanceFx oldest = null;
                for (int i = 0; i < Pool.Count; i++)
                    if (Pool[i] != null && (oldest == null || Pool[i]._age > oldest._age)) oldest = Pool[i];
                return oldest;
            }

            GameObject root = new GameObject("MT_ElementalLance");
            // The root survives scene loads, which is why ClearAll has to destroy these objects
            // itself.
            DontDestroyOnLoad(root);
            ElementalLanceFx fx = root.AddComponent<ElementalLanceFx>();
            fx.Build();
            Pool.Add(fx);
            return fx;
        }

        private void Build()
        {
            _block = new MaterialPropertyBlock();

            // The ribbon. A TrailRenderer records the head and draws the path it just took,
            // so it is the thing that makes the motion legible.
            _wake = NewTrail("MT_LanceWake");
            _crest = NewTrail("MT_LanceCrest");

            // The head.
            _lance = NewLine("MT_LanceHead", HeadWidth, HeadMaterial, 8);

            // The body between the strands.
            _haze = NewLine("MT_LanceHaze", HazeWidth, HazeMaterial, HazePoints);
            // Stretched along the line.
            _haze.textureMode = LineTextureMode.Stretch;

            // Two strands of the same helix with π between them, so air and water twist
            // instead of running in one lazy line.
            for (int i = 0; i < _helix.Length; i++)
                _helix[i] = NewLine("MT_LanceSpiral", HelixWidth, null, HelixPoints);

            // Leaves tumble along the path while the air build flies, so a flight the
            // line renderer is too thin to show still reads as being carried.
            _leaves = SwordVisualResources.Particles(transform, new Color(0.6f, 0.85f, 0.35f), 0.9f, 0.14f, 48, 0.05f);
            ParticleSystem.RotationOverLifetimeModule tumble = _leaves.rotationOverLifetime;
            tumble.enabled = true;
            tumble.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            ParticleSystem.LimitVelocityOverLifetimeModule shed = _leaves.limitVelocityOverLifetime;
            shed.enabled = true;
            shed.drag = 2.5f;
            _leaves.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.Leaf;

            // Embers for the fire build.
            _embers = SwordVisualResources.Particles(transform, FireEdge, 0.7f, 0.1f, 48, -0.08f);

            // Pooled effects sit inactive until Begin, so LateUpdate does not run for idle ones.
            gameObject.SetActive(false);
        }

        private TrailRenderer NewTrail(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            // A new trail vertex is added only after 12 cm of movement, which limits vertex count
            // on fast throws.
            trail.minVertexDistance = 0.12f;
            trail.numCapVertices = 2;
            trail.widthCurve = WakeWidth;
            trail.textureMode = LineTextureMode.Stretch;
            // Trails start off and are switched on by Begin after they have been placed and
            // cleared.
            trail.emitting = false;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            return trail;
        }

        private LineRenderer NewLine(string name, AnimationCurve width, Material material, int points)
        {
            LineRenderer line = SwordVisualResources.NewLine(transform, true, width);
            line.name = name;
            line.positionCount = points;
            line.numCapVertices = 2;
            if (material != null) line.sharedMaterial = material;
            return line;
        }

        private void Begin(Vector3 start, Vector3 end, Transform follow, bool water, float travel, bool fire = false)
        {
            _busy = true;
            _water = water;
            _fire = fire;
            _follow = follow;
            _tracking = follow != null;
            _start = start;
            _end = end;
            _head = start;
            _travel = travel;
            _age = 0f;
            _arrived = false;
            _nextShock = 1;
            _nextLeaf = 0;
            _seed = Random.value * 10f;

            // A lance keeps its own way up, so it never rolls partway across the sky.
            _direction = (follow != null ? follow.forward : (end - start).normalized);
            Frame(_direction);

            // The object is activated before painting and drawing so the renderers take the new
            // state on this frame.
            gameObject.SetActive(true);

            Color core = water ? WaterCore : fire ? FireCore : WindCore;
            Color edge = water ? WaterEdge : fire ? FireEdge : WindEdge;

            Paint(_wake, water ? SwordVisualResources.Water : SwordVisualResources.AirRibbon, core, water ? 0.55f : 0.42f, water ? 0.5f : 0.32f);
            Paint(_crest, water ? SwordVisualResources.Water : HeadMaterial, edge, water ? 0.22f : 0.12f, water ? 0.35f : 0.22f);

            _lance.widthMultiplier = water ? 0.55f : 0.42f;
            _lance.startColor = Color.white;
            _lance.endColor = new Color(core.r, core.g, core.b, 0f);

            _haze.widthMultiplier = water ? 0.7f : 1.1f;
            Color hazeTint = water ? new Color(0.35f, 0.7f, 1f, 0.2f)
                : fire ? new Color(1f, 0.55f, 0.2f, 0.18f) : new Color(0.85f, 1f, 0.9f, 0.16f);
            // The body is transparent at the start end and tinted toward the head.
            _haze.startColor = new Color(hazeTint.r, hazeTint.g, hazeTint.b, 0f);
            _haze.endColor = hazeTint;

            for (int i = 0; i < _helix.Length; i++)
            {
                _helix[i].sharedMaterial = water ? SwordVisualResources.Water : SwordVisualResources.AirRibbon;
                _helix[i].widthMultiplier = water ? 0.2f : 0.12f;
                _helix[i].startColor = i == 0 ? core : edge;
                _helix[i].endColor = new Color(edge.r, edge.g, edge.b, 0f);
            }

            _wake.transform.position = start;
            _crest.transform.position = start;
            // The trails are moved to start before clearing, so no streak is drawn from where the
            // last use ended.
            _wake.Clear();
            _crest.Clear();
            _wake.emitting = _crest.emitting = true;
            _lance.enabled = _haze.enabled = _helix[0].enabled = _helix[1].enabled = true;

            // The cast itself is marked where it leaves the hand.
            if (water) SwordWaterRing.Crescent(start, 0.7f, 360f, Yaw(_direction) + 90f, 0.35f, 0.3f, 260f, 0.18f, 90f);
            else SwordRingVisual.Shockwave(start + _direction * 0.4f, _direction, edge, 0.6f);

            Draw();
        }

        private void Paint(TrailRenderer trail, Material material, Color color, float width, float time)
        {
            trail.sharedMaterial = material;
            trail.widthMultiplier = width;
            trail.time = time;
            trail.startColor = color;
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
        }

        // A roll that has slipped sideways is worse than none: then the strands drift,
        // and it stops reading as a point being carried.
        private void Frame(Vector3 direction)
        {
            _right = Vector3.Cross(Vector3.up, direction);
            // When direction is straight up or down, the cross with world up is almost zero. World
            // right is then used so the frame stays defined.
            if (_right.sqrMagnitude < 1e-3f) _right = Vector3.right;
            _right.Normalize();
            // Direction and _right are unit length and perpendicular, so _up comes out unit length
            // without normalising.
            _up = Vector3.Cross(direction, _right);
        }

        private static float Yaw(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

        private void LateUpdate()
        {
            _age += Time.deltaTime;

            // The point goes first, and everything is drawn after it.
            if (!_arrived)
            {
                if (_tracking)
                {
                    // The 6 s cap ends a throw whose projectile never reports a hit and never
                    // deactivates.
                    if (_follow == null || !_follow.gameObject.activeInHierarchy || _age > 6f)
                    {
                        // The thrown weapon is gone without telling us (pooled, or left
                        // the loaded area): a dead target ends the effect like a hit.
                        Arrive();
                    }
                    else
                    {
                        Vector3 flying = _follow.position - _head;
                        // 4e-4 is 2 cm squared. Smaller moves keep the previous direction, so the
                        // frame is not rebuilt from a jittery, almost-zero step.
                        if (flying.sqrMagnitude > 4e-4f) { _direction = flying.normalized; Frame(_direction); }
                        _head = _follow.position;
                    }
                }
                else
                {
                    // Ease-out: the point leaves fast and settles, which is what gives
                    // the lance weight instead of making every cast feel the same.
                    float u = Mathf.Clamp01(_age / _travel);
                    // Ease-out on the straight path: at u = 0.5 the head is already 1 - 0.5² =
                    // 0.75 of the way, and at u = 1 it sits exactly on _end, which is when Arrive
                    // runs.
                    _head = Vector3.Lerp(_start, _end, 1f - (1f - u) * (1f - u));
                    if (u >= 1f) Arrive();
                }

                _wake.transform.position = _head;
                // The crest runs a hair off the wake, so the two never draw one line.
                _crest.transform.position = _head + _up * (Mathf.Sin(_age * 30f) * (_water ? 0.12f : 0.05f));
                Midflight();
            }
            else if (_age - _arrivedAt > FadeTime)
            {
                Stop();
                return;
            }

            Draw();
        }

        private void Midflight()
        {
            float distance = (_head - _start).magnitude;

            // _nextShock starts at 1, so marks fall at 3 m, 6 m, 9 m and so on. Only one mark is
            // added per frame even if a frame covers several thresholds.
            if (distance >= _nextShock * 3f)
            {
                _nextShock++;
                if (_water)
                {
                    // A small crescent every three metres of flight.
                    SwordWaterRing.Crescent(_head, 0.55f, 300f, Yaw(_direction) + 90f, 0.3f, 0.4f, 420f, 0.12f, 90f);
                }
                else SwordRingVisual.Shockwave(_head, _direction, _fire ? FireEdge : WindEdge, 0.7f);
            }

            // leaves that fall away from the line and let it go, instead of all stopping at its nose.
            if (_water || distance < _nextLeaf * 0.6f) return;
            _nextLeaf++;
            Vector3 outward = (_right * Mathf.Cos(_age * 25f + _seed) + _up * Mathf.Sin(_age * 25f + _seed)) * 1.6f;
            SwordVisualResources.Emit(_fire ? _embers : _leaves, _head - _direction * 0.4f + outward * 0.15f, _direction * 6f + outward, 1);
        }

        private void Arrive()
        {
            // Impact, the tracking timeout and the end of travel can all reach this. The guard
            // keeps the impact from playing twice.
            if (_arrived) return;
            _arrived = true;
            _arrivedAt = _age;
            _wake.emitting = _crest.emitting = false;
            // Thrown: the seal is drawn where the weapon ended rather than where the
            // trail died.
            if (_tracking) _end = _head;

            // A different strike for each build, instead of three recolours of one.
            Vector3 seal = _end;
            if (_water)
            {
                // The sea swallowing it. A standing ring first, then a second one that
                // falls away and goes under.
                SwordWaterRing.Crescent(seal, 1.3f, 360f, Yaw(_direction) + 90f, 0.55f, 0.2f, 300f, 0.35f, 90f);
                SwordWaterRing.Crescent(seal + Vector3.down * 0.8f, 1.6f, 300f, Yaw(_direction) - 150f, 0.6f, 0.3f, -220f, 0.3f, 0f);
                SwordWaterAudio.Play(seal);
            }
            else
            {
                SwordRingVisual.Shockwave(seal, _direction, _fire ? FireCore : WindCore, 1.4f);
                if (!_fire) SwordWindTrails.Curls(seal, _direction, 4, WindEdge, 1.2f, 1f);

                // A ring of leaves every 36°, or embers every 22.5°, fired outward.
                for (int i = 0; i < (_fire ? 16 : PoolSize); i++)
                {
                    float angle = i * (_fire ? 22.5f : 36f) * Mathf.Deg2Rad + _seed;
                    Vector3 outward = _right * Mathf.Cos(angle) + _up * Mathf.Sin(angle);
                    SwordVisualResources.Emit(_fire ? _embers : _leaves, seal,
                        outward * 4.5f + _direction * 2f + (_fire ? Vector3.up * HeadLength : Vector3.zero), 1);
                }
            }
            // The seal above has been drawn; the projectile is no longer needed.
            _follow = null;
            _tracking = false;
        }

        private void Draw()
        {
            // The fade runs from 1 down to 0 over FadeTime after arrival. For example, 0.225 s
            // after arrival it is 0.5.
            float fade = _arrived ? Mathf.Clamp01(1f - (_age - _arrivedAt) / FadeTime) : 1f;

            Vector3 tail = _start;
            float length = (_head - tail).magnitude;

            // Eight points over a fixed length behind the head.
            for (int i = 0; i < 8; i++) _lance.SetPosition(i, _head - _direction * (HeadLength * i / 7f));
            // The head is hidden once arrived, while the body and strands keep fading for
            // FadeTime.
            _lance.enabled = !_arrived;

            // The body runs from the start to the head, rippling more towards the tip.
            for (int i = 0; i < HazePoints; i++)
            {
                float u = i / (float)(HazePoints - 1);
                Vector3 along = Vector3.Lerp(tail, _head, u);
                float wobble = Mathf.Sin(u * 9f - _age * 14f + _seed) * 0.06f * u;
                _haze.SetPosition(i, along + _up * wobble);
            }
            Color hazeColour = _haze.endColor;
            // Alpha is rebuilt from a constant each frame rather than scaled from the current
            // value, so the fade never compounds.
            hazeColour.a = (_water ? 0.2f : 0.16f) * fade;
            _haze.endColor = hazeColour;

            _haze.GetPropertyBlock(_block);
            // Tiling grows with the drawn length but never drops below 1. A 10 m body gives 3.5
            // repeats. The offset scrolls with _age, and _seed keeps two lances from scrolling in
            // step.
            _block.SetVector(MainTexSt, new Vector4(Mathf.Max(1f, length * 0.35f), 1f, -_age * 2.2f + _seed, 0f));
            _haze.SetPropertyBlock(_block);

            // The strands only have as much of the head to wrap as has been travelled.
            float wrapSpan = Mathf.Min(HelixLength, length);

            for (int s = 0; s < _helix.Length; s++)
            {
                LineRenderer strand = _helix[s];
                for (int i = 0; i < HelixPoints; i++)
                {
                    float u = i / (float)(HelixPoints - 1);
                    float along = u * wrapSpan;
                    // The radius widens from 0.06 at the head to 0.5 (water) or 0.65 behind it. As
                    // the fade reaches 0 it swells to 1.8 times that.
                    float radius = Mathf.Lerp(0.06f, _water ? 0.5f : 0.65f, u) * (1f + (1f - fade) * 0.8f);
                    // s * π puts the two strands on opposite sides of the same helix.
                    float angle = along * 4.2f - _age * (_water ? 16f : 26f) + s * Mathf.PI + _seed;
                    Vector3 offset = (_right * Mathf.Cos(angle) + _up * Mathf.Sin(angle)) * radius;
                    strand.SetPosition(i, _head - _direction * along + offset);
                }
                Color tint = strand.startColor;
                // This is the same non-compounding fade for the strands' leading colour.
                tint.a = (_water ? 0.9f : 0.75f) * fade;
                strand.startColor = tint;
            }
        }

        private void Stop()
        {
            // Clearing _busy is what lets Take hand this instance out again.
            _busy = false;
            _follow = null;
            _tracking = false;
            _wake.emitting = _crest.emitting = false;
            gameObject.SetActive(false);
        }

        private static Material HeadMaterial
        {
            get
            {
                if (_headMaterial != null) return _headMaterial;
                // An additive ribbon for the head.
                Shader shader = SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive")
                                ?? SwordVisualResources.FindShader("Sprites/Default");
                _headMaterial = shader == null ? null : SwordVisualResources.Counted(new Material(shader)
                {
                    mainTexture = SwordVisualTextures.Ribbon(),
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                });
                return _headMaterial;
            }
        }

        private static Material HazeMaterial
        {
            get
            {
                if (_hazeMaterial != null) return _hazeMaterial;
                Shader shader = SwordVisualResources.FindShader("Legacy Shaders/Particles/Alpha Blended")
                                ?? SwordVisualResources.FindShader("Sprites/Default");
                _hazeMaterial = shader == null ? null : SwordVisualResources.Counted(new Material(shader)
                {
                    mainTexture = Noise(),
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                });
                return _hazeMaterial;
            }
        }

        // Thresholded Perlin noise, so the body breaks into islands instead of one even fade.
        private static Texture2D Noise()
        {
            if (_noise != null) return _noise;
            const int width = 64, height = 16;
            _noise = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "MT_LanceTurbulence",
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < height; y++)
            {
                // across is 1 on the middle row and falls to near 0 at the top and bottom. It is
                // squared below so the haze thins out toward the line's edges.
                float across = 1f - Mathf.Abs((y + 0.5f) / height * 2f - 1f);
                for (int x = 0; x < width; x++)
                {
                    float u = x / (float)width * 4f;
                    float v = y / (float)height * 2f;
                    float field = Mathf.PerlinNoise(u, v) * 0.65f
                                  + Mathf.PerlinNoise(u * 2.7f + 3f, v * 3.1f) * 0.35f;
                    // Islands with torn edges rather than soft blobs.
                    float cut = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((field - 0.38f) * 2.4f));
                    _noise.SetPixel(x, y, new Color(1f, 1f, 1f, cut * across * across));
                }
            }
            // Passing true drops the CPU-side copy of the pixels, so no further SetPixel is
            // possible after this.
            _noise.Apply(false, true);
            return _noise;
        }
    }
}
