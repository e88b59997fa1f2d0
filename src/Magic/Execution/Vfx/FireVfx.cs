/*
 * Plays fire-themed effects. Each FireVfx method either relays its arguments over ElementalVfxRpc
 * when IsPlaying is false, or builds the effect in the scene, unless the game runs headless or
 * custom effects are off. Local effects clean themselves up: particle hosts are destroyed on a
 * timer, FireWave rings and LavaPoolVisual discs remove themselves, and lights fade out through
 * LightFade. LavaPoolVisual calls Embers again while it lasts. The helper components read their
 * public fields in Start, which runs after AddComponent returns, so fields set right after
 * AddComponent take effect.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    // Fire magic vfx. Each effect is either relayed over the vfx RPC or, when played
    // locally, spawned as particles, lights or ground visuals.
    internal static class FireVfx
    {
        internal static readonly Color Yellow = new Color(1f, 0.85f, 0.35f);
        internal static readonly Color Orange = new Color(1f, 0.45f, 0.08f);
        internal static readonly Color Red = new Color(0.85f, 0.12f, 0.03f);

        // Lava pool: a molten ground disc with an orange light and popping embers that lasts
        // `seconds`.
        internal static void LavaPool(Vector3 pos, float radius, float seconds)
        {
            // On the relay path the arguments travel in the RPC's generic slots a to d, and colors
            // in first and second. Each method fixes which argument fills which slot, so this
            // mapping must stay in step with whatever reads the slots back.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.LavaPool, pos, a: radius, b: seconds);
            }
            else
            {
                // Headless instances, and players with custom effects turned off, get nothing; no
                // simpler fallback is spawned.
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                LavaPoolVisual.Create(pos, radius, seconds);
            }
        }

        // Flames rising off the ground.
        internal static void Flames(Vector3 pos, float radius, float seconds, float perSecond, float size = 1f)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Flames, pos, a: radius, b: seconds, c: perSecond, d: size);
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                // Emits continuously at perSecond for seconds from a hemisphere of the given
                // radius. Size scales both size bounds, so size 2 gives 0.7 to 1.6.
                MagicParticles.Spawn(pos, new MagicParticles.Config
                {
                    ColorA = new Color(Yellow.r, Yellow.g, Yellow.b, 0.9f),
                    ColorB = new Color(Orange.r, Orange.g, Orange.b, 0.85f),
                    LifeMin = 0.5f, LifeMax = 1.0f, SpeedMin = 0.5f, SpeedMax = 1.6f,
                    SizeMin = 0.35f * size, SizeMax = 0.8f * size, Gravity = -0.35f,
                    Radius = radius, Hemisphere = true, Rate = perSecond, Duration = seconds,
                    FadeIn = 0.1f, Grow = 0.25f, Max = 3000
                });
            }
        }

        // Ember eruption: a burst of gold/orange sparks.
        internal static void Embers(Vector3 pos, float radius, int count, float strength = 1f)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Embers, pos, a: radius, b: count, c: strength);
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                // A single burst of count particles. Strength scales only the speed: the 0.35 used
                // by LavaPoolVisual gives speeds of 1.05 to 3.15.
                MagicParticles.Spawn(pos, new MagicParticles.Config
                {
                    ColorA = new Color(1f, 0.9f, 0.5f, 1f),
                    ColorB = new Color(1f, 0.4f, 0.05f, 1f),
                    LifeMin = 0.6f, LifeMax = 1.4f,
                    SpeedMin = 3f * strength, SpeedMax = 9f * strength,
                    SizeMin = 0.04f, SizeMax = 0.12f,
                    Gravity = 0.8f,
                    Radius = radius, Hemisphere = true,
                    Burst = count,
                    FadeIn = 0.02f, Grow = 0.4f, Max = 3000
                });
            }
        }

        // Smoke: dark plumes that rise and swell.
        internal static void Smoke(Vector3 pos, float radius, int count, float seconds = 0.1f, float perSecond = 0f)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Smoke, pos, a: radius, b: count, c: seconds, d: perSecond);
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                // Sizes scale with the radius, so radius 2 gives 1.6 to 3.2. A burst of count can
                // be combined with perSecond emission over seconds; the defaults of 0.1 s and 0
                // per second leave just the burst.
                MagicParticles.Spawn(pos, new MagicParticles.Config
                {
                    ColorA = new Color(0.18f, 0.15f, 0.13f, 0.55f),
                    ColorB = new Color(0.32f, 0.28f, 0.25f, 0.4f),
                    LifeMin = 2f, LifeMax = 3.5f,
                    SpeedMin = 0.8f, SpeedMax = 2.2f,
                    SizeMin = 0.8f * radius, SizeMax = 1.6f * radius,
                    Gravity = -0.08f,
                    Radius = radius, Hemisphere = true,
                    Burst = count,
                    Rate = perSecond, Duration = seconds,
                    Additive = false,
                    FadeIn = 0.15f, Grow = 2.5f, Max = 1500
                });
            }
        }

        // Fire projectile core: a bright orange/yellow blob that swells into a puff.
        internal static void Burst(Vector3 pos, float radius, int count)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Burst, pos, a: radius, b: count);
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                // Speed, size and spawn radius all scale with radius. Radius 2 gives speeds of 3
                // to 6, sizes of 0.7 to 1.4 and a spawn radius of 0.4.
                MagicParticles.Spawn(pos, new MagicParticles.Config
                {
                    ColorA = new Color(1f, 0.95f, 0.7f, 1f),
                    ColorB = new Color(1f, 0.5f, 0.1f, 0.9f),
                    LifeMin = 0.35f, LifeMax = 0.7f,
                    SpeedMin = radius * 1.5f, SpeedMax = radius * 3f,
                    SizeMin = radius * 0.35f, SizeMax = radius * 0.70f,
                    Gravity = -0.2f,
                    Radius = radius * 0.2f, Burst = count,
                    FadeIn = 0.02f, Grow = 1.8f, Max = 3000
                });
            }
        }

        // Ground shockwave ring.
        internal static void Wave(Vector3 pos, float radius, float seconds = 0.45f, Color? start = null, Color? end = null)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                // Null colors are replaced by Yellow and Red before sending. These are the same
                // defaults FireWave's fields carry on the local path.
                ElementalVfxRpc.Send(ElementalVisual.Wave, pos, a: radius, b: seconds, first: start ?? Yellow, second: end ?? Red);
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                // The ring starts 0.15 above pos. Radius, Duration and the colors are assigned
                // here, before FireWave.Start and Update first read them.
                var wave = new GameObject("MT_FireWave")
                {
                    transform = { position = pos + Vector3.up * 0.15f }
                }.AddComponent<FireWave>();
                wave.Radius = radius;
                wave.Duration = seconds;
                if (start.HasValue) { wave.StartColor = start.Value; }
                if (end.HasValue) { wave.EndColor = end.Value; }
            }
        }

        // Brief hot flash of light at an impact.
        internal static void Flash(Vector3 pos, float range, float intensity, float seconds, Color? color = null)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Flash, pos, a: range, b: intensity, c: seconds, first: color ?? new Color(1f, 0.55f, 0.2f));
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                // The light sits 1 m above the impact. LightFade takes whatever intensity is set
                // here as its starting value.
                var go = new GameObject("MT_FireFlash") { transform = { position = pos + Vector3.up * 1.0f } };
                var light = go.AddComponent<Light>();
                light.color = color ?? new Color(1f, 0.55f, 0.2f);
                light.range = range;
                light.intensity = intensity;
                go.AddComponent<LightFade>().Seconds = seconds;
            }
        }

        // Flame pillar: three stacked particle layers rising from the ground for `seconds`.
        internal static void Pillar(Vector3 pos, float radius, float height, float seconds)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Pillar, pos, a: radius, b: height, c: seconds);
            }
            else
            {
                if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) { return; }
                var pillarHost = new GameObject("MT_FirePillar");
                pillarHost.transform.position = pos;

                // Particles live about 0.8 s, so a start speed of height / 0.8 carries the outer
                // layer roughly to the given height. Height 6 gives a length of 7.5, so the body
                // starts at 6 to 7.5 and the core at 4.5 to 6. The base layer uses fixed speeds
                // and ignores height.
                float lifetime = 0.8f, length = height / lifetime;
                // A wide orange body, a bright core and a wider, slower base of flames.
                PillarLayer(pillarHost.transform,
                    new Color(1f, 0.6f, 0.1f, 0.9f), new Color(1f, 0.25f, 0.05f, 0.8f),
                    0.35f, 0.7f, radius, 4f, length * 0.8f, length, lifetime, 220f, true);
                PillarLayer(pillarHost.transform,
                    new Color(1f, 0.95f, 0.6f, 0.8f), new Color(1f, 0.6f, 0.15f, 0.7f),
                    0.8f, 1.4f, radius * 0.45f, 2f, length * 0.6f, length * 0.8f, lifetime, 120f, false);
                PillarLayer(pillarHost.transform,
                    new Color(1f, 0.5f, 0.1f, 0.9f), new Color(0.9f, 0.2f, 0.05f, 0.7f),
                    0.4f, 0.8f, radius * 1.3f, 10f, 2f, 4f, 0.5f, 120f, false);

                // Duration can only be changed on a stopped system, which is why PillarLayer stops
                // each new system first. With looping off, each layer emits for seconds and then
                // stops.
                foreach (var ps in pillarHost.GetComponentsInChildren<ParticleSystem>())
                {
                    var main = ps.main;
                    main.duration = seconds;
                    main.loop = false;
                    ps.Play();
                }
                // Linger a beat after the emission so the last particles have died out.
                Object.Destroy(pillarHost, seconds + 2f);
            }
        }

        // One emitter of the pillar stack: an additive cone of particles rising straight up,
        // shrinking and fading over their life with some noise, optionally stretched along
        // their velocity.
        private static void PillarLayer(Transform parent, Color a, Color b, float sizeMin, float sizeMax,
            float radius, float angle, float speedMin, float speedMax, float life, float rate, bool stretch)
        {
            // Each layer is a child of the pillar host, so destroying the host removes every
            // layer.
            var layer = new GameObject("Layer");
            layer.transform.SetParent(parent, false);
            // A rotation of -90° about X turns the cone's forward emission axis to point straight
            // up.
            layer.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = layer.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem plays on awake by default. Stopping and clearing it
            // here discards anything emitted before configuration and lets Pillar set the duration
            // afterwards.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Each particle's lifetime varies from 80% to 110% of life, so the pillar's top edge
            // is uneven rather than flat.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life * 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            // In world simulation space, emitted particles stay where they were born instead of
            // following the host.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1500;
            var em = ps.emission;
            em.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = angle;
            shape.radius = radius;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Particles shrink from full start size at birth to 30% at death.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var cg = new Gradient();
            // Alpha starts at 0, peaks at 1 at 10% of life, drops to 0.7 by 60% and reaches 0 at
            // death. Combined with the white-to-salmon tint, particles appear softly and burn out.
            cg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = new ParticleSystem.MinMaxGradient(cg);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 1.5f;

            var psr = layer.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = MagicMaterials.Particles(true, MagicMaterials.Dot(), -1);
            // Only the outer body layer is stretched; the core and base render as plain
            // billboards.
            if (stretch)
            {
                psr.renderMode = ParticleSystemRenderMode.Stretch;
                psr.velocityScale = 0.1f;
                psr.lengthScale = 2.5f;
            }
        }
    }

    // A ring that blooms outward from its center and fades. As a footprint it lies on the
    // ground at full radius and fades out over its duration instead.
    internal sealed class FireWave : MonoBehaviour
    {
        public float Radius = 4f;
        public float Duration = 0.45f;
        public Color StartColor = FireVfx.Yellow;
        public Color EndColor = FireVfx.Red;
        private LineRenderer _outer;
        private LineRenderer _inner;
        private Material _mat;
        private float _t;
        /// <summary>
        /// This flag switches both Start and Update between the blooming ring and the static ground
        /// outline. It is set only by ShowFootprint, before Start runs.
        /// </summary>
        private bool _footprint;

        private const int Points = 64;
        /// <summary>
        /// The 64 unit-circle points are computed once and shared by every ring, then scaled per
        /// frame or per footprint.
        /// </summary>
        private static readonly Vector3[] Unit = BuildUnit();
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "piece");

        internal static void ShowFootprint(Vector3 center, float radius, Color color)
        {
            // Nothing is created unless ground lies within radius below a point 5 cm above center.
            // For example, radius 3 needs ground no more than about 3 m down.
            if (!Physics.Raycast(center + Vector3.up * 0.05f, Vector3.down, out _, radius + 0.05f, GroundMask,
                    QueryTriggerInteraction.Ignore))
            {
                return;
            }

            var footprint = new GameObject("MT_FireballFootprint")
            {
                transform = { position = center }
            }.AddComponent<FireWave>();
            footprint._footprint = true;
            footprint.Radius = radius;
            footprint.Duration = 4.5f;
            // The footprint starts at the caller's color pushed 35% toward white and shifts to
            // Red.
            footprint.StartColor = Color.Lerp(color, Color.white, 0.35f);
            footprint.EndColor = FireVfx.Red;
        }

        private void Start()
        {
            // Each instance owns its own material, so tinting one ring never affects another;
            // OnDestroy releases it.
            _mat = MagicMaterials.New(Texture2D.whiteTexture, FireVfx.Orange);
            _outer = Ring(0.35f);
            _inner = Ring(0.12f);
            // Footprint vertices are placed once here, hugging the ground. Blooming rings get
            // their vertices each frame in Update instead.
            if (_footprint)
            {
                for (int i = 0; i < Points; i++)
                {
                    Vector3 point = GroundPoint(Unit[i] * Radius);
                    _outer.SetPosition(i, point);
                    _inner.SetPosition(i, point);
                }
                // Line width scales with radius within fixed limits. Radius 10 gives 0.55 and
                // 0.25, while radius 4 hits the minimums of 0.38 and 0.16.
                _outer.widthMultiplier = Mathf.Clamp(Radius * 0.055f, 0.38f, 1.1f);
                _inner.widthMultiplier = Mathf.Clamp(Radius * 0.025f, 0.16f, 0.48f);
            }
            // The extra 0.1 s lets the final faded frame render before removal.
            Object.Destroy(gameObject, Duration + 0.1f);
        }

        private LineRenderer Ring(float width)
        {
            var go = new GameObject("Ring");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = _mat;
            // Positions are offsets from the host, so Update can write Unit[i] times a radius
            // directly. Loop joins the last point back to the first.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = Points;
            lr.widthMultiplier = width;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        private Vector3 GroundPoint(Vector3 offset)
        {
            if (_footprint)
            {
                return SphereGroundPoint(offset);
            }

            var p = transform.position + offset;
            if (Physics.Raycast(p + Vector3.up * 8f, Vector3.down, out var hit, 20f,
                    GroundMask, QueryTriggerInteraction.Ignore))
            {
                p.y = hit.point.y;
            }
            if (ZoneSystem.instance != null && p.y == transform.position.y)
            {
                p.y = ZoneSystem.instance.GetGroundHeight(p);
            }
            return p + Vector3.up * 0.16f - transform.position;
        }

        private Vector3 SphereGroundPoint(Vector3 direction)
        {
            Vector3 center = transform.position;
            Vector3 fallback = center;
            direction.Normalize();
            float low = 0f;
            float high = Radius;
            for (int i = 0; i < 9; i++)
            {
                float mid = (low + high) * 0.5f;
                Vector3 origin = center + direction * mid + Vector3.up * Radius;
                if (Physics.Raycast(origin, Vector3.down, out var hit, Radius * 2f, GroundMask,
                        QueryTriggerInteraction.Ignore))
                {
                    // Hits farther than Radius from the center, such as on steep slopes, shrink
                    // the search instead, so the outline stays inside a sphere around the center.
                    if ((hit.point - center).sqrMagnitude <= Radius * Radius)
                    {
                        low = mid;
                        // If no probe ever succeeds, fallback stays at the center and the point
                        // collapses onto it.
                        fallback = hit.point;
                        continue;
                    }
                }

                high = mid;
            }

            // The point is lifted 2.5 cm above the hit and returned as an offset from the center,
            // matching the ring's local-space positions.
            return fallback + Vector3.up * 0.025f - center;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // p runs from 0 to 1 over Duration and then holds at 1 until the GameObject is
            // destroyed.
            float p = Mathf.Clamp01(_t / Duration);
            if (_footprint)
            {
                // The footprint tint reaches EndColor after 0.8 s. Alpha holds at 1 until the last
                // second, then fades: with Duration 4.5, it fades from 3.5 s to 4.5 s.
                var color = Color.Lerp(StartColor, EndColor, Mathf.Clamp01(_t / 0.8f));
                color.a = Mathf.Clamp01((Duration - _t) / 1f);
                _mat.color = color;
                if (_mat.HasProperty("_TintColor")) { _mat.SetColor("_TintColor", color); }
                return;
            }
            // The radius follows an ease-out curve, Radius times (1 - (1 - p)²), so the ring
            // expands fast at first. At p = 0.5 it is already at 75% of Radius.
            float eased = Radius * (1f - (1f - p) * (1f - p));
            for (int i = 0; i < Points; i++)
            {
                _outer.SetPosition(i, Unit[i] * eased);
                _inner.SetPosition(i, Unit[i] * (eased * 0.93f));
            }
            var c = Color.Lerp(StartColor, EndColor, p);
            c.a = 1f - p;
            _mat.color = c;
            // The tint property gets half the color, a dimmer value than the main color.
            if (_mat.HasProperty("_TintColor")) { _mat.SetColor("_TintColor", c * 0.5f); }
            // Outer width narrows from 0.5 to 0.1 and is scaled up only for radii above 6. Radius
            // 12 doubles it.
            _outer.widthMultiplier = Mathf.Lerp(0.5f, 0.1f, p) * Mathf.Max(1f, Radius / 6f);
        }

        private void OnDestroy()
        {
            if (_mat != null) Object.Destroy(_mat);
        }

        private static Vector3[] BuildUnit()
        {
            var u = new Vector3[Points];
            for (int i = 0; i < Points; i++)
            {
                // Points are spaced 2π/64 apart and the last one does not repeat the first; the
                // LineRenderer's loop closes the gap.
                float theta = i / (float)Points * Mathf.PI * 2f;
                u[i] = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
            }
            return u;
        }
    }

    /// <summary>
    /// Fades the Light on the same GameObject from its intensity at Start down to zero over
    /// Seconds, then destroys the GameObject.
    /// </summary>
    internal sealed class LightFade : MonoBehaviour
    {
        public float Seconds = 0.5f;
        private Light _light;
        private float _start;
        private float _t;

        private void Start()
        {
            _light = GetComponent<Light>();
            // The intensity set by the creator is captured here, so it must be assigned before the
            // first frame.
            _start = _light.intensity;
            Object.Destroy(gameObject, Seconds + 0.05f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // The linear fade is multiplied by a fast flicker between 0.85 and 1.0. For example,
            // halfway through Seconds the peak is 0.5 times the start intensity.
            _light.intensity = _start * Mathf.Clamp01(1f - _t / Seconds)
                * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f));
        }
    }

    // Cosmetic lava pool on the ground: a ragged disc with a scrolling molten texture, an
    // orange point light and embers popping off its surface.
    internal sealed class LavaPoolVisual : MonoBehaviour
    {
        /// <summary>
        /// Width and height, in pixels, of the shared molten texture.
        /// </summary>
        private const int Size = 128;

        private Material _material;
        private Light _light;
        private float _age;
        private float _seconds;
        private float _nextBubble;
        private float _radius;

        private static Texture2D _texture;

        internal static void Create(Vector3 center, float radius, float seconds)
        {
            var host = new GameObject("MT_LavaPool");
            // The disc floats 6 cm above the center.
            host.transform.position = center + Vector3.up * 0.06f;

            // A disc of 40 segments whose rim is slightly ragged by noise.
            var mesh = new Mesh { name = "MT_LavaDisc" };
            // One center vertex plus 40 rim vertices, and 40 triangles of 3 indices each.
            var vertices = new Vector3[41];
            var uv = new Vector2[41];
            var triangles = new int[120];
            vertices[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < 40; i++)
            {
                float theta = i * Mathf.PI * 2f / 40f;
                // The rim radius varies between 88% and 100% of the given radius along a
                // Perlin-noise curve.
                float r = radius * (0.88f + 0.12f * Mathf.PerlinNoise(i * 0.37f, 0.5f));
                vertices[i + 1] = new Vector3(Mathf.Cos(theta) * r, 0f, Mathf.Sin(theta) * r);
                uv[i + 1] = new Vector2(0.5f + Mathf.Cos(theta) * 0.5f, 0.5f + Mathf.Sin(theta) * 0.5f);
                triangles[i * 3] = 0;
                // The modulo wraps the last segment back to the first rim vertex: i = 39 gives
                // triangle 0, 1, 40.
                triangles[i * 3 + 1] = (i + 1) % 40 + 1;
                triangles[i * 3 + 2] = i + 1;
            }
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = host.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            var visual = host.AddComponent<LavaPoolVisual>();
            // The material is per pool and released in OnDestroy. The texture is the static shared
            // one and is not destroyed here.
            visual._material = MagicMaterials.New(Texture(), new Color(1f, 0.55f, 0.2f, 1f));
            mr.sharedMaterial = visual._material;
            visual._seconds = seconds;
            visual._radius = radius;

            // The orange glow of the pool.
            visual._light = host.AddComponent<Light>();
            visual._light.type = LightType.Point;
            visual._light.color = new Color(1f, 0.35f, 0.05f);
            visual._light.range = radius * 3f;
            visual._light.intensity = 2.2f;

            // The mesh is a separate object that destroying the host does not free, so it gets its
            // own timer, 0.5 s after Update removes the host.
            Object.Destroy(mesh, seconds + 1.5f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float fadeIn = Mathf.Clamp01(_age / 0.6f);
            // Fading in takes 0.6 s. Fading out ends at seconds + 1 and starts 1.5 s earlier, so
            // with seconds = 5 the pool dims from 4.5 s and is gone at 6 s.
            float fadeOut = Mathf.Clamp01((_seconds + 1f - _age) / 1.5f);
            float fade = Mathf.Min(fadeIn, fadeOut);

            if (_material != null)
            {
                // The molten texture scrolls slowly while its color pulses.
                _material.mainTextureOffset = new Vector2(_age * 0.015f, _age * 0.01f);
                var c = 0.85f + 0.15f * Mathf.Sin(_age * 2.3f);
                _material.color = new Color(c, 0.5f * c, 0.18f, fade);
            }
            if (_light != null)
            {
                _light.intensity = 2.2f * fade * (0.85f + 0.15f * Mathf.Sin(_age * 3.1f));
            }

            // Embers pop up off random spots of the pool.
            if (_age >= _nextBubble && _age < _seconds)
            {
                _nextBubble = _age + Random.Range(0.25f, 0.6f);
                Vector2 offset = Random.insideUnitCircle * _radius * 0.8f;
                FireVfx.Embers(transform.position + new Vector3(offset.x, 0.05f, offset.y), 0.25f, 6, 0.35f);
            }

            // The extra second matches the end of the fade-out computed above.
            if (_age >= _seconds + 1f) { Object.Destroy(gameObject); }
        }

        private void OnDestroy()
        {
            if (_material != null) Object.Destroy(_material);
        }

        // A cached molten texture: two octaves of Perlin noise shading dark crust to orange lava,
        // with bright yellow cracks along the mid band, faded out toward a round edge.
        private static Texture2D Texture()
        {
            // The texture is generated once, on first use, and then shared by every pool.
            if (_texture != null) { return _texture; }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave
            };
            _texture = tex;
            var crust = new Color(0.25f, 0.05f, 0.02f);
            var lava = new Color(1f, 0.55f, 0.08f);
            var hot = new Color(1f, 0.92f, 0.45f);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float u = x / (float)Size;
                    float v = y / (float)Size;
                    // Heat blends a coarse noise octave weighted 0.65 with a finer one weighted
                    // 0.35.
                    float heat = Mathf.PerlinNoise(u * 6f, v * 6f) * 0.65f
                        + Mathf.PerlinNoise(u * 17f + 3f, v * 17f + 7f) * 0.35f;
                    // Crack brightness peaks where heat is exactly 0.5 and is zero once heat is
                    // 0.25 or more away from it. Squaring it below narrows the bright lines.
                    float crack = Mathf.Clamp01(1f - Mathf.Abs(heat - 0.5f) * 4f);
                    var color = Color.Lerp(crust, lava, Mathf.Clamp01(heat * 1.3f));
                    color = Color.Lerp(color, hot, crack * crack);
                    float dx = u - 0.5f;
                    float dy = v - 0.5f;
                    // Alpha is 1 within about 0.33 of the texture center and falls to 0 at a
                    // distance of 0.5, giving the round edge.
                    color.a = Mathf.Clamp01((0.5f - Mathf.Sqrt(dx * dx + dy * dy)) * 6f);
                    tex.SetPixel(x, y, color);
                }
            }
            tex.Apply();
            return tex;
        }
    }
}
