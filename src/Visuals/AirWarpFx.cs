/*
 * Spawns short-lived air-distortion meshes that remove themselves, in four motion shapes. Each
 * static entry point goes through Create, which returns a body only when the shared template
 * material has loaded and a graphics device exists. The entry point then fills the body's fields
 * and calls Place(0), so the body is posed before its first frame. Update advances the age and
 * calls Place with normalized time; once that time reaches 1 it destroys the GameObject, and
 * OnDestroy frees the per-body material copy. Cap meshes are cached statically by rounded spread
 * angle and shared by all bodies.
 */
using UnityEngine;

namespace PRIRONOR.Visuals
{
    /// <summary>Reusable, blended air-pressure bodies. Callers own damage and placement.</summary>
    internal sealed class AirWarpFx : MonoBehaviour
    {
        /// <summary>
        /// Looked up at most once: _tried is set before the lookup and never reset here, so a
        /// failed load is not retried and Available stays false.
        /// </summary>
        private static UnityEngine.Material _template;
        private static bool _tried;
        private Material _material;
        private Shape _shape;
        private Vector3 _origin;
        private Vector3 _direction;
        private Transform _follow;
        private float _range;
        private float _duration;
        private float _size;
        private float _age;
        private float _strength;
        private bool _pitch;
        private bool _steadyFollow;

        internal static bool Available
        {
            get
            {
                if (!_tried)
                {
                    _tried = true;
                    _template = VisualBundles.Material("MT_WindWall", "mt_ghost");
                }
                // Also false on a Null graphics device (a run without rendering), so no meshes or
                // materials are built there.
                return _template != null && !Headless;
            }
        }

        private static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        internal static void Burst(Vector3 origin, Vector3 direction, float range,
            float duration = 0.5f, float spread = 70f, float strength = 0.9f, Color? tint = null,
            bool pitch = false)
        {
            AirWarpFx body = Create("MT_AirWarpBurst", spread);
            if (body == null) return;
            if (tint.HasValue)
            {
                body._tint = tint.Value;
                body._material.SetFloat("_Mist", 0.58f);
                body._material.SetFloat("_Streaks", 22f);
            }
            body._shape = Shape.Burst;
            body._origin = origin;
            // Burst directions are flattened to the horizontal unless pitch is set. Travel always
            // keeps pitch, and Follow's initial direction never does.
            body._direction = Flat(direction, pitch);
            body._range = Mathf.Max(0.5f, range);
            body._duration = Mathf.Max(0.1f, duration);
            body._strength = strength;
            body.Place(0f);
        }

        internal static void Travel(Vector3 origin, Vector3 direction, float range, float speed,
            float size = 1.2f, float strength = 0.9f)
        {
            AirWarpFx body = Create("MT_AirWarpTravel", 70f);
            if (body == null) return;
            body._shape = Shape.Travel;
            body._origin = origin;
            body._direction = Flat(direction, true);
            body._range = Mathf.Max(0.5f, range);
            // Duration is the travel time at the given speed. For example, range 10 at speed 20
            // gives 0.5 s. Speed is floored at 1 and the result at 0.12 s, so range 10 at speed
            // 0.5 lasts 10 s.
            body._duration = Mathf.Max(0.12f, body._range / Mathf.Max(1f, speed));
            body._size = Mathf.Max(0.2f, size);
            body._strength = strength;
            body.Place(0f);
        }

        internal static void Dome(Vector3 center, float radius, float duration = 0.55f, float strength = 0.9f)
        {
            AirWarpFx body = Create("MT_AirWarpDome", 88f);
            if (body == null) return;
            body._shape = Shape.Dome;
            body._origin = center;
            body._direction = Vector3.up;
            body._range = Mathf.Max(0.5f, radius);
            body._duration = Mathf.Max(0.1f, duration);
            body._strength = strength;
            body.Place(0f);
        }

        /// <summary>A very brief blended impact wave. Uses only MT_WindWall.</summary>
        internal static void PressureImpact(Vector3 center, float radius)
        {
            AirWarpFx body = Create("MT_AirPressureImpact", 88f);
            if (body == null)
            {
                UnityEngine.Debug.LogWarning("MT: compressed-air MT_WindWall material unavailable.");
                return;
            }
            body._shape = Shape.Dome;
            body._origin = center;
            body._direction = Vector3.up;
            body._range = Mathf.Max(0.5f, radius);
            // Fixed short lifetime and full strength. The shader values below replace the
            // template's, so the wave reads as ripples without mist.
            body._duration = 0.28f;
            body._strength = 1f;
            body._material.SetFloat("_Mist", 0f);
            body._material.SetFloat("_Ripples", 2f);
            body._material.SetFloat("_Speed", 6f);
            body._material.SetFloat("_Strength", 0.11f);
            body.Place(0f);
        }

