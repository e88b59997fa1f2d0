/*
 * Draws the two summoning effects. When ElementalVfxRpc.IsPlaying is false, Circle forwards its
 * parameters through ElementalVfxRpc; otherwise it spawns a component whose Start builds
 * unit-radius line art under two child pivots. One pivot holds the outer rings and notches, the
 * other the star and inner ring, and Start also schedules the object's destruction. Update grows
 * the root to the radius, spins the pivots in opposite directions and fades the one shared
 * material, which OnDestroy frees. Appear keeps no state: it fires a flash and two particle bursts
 * at the spawn point.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Una invocación: el hechizo dibuja un círculo en el suelo —líneas que giran sobre una
    /// runa— y una oleada de luz hace aparecer al ser. El círculo es cosmético y se autolimpia.
    /// </summary>
    internal sealed class SummoningVisual : MonoBehaviour
    {
        public static readonly Color Arcane = new Color(0.60f, 0.45f, 1.00f);

        /// <summary>Círculo de invocación: anillos, estrella y muescas que giran y se desvanecen.</summary>
        public static void Circle(Vector3 position, float radius, Color color, float seconds = 2.2f)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.SummonCircle, position, Vector3.zero, radius, seconds, 0f, 0f, color, default);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            // The circle sits 0.08 above the given point.
            SummoningVisual v = new GameObject("MT_CirculoInvocacion") { transform = { position = position + Vector3.up * 0.08f } }
                .AddComponent<SummoningVisual>();
            // The fields are set after AddComponent; Start runs later, before the first Update, so
            // it sees these values.
            v._radius = radius;
            v._duration = seconds;
            v._color = color;
        }

        /// <summary>Lo que hace aparecer a la criatura: destello de su color más una oleada que sube.</summary>
        public static void Appear(Vector3 position, float height, Color color)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.SummonAppear, position, Vector3.zero, height, 0f, 0f, 0f, color);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            // The first burst's speeds scale with height: for a height of 2, particles leave at
            // 2.4 to 4.8.
            FireVfx.Flash(position, 12f, 4f, 0.6f, color);
            MagicParticles.Spawn(position, new MagicParticles.Config
            {
                ColorA = new Color(color.r, color.g, color.b, 1f),
                ColorB = Color.Lerp(color, Color.white, 0.5f),
                LifeMin = 0.6f, LifeMax = 1.2f, SpeedMin = height * 1.2f, SpeedMax = height * 2.4f,
                SizeMin = 0.08f, SizeMax = 0.2f, Gravity = -0.2f, Radius = 0.8f, Hemisphere = true, Burst = 90,
                FadeIn = 0.05f, Grow = 0.3f
            });
            // The second burst is a slow, non-additive grey haze that grows large as it fades.
            MagicParticles.Spawn(position, new MagicParticles.Config
            {
                ColorA = new Color(0.35f, 0.30f, 0.40f, 0.5f), ColorB = new Color(0.50f, 0.45f, 0.55f, 0.35f),
                LifeMin = 1.2f, LifeMax = 2f, SpeedMin = 0.5f, SpeedMax = 1.6f, SizeMin = 0.8f, SizeMax = 1.6f,
                Radius = 1f, Hemisphere = true, Burst = 18, Additive = false, FadeIn = 0.1f, Grow = 2.2f,
            });
        }

        private float _radius;
        private float _duration;
        private float _t;
        private Color _color;
        private Material _material;
        /// <summary>
        /// Pivot for the outer rings and notches, turning +60° per second.
        /// </summary>
        private Transform _rotation;
        /// <summary>
        /// Pivot for the star and inner ring, turning -90° per second.
        /// </summary>
        private Transform _counter;

        private void Start()
        {
            // One material is shared by every line, so fading it in Update fades the whole circle.
            _material = MagicMaterials.New(Texture2D.whiteTexture, _color);
            _rotation = new GameObject("Giro").transform;
            _rotation.SetParent(transform, false);
            _counter = new GameObject("Contra").transform;
            _counter.SetParent(transform, false);
            Ring(_rotation, 1f, 0.06f);
            Ring(_rotation, 0.9f, 0.03f);
            Star(_counter, 0.85f, 0.035f);
            Ring(_counter, 0.45f, 0.03f);
            // Runa de muescas sobre el anillo exterior
            for (int i = 0; i < 12; i++)
            {
                // Twelve notches sit every 30° as radial ticks from 0.91 to 0.99 of the unit
                // radius, just inside the outer ring.
                float a = i * Mathf.PI / 6f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Line(_rotation, new[] { d * 0.91f, d * 0.99f }, 0.05f, false);
            }
            // The object is destroyed 0.1 s after the duration, once fade has already reached 0.
            Destroy(gameObject, _duration + 0.1f);
        }

        private void Ring(Transform parent, float r, float width)
        {
            // Sixty-four points, closed by loop, make up the ring.
            Vector3[] pts = new Vector3[64];
            for (int i = 0; i < 64; i++)
            {
                float a = i / 64f * Mathf.PI * 2f;
                pts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            }
            Line(parent, pts, width, true);
        }

        private void Star(Transform parent, float r, float width)
        {
            // The first triangle has vertices at 90°, 210° and 330°; the second at 150°, 270° and
            // 30°.
            for (int tri = 0; tri < 2; tri++)
            {
                Vector3[] pts = new Vector3[3];
                for (int i = 0; i < 3; i++)
                {
                    // Dos triángulos desfasados 60° forman la estrella
                    float a = Mathf.PI / 2f + tri * Mathf.PI / 3f + i * Mathf.PI * 2f / 3f;
                    pts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                }
                Line(parent, pts, width, true);
            }
        }

        private void Line(Transform parent, Vector3[] pts, float width, bool closed)
        {
            GameObject c = new GameObject("Trazo");
            c.transform.SetParent(parent, false);
            LineRenderer l = c.AddComponent<LineRenderer>();
            l.sharedMaterial = _material;
            l.useWorldSpace = false;
            l.loop = closed;
            l.positionCount = pts.Length;
            l.SetPositions(pts);
            // Widths are fractions of the radius: 0.06 at radius 3 gives 0.18.
            l.widthMultiplier = width * _radius;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // grow reaches 1 at 0.3 s, and the scale eases out as 1 - (1 - grow)², so at 0.15 s
            // the circle is at 75% of the radius.
            float grow = Mathf.Clamp01(_t / 0.3f);
            // fade stays at 1 until the last 35% of the duration: for 2.2 s it starts falling at
            // 1.43 s, is 0.5 at 1.815 s and 0 at 2.2 s.
            float fade = Mathf.Clamp01((_duration - _t) / (_duration * 0.35f));
            transform.localScale = Vector3.one * _radius * (1f - (1f - grow) * (1f - grow));
            _rotation.localRotation = Quaternion.Euler(0f, _t * 60f, 0f);
            _counter.localRotation = Quaternion.Euler(0f, -_t * 90f, 0f);
            Color c = _color;
            // Alpha flickers between 60% and 100% of fade.
            c.a = fade * (0.8f + 0.2f * Mathf.Sin(_t * 8f));
            _material.color = c;
            // Materials that have _TintColor also get it, at 60% of the colour including its
            // alpha.
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", c * 0.6f);
        }

        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }
    }
}
