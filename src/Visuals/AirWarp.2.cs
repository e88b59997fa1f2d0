/*
 * Spawns short-lived world-space air effects. Each public entry point calls Create, which builds a
 * GameObject with a cached spherical cap mesh from Cap and its own copy of a shared template
 * material, then sets shape, origin, direction, range, duration and strength and calls Place(0f)
 * so the object is positioned before its first frame. Update advances the age, turns it into a
 * life fraction for Place, and destroys the object once that fraction reaches 1. Place sets
 * position, rotation, scale and the _Color alpha for the chosen shape. Cap meshes and the template
 * are static and shared, while materials belong to one instance and are destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Visuals;

/// <summary>
/// World-space compressed-air effect drawn on a procedurally built spherical cap mesh,
/// shaped as a one-shot burst, a travelling wave, a dome or a held follower.
/// </summary>
internal sealed class AirWarp : MonoBehaviour
{
    /// <summary>
    /// Cap meshes keyed by spread rounded to whole degrees and never removed; a cached mesh that
    /// Unity has destroyed is rebuilt on the next request.
    /// </summary>
    private static readonly Dictionary<int, Mesh> Caps = new Dictionary<int, Mesh>();
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static Material _template;
    /// <summary>
    /// Set after the first lookup so a missing template is not searched for again, and Available
    /// then stays false.
    /// </summary>
    private static bool _tried;
    private Material _material;
    private enum Shape : byte { Burst, Travel, Dome, Follow }
    private Shape _shape;
    private Vector3 _origin;
    private Vector3 _direction;
    private Transform _follow;
    /// <summary>
    /// _lift defaults to 1 and only Follow changes it; _range stays 0 for Follow, which never reads
    /// it.
    /// </summary>
    private float _range, _duration, _size, _age, _strength, _lift = 1f;
    private Color _tint = new(0.92f, 0.97f, 1f, 1f);
    private bool _pitch, _steadyFollow;

    internal static bool Available
    {
        get
        {
            if (!_tried) { _tried = true; _template = SharedVfxBundle.Material("MT_WindWall", "mt_ghost"); }
            // Also false on the null graphics device, so no effect objects are created in headless
            // runs.
            return _template != null && !Headless;
        }
    }

    private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    /// <summary>Expanding one-shot air burst. Spread sets the cap angle; strength scales the alpha.</summary>
    internal static void Burst(Vector3 origin, Vector3 direction, float range,
        float duration = 0.5f, float spread = 70f, float strength = 0.9f, Color? tint = null, bool pitch = false)
    {
        AirWarp warp = Create("MT_AirWarpBurst", spread);
        if (warp == null) return;
        if (tint.HasValue)
        {
            warp._tint = tint.Value;
            // A caller-supplied tint also retunes mist and streaks, but only on this instance's
            // own material.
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

    /// <summary>Air displaced along the launch line while a dash is already travelling.</summary>
    internal static void Travel(Vector3 origin, Vector3 direction, float range, float speed, float size = 1.2f, float strength = 0.9f)
    {
        AirWarp warp = Create("MT_AirWarpTravel", 70f);
        if (warp == null) return;
        warp._shape = Shape.Travel;
        warp._origin = origin;
        warp._direction = Flat(direction, true);
        warp._range = Mathf.Max(0.5f, range);
        // Duration is the time needed to cover the range at the given speed, with speed floored at
        // 1 and the result at 0.12 s: range 10 at speed 20 gives 0.5 s, and speed 0 gives 10 s.
        warp._duration = Mathf.Max(0.12f, warp._range / Mathf.Max(1f, speed));
        warp._size = Mathf.Max(0.2f, size);
        warp._strength = strength;
        warp.Place(0f);
    }

    /// <summary>Wide radial pressure hemisphere.</summary>
    internal static void Dome(Vector3 center, float radius, float duration = 0.55f, float strength = 0.9f)
    {
        AirWarp warp = Create("MT_AirWarpDome", 88f);
        if (warp == null) return;
        warp._shape = Shape.Dome;
        warp._origin = center;
        warp._direction = Vector3.up;
        warp._range = Mathf.Max(0.5f, radius);
        warp._duration = Mathf.Max(0.1f, duration);
        warp._strength = strength;
        warp.Place(0f);
    }

    /// <summary>Short, full-strength dome pulse with its own material tuning.</summary>
    internal static void PressureImpact(Vector3 center, float radius)
    {
        AirWarp warp = Create("MT_AirPressureImpact", 88f);
        if (warp == null) { Debug.LogWarning("MT: compressed-air MT_WindWall material unavailable."); return; }
        // Reuses Dome placement, but with a fixed 0.28 s life and full strength, so only the
        // radius varies per call.
        warp._shape = Shape.Dome;
        warp._origin = center;
        warp._direction = Vector3.up;
        warp._range = Mathf.Max(0.5f, radius);
        warp._duration = 0.28f;
        warp._strength = 1f;
        // No mist, a couple of quick ripples.
        warp._material.SetFloat("_Mist", 0f);
        warp._material.SetFloat("_Ripples", 2f);
        warp._material.SetFloat("_Speed", 6f);
        warp._material.SetFloat("_Strength", 0.11f);
        warp.Place(0f);
    }

    /// <summary>Persistent ribbon that follows a transform until its duration runs out.</summary>
    internal static AirWarp Follow(Transform target, float duration, float size = 1.3f,
        float strength = 0.7f, float lift = 1f, bool pitch = false)
    {
        // Returns the instance so the caller can later retint it with SetHeldTint; returns null
        // when there is no target or effects are unavailable.
        if (target == null) return null;
        AirWarp warp = Create("MT_AirWarpFollow", 80f);
        if (warp == null) return null;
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

    /// <summary>Retint a persistent wind without rebuilding its ribbon and hold its alpha steady.</summary>
    internal void SetHeldTint(Color tint)
    {
        _tint = tint;
        // Switches Place to a fade-in-only alpha, so the ribbon stays fully visible until Update
        // destroys it at the end of its duration.
        _steadyFollow = true;
        _material.SetFloat("_Mist", 0.45f);
        _material.SetFloat("_Streaks", 22f);
    }

    private static AirWarp Create(string name, float spread)
    {
        if (!Available) return null;
        GameObject go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = Cap(spread);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        AirWarp warp = go.AddComponent<AirWarp>();
        // Render queue 2950 draws after opaque geometry (2000) and before the default transparent
        // queue (3000).
        warp._material = new Material(_template); warp._material.renderQueue = 2950;
        renderer.sharedMaterial = warp._material;
        return warp;
    }

    private void Update()
    {
        _age += Time.deltaTime;
        // All motion and fades are written in this fraction, which is 0 at spawn and 1 at expiry.
        float life = _age / _duration;
        // Follow is the only held shape; if its target disappears the ribbon
        // destroys itself rather than holding a dangling transform.
        if (life >= 1f || (_shape == Shape.Follow && _follow == null)) { Destroy(gameObject); return; }
        Place(life);
    }

    private void Place(float t)
    {
        // Quadratic ease-out, so growth is fast early and slows to a stop; t = 0.5 gives 0.75.
        float pop = 1f - (1f - t) * (1f - t);
        float alpha;
        switch (_shape)
        {
            case Shape.Travel:
                transform.SetPositionAndRotation(_origin + _direction * (_range * t), Quaternion.LookRotation(_direction));
                // Width grows from 60% to 100% of size over the first third of the trip, then
                // holds.
                float width = _size * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(t * 3f));
                transform.localScale = new Vector3(width, width, width * 0.9f);
                // Fades in over the first 5% of life and out over the last 20%; at t = 0.9 alpha
                // is 1 × (1 − 0.5) = 0.5.
                alpha = Mathf.Clamp01(t / 0.05f) * (1f - Mathf.Clamp01((t - 0.8f) / 0.2f));
                break;
            case Shape.Dome:
                float radius = Mathf.Lerp(0.4f, _range, pop);
                // Points the cap's +Z axis straight up so the mesh opens as a dome, and the 0.55 Z
                // scale flattens its height.
                transform.SetPositionAndRotation(_origin, Quaternion.LookRotation(Vector3.up, Vector3.forward));
                transform.localScale = new Vector3(radius, radius, radius * 0.55f);
                alpha = Mathf.Clamp01(t / 0.08f) * (1f - Mathf.Clamp01((t - 0.4f) / 0.6f));
                break;
            case Shape.Follow:
                Vector3 forward = Flat(_follow.forward, _pitch);
                transform.SetPositionAndRotation(_follow.position + Vector3.up * _lift + forward * 0.3f,
                    Quaternion.LookRotation(forward));
                // Size pulses by ±8% at 9 radians per second of age, independent of duration.
                float held = _size * (1f + 0.08f * Mathf.Sin(_age * 9f));
                transform.localScale = new Vector3(held, held * 1.1f, held * 0.8f);
                alpha = _steadyFollow
                    ? Mathf.Clamp01(_age / 0.2f)
                    : Mathf.Clamp01(t / 0.1f) * (1f - Mathf.Clamp01((t - 0.7f) / 0.3f));
                break;
            default:
                // Burst: the cap grows from 0.8 to range along the eased curve, and its centre
                // sits 0.35 of its length ahead of the origin, so it expands outward from that
                // point.
                float length = Mathf.Lerp(0.8f, _range, pop);
                transform.SetPositionAndRotation(_origin + _direction * (length * 0.35f), Quaternion.LookRotation(_direction));
                transform.localScale = new Vector3(length, length * 0.75f, length * 0.6f);
                alpha = Mathf.Clamp01(t / 0.08f) * (1f - Mathf.Clamp01((t - 0.45f) / 0.55f));
                break;
        }
        // Shaders without _Color keep their own colour; otherwise alpha is the shape's fade times
        // strength.
        if (_material.HasProperty(ColorId))
            _material.SetColor(ColorId, new Color(_tint.r, _tint.g, _tint.b, alpha * _strength));
    }

    private static Vector3 Flat(Vector3 direction, bool keepPitch)
    {
        // Dropping Y keeps the effect level with the ground; a result near zero, such as straight
        // up with pitch dropped, falls back to world forward.
        if (!keepPitch) direction.y = 0f;
        return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
    }

    private static Mesh Cap(float spread)
    {
        // Spreads that round to the same degree share one mesh, built with the spread of the first
        // request.
        int degrees = Mathf.RoundToInt(spread);
        if (Caps.TryGetValue(degrees, out Mesh cached) && cached != null) return cached;
        // 11 rings from axis to rim by 29 columns around it; the last column repeats the first
        // position so U can run 0 to 1 without wrapping.
        Vector3[] vertices = new Vector3[11 * 29]; Vector2[] uvs = new Vector2[vertices.Length];
        int[] triangles = new int[10 * 28 * 6]; float spreadRadians = spread * Mathf.Deg2Rad;
        for (int i = 0; i <= 10; i++) for (int j = 0; j <= 28; j++)
        {
            float along = i / 10f, around = j / 28f, angle = along * spreadRadians, twist = around * Mathf.PI * 2f;
            // Unit-sphere point at polar angle from +Z and azimuth twist: ring 0 collapses to the
            // pole and ring 10 lies at the spread angle, e.g. 70° off the axis for the burst
            // default.
            int index = i * 29 + j; vertices[index] = new Vector3(Mathf.Sin(angle) * Mathf.Cos(twist), Mathf.Sin(angle) * Mathf.Sin(twist), Mathf.Cos(angle));
            uvs[index] = new Vector2(around, along);
        }
        int cursor = 0; for (int i = 0; i < 10; i++) for (int j = 0; j < 28; j++)
        {
            int a = i * 29 + j, b = a + 29;
            // Each grid cell becomes two triangles joining ring i and ring i+1; 10 × 28 cells give
            // 1680 indices.
            triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = a + 1;
            triangles[cursor++] = a + 1; triangles[cursor++] = b; triangles[cursor++] = b + 1;
        }
        // On a unit sphere each position is also its outward normal, so the vertex array doubles
        // as the normals.
        Mesh mesh = new Mesh { name = "MT_AirWarpCap", vertices = vertices, normals = vertices, uv = uvs, triangles = triangles };
        mesh.RecalculateBounds(); Caps[degrees] = mesh; return mesh;
    }

    /// <summary>
    /// Frees only the material copied in Create; the shared cap mesh stays in the cache.
    /// </summary>
    private void OnDestroy() { if (_material != null) Destroy(_material); }
}