        internal static AirWarpFx Follow(Transform target, float duration, float size = 1.3f,
            float strength = 0.7f, float lift = 1f, bool pitch = false)
        {
            // Returns null when the target is missing or no body can be made. Callers keep the
            // returned body to call SetHeldTint on it.
            if (target == null) return null;
            AirWarpFx body = Create("MT_AirWarpFollow", 80f);
            if (body == null) return null;
            body._shape = Shape.Follow;
            body._follow = target;
            body._origin = target.position;
            body._direction = Flat(target.forward, false);
            body._duration = Mathf.Max(0.1f, duration);
            body._size = Mathf.Max(0.3f, size);
            body._strength = strength;
            body._lift = lift;
            body._pitch = pitch;
            body.Place(0f);
            return body;
        }

        /// <summary>
        /// Setting _steadyFollow stops Place from fading the body out near its end. It still fades
        /// in over 0.2 s and is still destroyed when its duration runs out. Place reads this flag
        /// only for Follow bodies.
        /// </summary>
        internal void SetHeldTint(Color tint)
        {
            _tint = tint;
            _steadyFollow = true;
            _material.SetFloat("_Mist", 0.45f);
            _material.SetFloat("_Streaks", 22f);
        }

        private static AirWarpFx Create(string name, float spread)
        {
            if (!Available) return null;
            GameObject host = new GameObject(name);
            host.AddComponent<MeshFilter>().sharedMesh = Cap(spread);
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            AirWarpFx body = host.AddComponent<AirWarpFx>();
            // Each body gets its own material copy, so per-body color and shader floats don't
            // reach the shared template. Queue 2950 draws after opaque geometry (2500 and below)
            // and before objects at the default transparent queue of 3000.
            body._material = new Material(_template) { renderQueue = 2950 };
            renderer.sharedMaterial = body._material;
            return body;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = _age / _duration;
            // Follow bodies also end as soon as their target is destroyed, because Place reads the
            // target's transform. The && binds tighter than ||, so the target check applies only
            // to Follow.
            if (t >= 1f || _shape == Shape.Follow && _follow == null) { Destroy(gameObject); return; }
            Place(t);
        }

        private void Place(float t)
        {
            // Quadratic ease-out: t 0.5 gives 0.75, so growth is fast early and slows near the
            // end.
            float eased = 1f - (1f - t) * (1f - t);
            float opacity;
            switch (_shape)
            {
                case Shape.Travel:
                    // Moves linearly from origin to origin + direction * range, with the cap
                    // facing the travel direction. Size grows from 60% to full over the first
                    // third of its life.
                    transform.SetPositionAndRotation(_origin + _direction * (_range * t), Quaternion.LookRotation(_direction));
                    float forward = _size * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(t * 3f));
                    transform.localScale = new Vector3(forward, forward, forward * 0.9f);
                    // Fades in over the first 5% of life and out over the last 20%; for example, t
                    // 0.9 gives 0.5.
                    opacity = Mathf.Clamp01(t / 0.05f) * (1f - Mathf.Clamp01((t - 0.8f) / 0.2f));
                    break;
                case Shape.Dome:
                    float radius = Mathf.Lerp(0.4f, _range, eased);
                    // LookRotation(up, forward) turns the cap's local +Z to world up, so the dome
                    // opens upward. The z scale of 0.55 flattens its height.
                    transform.SetPositionAndRotation(_origin, Quaternion.LookRotation(Vector3.up, Vector3.forward));
                    transform.localScale = new Vector3(radius, radius, radius * 0.55f);
                    opacity = Mathf.Clamp01(t / 0.08f) * (1f - Mathf.Clamp01((t - 0.4f) / 0.6f));
                    break;
                case Shape.Follow:
                    Vector3 forwardDir = Flat(_follow.forward, _pitch);
                    transform.SetPositionAndRotation(_follow.position + Vector3.up * _lift + forwardDir * 0.3f,
                        Quaternion.LookRotation(forwardDir));
                    // Width pulses by ±8% at 9 rad/s of real age, independent of duration.
                    float width = _size * (1f + 0.08f * Mathf.Sin(_age * 9f));
                    transform.localScale = new Vector3(width, width * 1.1f, width * 0.8f);
                    // Steady follow bodies only fade in. Others fade in over the first 10% of life
                    // and out over the last 30%.
                    opacity = _steadyFollow ? Mathf.Clamp01(_age / 0.2f) : Mathf.Clamp01(t / 0.1f) * (1f - Mathf.Clamp01((t - 0.7f) / 0.3f));
                    break;
                default:
                    // The default case is Burst: it grows from 0.8 to range and shifts 35% of its
                    // current radius along its direction, so it appears to push away from the
                    // origin.
                    float burstRadius = Mathf.Lerp(0.8f, _range, eased);
                    transform.SetPositionAndRotation(_origin + _direction * (burstRadius * 0.35f), Quaternion.LookRotation(_direction));
                    transform.localScale = new Vector3(burstRadius, burstRadius * 0.75f, burstRadius * 0.6f);
                    opacity = Mathf.Clamp01(t / 0.08f) * (1f - Mathf.Clamp01((t - 0.45f) / 0.55f));
                    break;
            }
            // Alpha carries both fade and strength: opacity 0.5 at strength 0.9 writes 0.45.
            // Materials without a _Color property skip this step.
            if (_material.HasProperty(ColorId))
                _material.SetColor(ColorId, new Color(_tint.r, _tint.g, _tint.b, opacity * _strength));
        }

