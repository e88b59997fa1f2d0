/*
 * Draws a lightning bolt as a flat ribbon that faces the camera: a strip mesh with two vertices
 * for each path point. The constructor lays out the triangles and UVs once and creates a child
 * object carrying the mesh and a bolt material. Callers then set the path with Shape, Jagged or
 * SetPoint, and each of these rebuilds the vertices in Draw. Refresh re-faces the ribbon to the
 * camera without changing the path, and Fade dims the emission. Dispose destroys the mesh.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace PRIRONOR.Weapons.Presentation;

internal sealed class SwordLightningStroke : IDisposable
{
    private readonly Vector3[] _points;
    private readonly Vector3[] _vertices;
    private readonly Mesh _mesh;
    private readonly MeshRenderer _renderer;
    private readonly MaterialPropertyBlock _properties = new();
    private readonly Color _color;
    private readonly float _width;
    private static readonly int EffectColor = Shader.PropertyToID("_EffectColor");
    private static readonly int YSize = Shader.PropertyToID("_YSize");
    private static readonly int Emission = Shader.PropertyToID("_EmissionPower");

    /// <summary>
    /// A visible strip needs at least two points. Width is widened: thunderbolts use 6× with a 0.4
    /// floor and other bolts 4× with a 0.25 floor, so width 0.1 gives 0.6 or 0.4.
    /// </summary>
    internal SwordLightningStroke(Transform parent, int points, float width, Color color, bool thunderbolt = false)
    {
        _color = color;
        _width = thunderbolt ? Mathf.Max(0.4f, width * 6f) : Mathf.Max(0.25f, width * 4f);
        _points = new Vector3[points];
        _vertices = new Vector3[points * 2];
        Vector2[] uv = new Vector2[points * 2];
        // Segment i is a quad of two triangles over vertices 2i to 2i+3. The last point starts no
        // quad, which is why there are (points - 1) * 6 indices.
        int[] triangles = new int[(points - 1) * 6];
        for (int index = 0; index < points; index++)
        {
            float t = index / (float)(points - 1);
            // V runs from 0 to 1 along the bolt, and U runs across it.
            uv[index * 2] = new Vector2(0f, t);
            uv[index * 2 + 1] = new Vector2(1f, t);
            if (index == points - 1) continue;
            int point = index * 2, quad = index * 6;
            triangles[quad] = point; triangles[quad + 1] = point + 1; triangles[quad + 2] = point + 2;
            triangles[quad + 3] = point + 1; triangles[quad + 4] = point + 3; triangles[quad + 5] = point + 2;
        }
        _mesh = new Mesh { name = "MT_ExistingLightningPath" };
        // Marked dynamic because Draw rewrites the vertices on every path change.
        _mesh.MarkDynamic();
        _mesh.vertices = _vertices; _mesh.uv = uv; _mesh.triangles = triangles;
        GameObject instance = new("MT_Rayo");
        instance.transform.SetParent(parent, false);
        instance.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = instance.AddComponent<MeshRenderer>();
        _renderer.sharedMaterial = thunderbolt
            ? SwordVisualBundle.Thunderbolt()
            : SwordVisualBundle.Material("MT_Rayo");
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        // Sets the colour and the full emission of 3 before the bolt is first drawn.
        Fade(1f);
    }

    /// <summary>
    /// The mesh is rebuilt only when the last index is written, so points must be filled from first
    /// to last.
    /// </summary>
    internal void SetPoint(int index, Vector3 point)
    {
        _points[index] = point;
        if (index == _points.Length - 1) Draw();
    }

    /// <summary>
    /// Alpha scales only the emission. The colour is written unchanged each time.
    /// </summary>
    internal void Fade(float alpha)
    {
        _properties.SetColor(EffectColor, _color);
        _properties.SetFloat(Emission, 3f * alpha);
        _renderer.SetPropertyBlock(_properties);
    }

    internal void Shape(Vector3 from, Vector3 to)
    {
        for (int index = 0; index < _points.Length; index++)
            _points[index] = Vector3.Lerp(from, to, index / (float)(_points.Length - 1));
        Draw();
    }

    /// <summary>Build the flickering zigzag through existing path points.</summary>
    internal void Jagged(Vector3 from, Vector3 to, float amplitude)
    {
        // Offsets lie across the bolt: side is horizontal and perpendicular to the axis, and depth
        // is perpendicular to both with half the spread. A vertical axis falls back to world
        // right. A sine envelope pins both ends, and the middle wanders by up to amplitude.
        Vector3 axis = to - from;
        Vector3 side = Vector3.Cross(axis, Vector3.up);
        if (side.sqrMagnitude < 0.001f) side = Vector3.right;
        side.Normalize();
        Vector3 depth = Vector3.Cross(axis.normalized, side);
        int last = _points.Length - 1;
        for (int index = 0; index <= last; index++)
        {
            float progress = index / (float)last;
            float envelope = Mathf.Sin(progress * Mathf.PI);
            Vector3 offset = index == 0 || index == last ? Vector3.zero :
                (side * UnityEngine.Random.Range(-1f, 1f) +
                    depth * UnityEngine.Random.Range(-0.5f, 0.5f)) * amplitude * envelope;
            _points[index] = Vector3.Lerp(from, to, progress) + offset;
        }
        Draw();
    }

    internal void Refresh()
    {
        Draw();
    }

    /// <summary>
    /// Each point is split half the width to either side along the direction perpendicular to both
    /// the local tangent and the view ray, so the strip faces the camera. With no camera, a fixed
    /// forward view is used. YSize gets half the length over the width, clamped to 2 to 40: a 6 m
    /// bolt at width 0.4 gives 7.5.
    /// </summary>
    private void Draw()
    {
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        float length = 0f;
        for (int index = 0; index < _points.Length; index++)
        {
            Vector3 tangent = _points[Mathf.Min(index + 1, _points.Length - 1)] -
                _points[Mathf.Max(0, index - 1)];
            Vector3 view = camera != null ? camera.position - _points[index] : Vector3.forward;
            Vector3 side = Vector3.Cross(tangent, view).normalized;
            // When the path runs along the view the cross product vanishes;
            // fall back to a fixed axis.
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            _vertices[index * 2] = _points[index] - side * (_width * 0.5f);
            _vertices[index * 2 + 1] = _points[index] + side * (_width * 0.5f);
            if (index > 0) length += Vector3.Distance(_points[index - 1], _points[index]);
        }
        _mesh.vertices = _vertices;
        // Bounds follow the moved vertices so that culling stays correct.
        _mesh.RecalculateBounds();
        _properties.SetFloat(YSize, Mathf.Clamp(length / _width * 0.5f, 2f, 40f));
        _renderer.SetPropertyBlock(_properties);
    }

    public void Dispose()
    {
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
    }
}
