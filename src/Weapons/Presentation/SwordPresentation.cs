/*
 * Draws sword visual effects. AnimeWaterRibbon turns a list of points into a camera-facing strip
 * mesh, using a material loaded once from an embedded asset bundle. ArtStrokePool builds a fixed
 * ring of 160 ArtStrokeVisual objects and hands them out round-robin for arcs and straight lines.
 * Each ArtStrokeVisual then animates its three LineRenderer layers on its own in Update, drawing
 * in, fading out, and deactivating itself. Arc and Line draw nothing until
 * ArtStrokePool.Initialize has run, and Dispose destroys the whole pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Techniques.Rules;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Each instance owns its GameObject, mesh and material copy, and Destroy must be called to
    /// release them.
    /// </summary>
    internal sealed class AnimeWaterRibbon
    {
        /// <summary>
        /// The bundle, template and load attempt are shared by every ribbon and by SlashTemplate.
        /// </summary>
        private static AssetBundle _bundle;
        private static Material _template;
        /// <summary>
        /// Set on the first load attempt, so a missing or failed bundle is never retried.
        /// </summary>
        private static bool _tried;

        /// <summary>
        /// Reading this property triggers the one-time bundle load.
        /// </summary>
        internal static bool Available => Template() != null;

        /// <summary>
        /// The elemental slash material from the same bundle, or null when the bundle is
        /// missing.
        /// </summary>
        internal static Material SlashTemplate()
        {
            // Called only for its side effect of loading the bundle, and the returned template is
            // discarded.
            Template();
            return _bundle != null ? _bundle.LoadAsset<Material>("MT_ElementalSlash") : null;
        }

        internal AnimeWaterRibbon(Transform parent, int points)
        {
            // A strip needs at least two nodes. Each node contributes two vertices, one on each
            // edge.
            _capacity = Mathf.Max(2, points);
            _vertices = new Vector3[_capacity * 2];
            _uv = new Vector2[_capacity * 2];
            _colors = new Color[_capacity * 2];
            // There are capacity-1 quads with six indices each, so capacity 3 gives 6 vertices and
            // 12 indices.
            var triangles = new int[(_capacity - 1) * 6];
            for (var i = 0; i < _capacity - 1; i++)
            {
                var b = i * 2;
                var t = i * 6;
                // These two triangles join node i's vertex pair (b, b+1) to node i+1's pair (b+2,
                // b+3).
                triangles[t] = b; triangles[t + 1] = b + 2; triangles[t + 2] = b + 1;
                triangles[t + 3] = b + 1; triangles[t + 4] = b + 2; triangles[t + 5] = b + 3;
            }
            _mesh = new Mesh { name = "MT_AnimeWaterRibbon" };
            // Marked dynamic because Draw rewrites the vertex data on every call.
            _mesh.MarkDynamic();
            _mesh.vertices = _vertices;
            _mesh.uv = _uv;
            _mesh.colors = _colors;
            _mesh.triangles = triangles;
            _root = new GameObject("MT_AnimeWater");
            _root.transform.SetParent(parent, false);
            _root.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _root.AddComponent<MeshRenderer>();
            // Each ribbon renders with its own copy of the template rather than the shared asset.
            _material = SwordVisualResources.Counted(new Material(Template()));
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // The ribbon stays hidden until a Draw call has at least two points and positive
            // alpha.
            _renderer.enabled = false;
        }

        internal void Draw(Vector3[] points, int count, float width, float alpha)
        {
            // Points beyond the ribbon's capacity are ignored.
            count = Mathf.Min(count, _capacity);
            if (count < 2 || alpha <= 0f) { _renderer.enabled = false; return; }
            var camera = Camera.main;
            // Every node up to capacity is written. Nodes past count repeat the last point, so
            // with capacity 5 and count 3, nodes 3 and 4 collapse onto point 2.
            for (var i = 0; i < _capacity; i++)
            {
                var source = Mathf.Min(i, count - 1);
                var p = points[source];
                // The direction is a central difference, and at the ends it is one-sided because
                // the indices are clamped.
                var dir = points[Mathf.Min(source + 1, count - 1)] - points[Mathf.Max(source - 1, 0)];
                var toCamera = camera != null ? camera.transform.position - p : Vector3.up;
                // The edge offset is perpendicular to both the strip direction and the view ray.
                // If that cross product is near zero, it falls back to world up.
                var side = Vector3.Cross(dir, toCamera);
                side = side.sqrMagnitude > 0.000001f ? side.normalized : Vector3.up;
                // node runs from 1 at the first point to 0 at the last. With count 3 and width 1,
                // the half-width is 0.5 at point 0 and 0.275 at point 2.
                var node = 1f - (float)source / (count - 1);
                var half = width * 0.5f * Mathf.Lerp(0.55f, 1f, node);
                _vertices[i * 2] = p - side * half;
                _vertices[i * 2 + 1] = p + side * half;
                // U follows position along the strip and V runs across it.
                _uv[i * 2] = new Vector2(node, 0f);
                _uv[i * 2 + 1] = new Vector2(node, 1f);
                _colors[i * 2] = _colors[i * 2 + 1] = new Color(1f, 1f, 1f, alpha);
            }
            _mesh.vertices = _vertices;
            _mesh.uv = _uv;
            _mesh.colors = _colors;
            // Bounds are recalculated because the vertices move, and otherwise culling would use
            // stale bounds.
            _mesh.RecalculateBounds();
            _renderer.enabled = true;
        }

        internal void Hide() { if (_renderer != null) _renderer.enabled = false; }

        /// <summary>
        /// Destroys the scene object, mesh and material copy that the constructor created.
        /// </summary>
        internal void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }

        private static Material Template()
        {
            // The result is cached after the first attempt, including a null result.
            if (_tried) return _template;
            _tried = true;
            using (var stream = ModuleResources.Open(typeof(AnimeWaterRibbon).Assembly, "PRIRONOR.Weapons.mt_water"))
            {
                if (stream == null) return null;
                // The resource stream is copied into memory because AssetBundle.LoadFromMemory
                // takes a byte array.
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    _bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                }
            }
            _template = _bundle != null ? _bundle.LoadAsset<Material>("MT_AnimeWater") : null;
            // A template whose shader is missing or unsupported is treated as absent, which makes
            // Available false.
            if (_template != null && (_template.shader == null || !_template.shader.isSupported))
                _template = null;
            return _template;
        }

        private readonly GameObject _root;
        private readonly Mesh _mesh;
        private readonly MeshRenderer _renderer;
        private readonly Material _material;
        private readonly Vector3[] _vertices;
        private readonly Vector2[] _uv;
        private readonly Color[] _colors;
        private readonly int _capacity;
    }

    /// <summary>
    /// Short-lived slash strokes drawn from a fixed ring of pooled visuals.
    /// </summary>
    internal static class ArtStrokePool
    {
        /// <summary>
        /// Null until Initialize runs and again after Dispose.
        /// </summary>
        private static ArtStrokeVisual[] _strokes;
        /// <summary>
        /// Index of the next stroke to hand out, wrapping around the ring.
        /// </summary>
        private static int _next;

        internal static void Initialize(Transform parent)
        {
            // In headless mode the pool is never built, so Take returns null and nothing is drawn.
            if (GUIManager.IsHeadless()) return;
            // Later calls are no-ops while the pool exists.
            if (_strokes != null) return;
            // The oldest stroke is reused when the ring is full, so memory stays constant.
            _strokes = new ArtStrokeVisual[160];
            for (var i = 0; i < _strokes.Length; i++)
            {
                var go = new GameObject("MT_ArtStroke");
                go.transform.SetParent(parent, false);
                _strokes[i] = go.AddComponent<ArtStrokeVisual>();
                _strokes[i].Initialize();
                // Strokes stay inactive until Show activates them.
                go.SetActive(false);
            }
        }

        internal static void Arc(Vector3 center, Vector3 axisA, Vector3 axisB,
                                 float radius, float fromDegrees, float toDegrees,
                                 Color color, float width, float lifetime, float delay = 0f)
        {
            // Nothing to draw when the pool is not built or slash effects are off.
            var s = Take();
            // The arc lies in the plane spanned by the two normalised axes.
            if (s != null) s.Show(false, center, axisA.normalized, axisB.normalized,
                                  radius, fromDegrees, toDegrees, color, width, lifetime, delay);
        }

        internal static void Line(Vector3 start, Vector3 end, Color color, float width,
                                  float lifetime, float delay = 0f)
        {
            // Nothing to draw when the pool is not built or slash effects are off.
            var s = Take();
            // For a line, axisA carries the unnormalised offset from start to end, so the sample
            // parameter 0 to 1 spans start to end. The radius and angle arguments are placeholders
            // that Place does not read in straight mode.
            if (s != null) s.Show(true, start, end - start, Vector3.zero, 1f, 0f, 0f,
                                  color, width, lifetime, delay);
        }

        private static ArtStrokeVisual Take()
        {
            if (_strokes == null || !SwordPresentationConfig.SlashEffects) return null;
            // The 161st request returns index 0 again and restarts that stroke, even if it is
            // still showing.
            var s = _strokes[_next];
            _next = (_next + 1) % _strokes.Length;
            return s;
        }

        internal static void Dispose()
        {
            if (_strokes == null) return;
            for (var i = 0; i < _strokes.Length; i++)
                if (_strokes[i] != null) UnityEngine.Object.Destroy(_strokes[i].gameObject);
            _strokes = null;
            _next = 0;
        }
    }

    /// <summary>
    /// One brush stroke: three layered lines (dark outline, colour, white core) that draw
    /// along an arc or a straight line, facing the camera, and then fade.
    /// </summary>
    internal sealed class ArtStrokeVisual : MonoBehaviour
    {
        /// <summary>
        /// Samples per layer, matching positionCount.
        /// </summary>
        private const int Points = 20;                 // drawn samples
        /// <summary>
        /// Share of the lifetime spent drawing in. The rest is spent fading.
        /// </summary>
        private const float DrawShare = 0.35f;         // fraction of life spent drawing in

        internal void Initialize()
        {
            for (var i = 0; i < _layers.Length; i++)
            {
                // Each layer is a line under this stroke's transform, built with the shared
                // Profile curve.
                var line = SwordVisualResources.NewLine(transform, true, Profile);
                line.sharedMaterial = SwordVisualResources.Water;
                line.numCapVertices = 0;
                line.positionCount = Points;
                _layers[i] = line;
            }
        }

        internal void Show(bool straight, Vector3 center, Vector3 axisA, Vector3 axisB,
                           float radius, float from, float to, Color color,
                           float width, float lifetime, float delay)
        {
            _straight = straight;
            _center = center;
            _axisA = axisA;
            _axisB = axisB;
            _radius = radius;
            _from = from;
            _to = to;
            _color = color;
            // Width and lifetime are floored at 0.02 and 0.08.
            _width = Mathf.Max(0.02f, width);
            _lifetime = Mathf.Max(0.08f, lifetime);
            // A negative age counts down the delay before the stroke starts.
            _age = -Mathf.Max(0f, delay);
            for (var i = 0; i < _layers.Length; i++)
                _layers[i].widthMultiplier = _width * (i == 0 ? 1.35f : i == 1 ? 1f : 0.18f);
            // Painting at alpha 0 before activating keeps the stroke invisible. Update paints
            // nothing while age is negative, so it stays invisible through any delay.
            Paint(0f);
            gameObject.SetActive(true);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age < 0f) return;
            // The stroke deactivates itself when its lifetime ends, which stops its Update.
            if (_age >= _lifetime) { gameObject.SetActive(false); return; }
            // With a lifetime of 1 s, the stroke draws in over 0.35 s. It then fades from 1 at
            // 0.35 s, where 0.65/0.65 gives 1, down to 0 at 1 s.
            var drawn = Mathf.Clamp01(_age / (_lifetime * DrawShare));
            Place(drawn);
            Paint(_age < _lifetime * DrawShare ? 1f
                : Mathf.Clamp01((_lifetime - _age) / (_lifetime * 0.65f)));
        }

        private void Place(float drawn)
        {
            var camera = Camera.main;
            var toward = camera != null ? camera.transform.position : _center + Vector3.up * 3f;
            for (var j = 0; j < Points; j++)
            {
                // All 20 samples are spread over the drawn fraction, so early in the draw they
                // crowd near the start.
                var t = (j / (float)(Points - 1)) * drawn;
                Vector3 p;
                if (_straight)
                {
                    p = _center + _axisA * t;
                }
                else
                {
                    var angle = Mathf.Lerp(_from, _to, t) * Mathf.Deg2Rad;
                    p = _center + (_axisA * Mathf.Cos(angle) + _axisB * Mathf.Sin(angle)) * _radius;
                }
                var normal = (toward - p).normalized;
                for (var i = 0; i < _layers.Length; i++)
                    _layers[i].SetPosition(j, p + normal * (i * 0.012f));
            }
        }

        private void Paint(float alpha)
        {
            for (var i = 0; i < _layers.Length; i++)
            {
                var c = i == 0 ? Color.black : i == 1 ? _color : Color.white;
                // The outline is capped at 85% of the shared alpha.
                c.a = alpha * (i == 0 ? 0.85f : 1f);
                _layers[i].startColor = c;
                _layers[i].endColor = c;
            }
        }

        private readonly LineRenderer[] _layers = new LineRenderer[3];
        private bool _straight;
        private Vector3 _center;
        private Vector3 _axisA;
        private Vector3 _axisB;
        private float _radius;
        private float _from;
        private float _to;
        private float _width;
        private float _lifetime;
        private float _age;
        private Color _color;
        /// <summary>
        /// The curve rises from 0 to a plateau and returns to 0 at the end.
        /// </summary>
        private static readonly AnimationCurve Profile = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.22f, 0.75f), new Keyframe(0.6f, 1f), new Keyframe(1f, 0f));
    }
}