        private static Vector3 Flat(Vector3 direction, bool keepPitch)
        {
            if (!keepPitch) direction.y = 0f;
            // Near-zero vectors fall back to world forward, so LookRotation always gets a usable
            // axis. One example is a straight-up direction with its pitch dropped.
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        }

        private static Mesh Cap(float spread)
        {
            // Spreads that round to the same degree share one mesh: 70.3 and 69.8 both use key 70.
            // A cached mesh that has been destroyed is rebuilt.
            int key = Mathf.RoundToInt(spread);
            if (Caps.TryGetValue(key, out Mesh value) && value != null) return value;
            const int rings = 10;
            const int sectors = 28;
            // 11 rings by 29 columns gives 319 vertices. The extra column repeats the seam, so u
            // runs from 0 to 1 without wrapping.
            Vector3[] points = new Vector3[(rings + 1) * (sectors + 1)];
            Vector2[] uvs = new Vector2[points.Length];
            int[] triangles = new int[rings * sectors * 6];
            // Spread is the polar angle from +Z in degrees. Ring 0 collapses to the pole, and ring
            // 10 lies on the cap edge.
            float limit = spread * Mathf.Deg2Rad;
            for (int ring = 0; ring <= rings; ring++)
                for (int sector = 0; sector <= sectors; sector++)
                {
                    float v = ring / (float)rings;
                    float around = sector / (float)sectors * Mathf.PI * 2f;
                    float angle = v * limit;
                    int i = ring * (sectors + 1) + sector;
                    // Points lie on the unit sphere, which is why they double as normals below.
                    points[i] = new Vector3(Mathf.Sin(angle) * Mathf.Cos(around), Mathf.Sin(angle) * Mathf.Sin(around), Mathf.Cos(angle));
                    uvs[i] = new Vector2(sector / (float)sectors, v);
                }
            int n = 0;
            for (int ring = 0; ring < rings; ring++)
                for (int sector = 0; sector < sectors; sector++)
                {
                    int first = ring * (sectors + 1) + sector;
                    int second = first + sectors + 1;
                    // Two triangles per quad between adjacent rings, 1680 indices in all.
                    triangles[n++] = first; triangles[n++] = second; triangles[n++] = first + 1;
                    triangles[n++] = first + 1; triangles[n++] = second; triangles[n++] = second + 1;
                }
            Mesh mesh = new Mesh { name = "MT_AirWarpCap", vertices = points, normals = points, uv = uvs, triangles = triangles };
            mesh.RecalculateBounds();
            Caps[key] = mesh;
            return mesh;
        }

        private void OnDestroy()
        {
            // Only the per-body copy is destroyed; the shared template and cached meshes stay
            // alive.
            if (_material != null) Destroy(_material);
        }

        private enum Shape : byte { Burst, Travel, Dome, Follow }
        private static readonly System.Collections.Generic.Dictionary<int, Mesh> Caps = new();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The default lift of 1 places follow bodies one unit above the target's pivot.
        /// </summary>
        private float _lift = 1f;
        private Color _tint = new Color(0.92f, 0.97f, 1f, 1f);
    }
}
