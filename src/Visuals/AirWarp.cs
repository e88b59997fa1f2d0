/*
 * Draws short-lived air distortion effects on a spherical cap mesh. Each factory builds a
 * GameObject with a cached cap mesh and its own copy of the template material, sets the shape
 * fields and places it at progress 0. Update then advances the age and calls Place until progress
 * reaches 1, or until the followed target is gone, and then destroys the object. OnDestroy frees
 * the material copy. Every factory does nothing when Available is false.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Visuals
{
    // Short-lived spherical cap that bends the air: bursts, travelling blasts,
    // expanding domes and a warp that follows a transform.
    internal sealed class AirWarp : MonoBehaviour
    {
        /// <summary>
        /// Cap tessellation: 11 × 29 = 319 vertices and 10 × 28 × 6 = 1680 triangle indices per
        /// mesh.
        /// </summary>
        private const int Rings = 10;
        private const int Segments = 28;

        /// <summary>
        /// Shared by all warps and never cleared. An entry whose mesh has been destroyed is rebuilt
        /// on the next request.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Caps = new Dictionary<int, Mesh>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private static Material _template;
        /// <summary>
        /// Set on the first read of Available, so a missing template is not looked up again.
        /// </summary>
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
        /// <summary>
        /// Read only by the Follow shape, as its height above the target.
        /// </summary>
        private float _lift = 1f;
        private bool _pitch;
        private bool _steadyFollow;
        private Color _tint = new Color(0.92f, 0.97f, 1f, 1f);

        private enum Shape : byte
        {
            Burst,
            Travel,
            Dome,
            Follow
        }

        /// <summary>
        /// The first read tries to load the template. The result is false when the material is
        /// missing or there is no graphics device.
        /// </summary>
        internal static bool Available
        {
            get
            {
                if (!_tried)
                {
                    _tried = true;
                    _template = VisualBundles.Material("MT_WindWall", "mt_ghost");
                }

                return _template != null && !Headless;
            }
        }

        private static bool Headless
        {
            get { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// When a tint is given, Burst also raises the shader's mist and streak values. Range is at
        /// least 0.5 and duration at least 0.1.
        /// </summary>
        internal static void Burst(Vector3 origin, Vector3 direction, float range,
            float duration = 0.5f, float spread = 70f, float strength = 0.9f,
            Color? tint = null, bool pitch = false)
        {
            AirWarp warp = Create("MT_AirWarpBurst", spread);
            if (warp == null)
            {
                return;
            }

            if (tint.HasValue)
            {
                warp._tint = tint.Value;
                warp._material.SetFloat("_Mist", 0.58f);
                warp._material.SetFloat("_Streaks", 22f);
            }

            warp._shape = Shape.Burst;
            warp._origin = origin;
            warp._direction = Flat(direction, pitch);
            warp._range = Mathf.Max(0.5f, range);
            warp._duration = Mathf.Max(0.1f, duration);
            warp._strength = strength;
            warp.Place(0f);
        }

        internal static void Travel(Vector3 origin, Vector3 direction, float range,
            float speed, float size = 1.2f, float strength = 0.9f)
        {
            AirWarp warp = Create("MT_AirWarpTravel", 70f);
            if (warp == null)
            {
                return;
            }

            warp._shape = Shape.Travel;
            warp._origin = origin;
            warp._direction = Flat(direction, true);
            warp._range = Mathf.Max(0.5f, range);
            // Duration is range divided by speed, with speed at least 1. Example: range 10 and
            // speed 20 last 0.5 s; speed 0 gives 10 s. The duration is never under 0.12 s.
            warp._duration = Mathf.Max(0.12f, warp._range / Mathf.Max(1f, speed));
            warp._size = Mathf.Max(0.2f, size);
            warp._strength = strength;
            warp.Place(0f);
        }

        internal static void Dome(Vector3 center, float radius, float duration = 0.55f,
            float strength = 0.9f)
        {
            AirWarp warp = Create("MT_AirWarpDome", 88f);
            if (warp == null)
            {
                return;
            }

            warp._shape = Shape.Dome;
            warp._origin = center;
            warp._direction = Vector3.up;
            warp._range = Mathf.Max(0.5f, radius);
            warp._duration = Mathf.Max(0.1f, duration);
            warp._strength = strength;
            warp.Place(0f);
        }

        /// <summary>
        /// A Dome with a fixed 0.28 s life and overridden shader values. Unlike the other
        /// factories, it logs when the material is unavailable.
        /// </summary>
        internal static void PressureImpact(Vector3 center, float radius)
        {
            AirWarp warp = Create("MT_AirPressureImpact", 88f);
            if (warp == null)
            {
                Debug.LogWarning("MT: compressed-air MT_WindWall material unavailable.");
                return;
            }

            warp._shape = Shape.Dome;
            warp._origin = center;
            warp._direction = Vector3.up;
            warp._range = Mathf.Max(0.5f, radius);
            warp._duration = 0.28f;
            warp._strength = 1f;
            warp._material.SetFloat("_Mist", 0f);
            warp._material.SetFloat("_Ripples", 2f);
            warp._material.SetFloat("_Speed", 6f);
            warp._material.SetFloat("_Strength", 0.11f);
            warp.Place(0f);
        }

        /// <summary>
        /// Returns the warp so the caller can call SetHeldTint on it. Returns null for a null
        /// target or when warps are unavailable.
        /// </summary>
        internal static AirWarp Follow(Transform target, float duration, float size = 1.3f,
            float strength = 0.7f, float lift = 1f, bool pitch = false)
        {
            if (target == null)
            {
                return null;
            }

            AirWarp warp = Create("MT_AirWarpFollow", 80f);
            if (warp == null)
            {
                return null;
            }

            warp._shape = Shape.Follow;
            warp._follow = target;
            warp._origin = target.position;
            warp._direction = Flat(target.forward, false);
            warp._duration = Mathf.Max(0.1f, duration);
            warp._size = Mathf.Max(0.3f, size);
            warp._strength = strength;
            warp._lift = lift;
            warp._pitch = pitch;
            warp.Place(0f);
            return warp;
        }

        // Keeps a following warp fully visible in the given tint.
        internal void SetHeldTint(Color tint)
        {
            // Only the Follow branch reads _steadyFollow. Its alpha then rises over 0.2 s and
            // holds until the duration ends or the target is lost.
            _tint = tint;
            _steadyFollow = true;
            _material.SetFloat("_Mist", 0.45f);
            _material.SetFloat("_Streaks", 22f);
        }

        private static AirWarp Create(string name, float spread)
        {
            if (!Available)
            {
                return null;
            }

            GameObject host = new GameObject(name);
            host.AddComponent<MeshFilter>().sharedMesh = Cap(spread);
            MeshRenderer meshRenderer = host.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            AirWarp warp = host.AddComponent<AirWarp>();
            // Each warp gets its own material copy because Place writes its colour every frame.
            warp._material = new Material(_template);
            // Queue 2950 draws just before Unity's default transparent queue of 3000.
            warp._material.renderQueue = 2950;
            meshRenderer.sharedMaterial = warp._material;
            return warp;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float progress = _age / _duration;
            // A destroyed follow target compares equal to null in Unity, which ends the warp
            // early.
            if (progress >= 1f || (_shape == Shape.Follow && _follow == null))
            {
                Destroy(gameObject);
                return;
            }

            Place(progress);
        }

        private void Place(float t)
        {
            // Ease-out curve; example t = 0.5 gives 0.75.
            float eased = 1f - (1f - t) * (1f - t);
            float alpha;
            switch (_shape)
            {
                // Moves linearly over range × t, and scale grows from 0.6 to 1 over the first
                // third. Alpha fades in over the first 5% of the life and out over the last 20%.
                case Shape.Travel:
                {
                    transform.SetPositionAndRotation(_origin + _direction * (_range * t),
                        Quaternion.LookRotation(_direction));
                    float scale = _size * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(t * 3f));
                    transform.localScale = new Vector3(scale, scale, scale * 0.9f);
                    alpha = Mathf.Clamp01(t / 0.05f)
                        * (1f - Mathf.Clamp01((t - 0.8f) / 0.2f));
                    break;
                }
                case Shape.Dome:
                {
                    // The radius eases from 0.4 to the range. The rotation points the cap's +Z
                    // axis upward, and the 0.55 depth scale flattens it.
                    float radius = Mathf.Lerp(0.4f, _range, eased);
                    transform.SetPositionAndRotation(_origin,
                        Quaternion.LookRotation(Vector3.up, Vector3.forward));
                    transform.localScale = new Vector3(radius, radius, radius * 0.55f);
                    alpha = Mathf.Clamp01(t / 0.08f)
                        * (1f - Mathf.Clamp01((t - 0.4f) / 0.6f));
                    break;
                }
                case Shape.Follow:
                {
                    Vector3 forward = Flat(_follow.forward, _pitch);
                    transform.SetPositionAndRotation(
                        _follow.position + Vector3.up * _lift + forward * 0.3f,
                        Quaternion.LookRotation(forward));
                    // Sits lift units above and 0.3 ahead of the target, with scale pulsing ±8% at
                    // 9 rad/s of age.
                    float scale = _size * (1f + 0.08f * Mathf.Sin(_age * 9f));
                    transform.localScale = new Vector3(scale, scale * 1.1f, scale * 0.8f);
                    alpha = _steadyFollow
                        ? Mathf.Clamp01(_age / 0.2f)
                        : Mathf.Clamp01(t / 0.1f) * (1f - Mathf.Clamp01((t - 0.7f) / 0.3f));
                    break;
                }
                default:
                {
                    // Burst case. Example: range 4 at t = 0.5 gives eased 0.75, reach 0.8 + 3.2 ×
                    // 0.75 = 3.2 and a centre 1.12 ahead. Alpha is 1 − 0.05 / 0.55 ≈ 0.91.
                    float reach = Mathf.Lerp(0.8f, _range, eased);
                    transform.SetPositionAndRotation(_origin + _direction * (reach * 0.35f),
                        Quaternion.LookRotation(_direction));
                    transform.localScale = new Vector3(reach, reach * 0.75f, reach * 0.6f);
                    alpha = Mathf.Clamp01(t / 0.08f)
                        * (1f - Mathf.Clamp01((t - 0.45f) / 0.55f));
                    break;
                }
            }

            // Alpha is the shape's envelope times the strength; shaders without _Color are left
            // untouched.
            if (_material.HasProperty(ColorId))
            {
                _material.SetColor(ColorId,
                    new Color(_tint.r, _tint.g, _tint.b, alpha * _strength));
            }
        }

        private static Vector3 Flat(Vector3 direction, bool keepPitch)
        {
            if (!keepPitch)
            {
                direction.y = 0f;
            }

            // Near-zero vectors fall back to forward, so LookRotation never receives a zero
            // direction.
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        }

        // Spherical cap around +Z opening by the given angle in degrees, cached
        // per whole degree.
        private static Mesh Cap(float spread)
        {
            // Spreads of 69.6 and 70.4 both round to key 70 and share one mesh.
            int key = Mathf.RoundToInt(spread);
            if (Caps.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }

            // One extra column at u = 1 repeats the seam so the UVs can wrap. All ring-0 vertices
            // sit at the pole (0, 0, 1).
            Vector3[] vertices = new Vector3[(Rings + 1) * (Segments + 1)];
            Vector2[] uv = new Vector2[vertices.Length];
            int[] triangles = new int[Rings * Segments * 6];
            float opening = spread * Mathf.Deg2Rad;
            for (int ring = 0; ring <= Rings; ring++)
            {
                for (int segment = 0; segment <= Segments; segment++)
                {
                    float v = ring / (float)Rings;
                    float u = segment / (float)Segments;
                    float polar = v * opening;
                    float azimuth = u * Mathf.PI * 2f;
                    int index = ring * (Segments + 1) + segment;
                    // Polar angle runs from 0 to the spread around +Z, and every vertex lies on
                    // the unit sphere.
                    vertices[index] = new Vector3(
                        Mathf.Sin(polar) * Mathf.Cos(azimuth),
                        Mathf.Sin(polar) * Mathf.Sin(azimuth),
                        Mathf.Cos(polar));
                    uv[index] = new Vector2(u, v);
                }
            }

            int cursor = 0;
            // Each grid quad becomes two triangles, built from the current ring and the next ring.
            for (int ring = 0; ring < Rings; ring++)
            {
                for (int segment = 0; segment < Segments; segment++)
                {
                    int current = ring * (Segments + 1) + segment;
                    int next = current + Segments + 1;
                    triangles[cursor++] = current;
                    triangles[cursor++] = next;
                    triangles[cursor++] = current + 1;
                    triangles[cursor++] = current + 1;
                    triangles[cursor++] = next;
                    triangles[cursor++] = next + 1;
                }
            }

            // Vertex positions double as normals because the points lie on the unit sphere.
            Mesh mesh = new Mesh
            {
                name = "MT_AirWarpCap",
                vertices = vertices,
                normals = vertices,
                uv = uv,
                triangles = triangles
            };
            mesh.RecalculateBounds();
            Caps[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Only the material copy is destroyed; the cap mesh stays in the shared cache.
        /// </summary>
        private void OnDestroy()
        {
            if (_material != null)
            {
                Destroy(_material);
            }
        }
    }
}
