/*
 * Builds and animates a flat ring mesh that hugs the ground around its owner, plus a small timing
 * struct for fading marks in and out. Place fixes the radius and raycasts the ground under each of
 * 64 sectors. Draw runs every frame: it re-samples the ground a few sectors at a time once the
 * owner has moved, rebuilds vertex positions and colors, and decays the flashes that Counter
 * raises in the sectors facing a counter target. The mesh and its object are owned by the
 * perimeter and freed by Dispose, while the material is shared across all instances.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Techniques.Runtime;

/// <summary>
/// Fades a mark in over 0.12 s and out over 0.16 s from whatever opacity it had, and adds a
/// separate 0.24 s reply pulse. A default instance is inactive and reports zero for both values.
/// </summary>
internal struct StillEdgeMarkTiming
{
    private const float EnterSeconds = 0.12f;
    private const float LeaveSeconds = 0.16f;
    private const float ReplySeconds = 0.24f;

    private float _bornAt, _leaveAt, _replyAt, _leaveAlpha;
    private bool _active, _leaving;

    internal void Reset(float now)
    {
        _active = true;
        _leaving = false;
        _bornAt = now;
        // Negative infinity makes Response return 0 until Reply is called, because 1 - infinity
        // clamps to 0.
        _replyAt = float.NegativeInfinity;
    }

    internal void Observe(float now)
    {
        if (!_active)
            Reset(now);
        else if (_leaving)
        {
            float alpha = Opacity(now);
            // Re-entering while fading out rebases the birth time so the fade-in resumes from the
            // current opacity instead of popping. At alpha 0.5, _bornAt becomes now - 0.06, and
            // Opacity(now) is again 0.5.
            _bornAt = now - alpha * EnterSeconds;
            _leaving = false;
        }
    }

    internal void Reply(float now)
    {
        if (_active)
            _replyAt = now;
    }

    internal void Leave(float now)
    {
        if (!_active || _leaving)
            return;
        // Captures the current opacity so the fade-out starts from it. A mark that leaves halfway
        // through its fade-in therefore falls from 0.5 rather than from 1.
        _leaveAlpha = Opacity(now);
        _leaveAt = now;
        _leaving = true;
    }

    /// <summary>
    /// True once a leaving mark has spent the full 0.16 s fading. The mark stays active; only Reset
    /// or Observe starts it over.
    /// </summary>
    internal bool Expired(float now) => _active && _leaving && now - _leaveAt >= LeaveSeconds;

    internal float Opacity(float now)
    {
        if (!_active)
            return 0f;
        return _leaving
            ? _leaveAlpha * Clamp(1f - (now - _leaveAt) / LeaveSeconds)
            : Clamp((now - _bornAt) / EnterSeconds);
    }

    internal float Response(float now) => !_active ? 0f : Clamp(1f - (now - _replyAt) / ReplySeconds);

    private static float Clamp(float value) => Math.Max(0f, Math.Min(1f, value));
}

internal sealed class StillEdgePerimeter : IDisposable
{
    /// <summary>
    /// Each of the 65 spokes has four vertices across the ring's width. Spoke 64 repeats spoke 0's
    /// direction so the ring closes over its own seam vertices.
    /// </summary>
    private const int Sectors = 64, Stride = 4;
    private static readonly int GroundMask = LayerMask.GetMask(
        "terrain", "piece", "static_solid", "Default");
    private static Material? _material;
    private readonly GameObject _object;
    private readonly Mesh _mesh;
    private Vector3 _sampleCenter;
    private float _radius;
    private readonly Vector3[] _vertices = new Vector3[(Sectors + 1) * Stride];
    private readonly Color[] _colors = new Color[(Sectors + 1) * Stride];
    private readonly Vector3[] _directions = new Vector3[Sectors + 1];
    private readonly float[] _flashes = new float[Sectors], _heights = new float[Sectors + 1];
    private readonly float[] _surface = new float[Sectors + 1];
    private int _projectSector = Sectors;

    internal StillEdgePerimeter(Transform owner)
    {
        _object = new GameObject("MT_StillEdgePerimeter");
        _object.transform.SetParent(owner, false);
        _mesh = new Mesh { name = "MT_StillEdgeWaterEdge" };
        _mesh.MarkDynamic();

        // Three quads join neighbouring bands between each pair of spokes, each quad using two
        // triangles (six indices). That gives 18 indices per sector and 1152 in total.
        int[] triangles = new int[Sectors * 3 * 6];
        for (int sector = 0; sector <= Sectors; sector++)
        {
            float theta = sector * Mathf.PI * 2f / Sectors;
            _directions[sector] = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
            if (sector == Sectors)
                continue;
            for (int band = 0; band < Stride - 1; band++)
            {
                // Vertex index is sector * Stride + band, so b is the same band on the next spoke.
                int a = sector * Stride + band, b = a + Stride;
                int o = sector * 18 + band * 6;
                triangles[o] = a;       triangles[o + 1] = b;       triangles[o + 2] = a + 1;
                triangles[o + 3] = a + 1; triangles[o + 4] = b;     triangles[o + 5] = b + 1;
            }
        }
        _mesh.vertices = _vertices;
        _mesh.colors = _colors;
        _mesh.triangles = triangles;
        _object.AddComponent<MeshFilter>().sharedMesh = _mesh;
        Renderer renderer = _object.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Material();
        // Without the shader no material exists, and the renderer is left off rather than drawing
        // with none.
        renderer.enabled = renderer.sharedMaterial != null;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    private static Material? Material()
    {
        if (_material != null)
            return _material;
        Shader? shader = Presentation.SwordVisualResources.FindShader("Sprites/Default");
        if (shader == null)
            return null;
        _material = Presentation.SwordVisualResources.Counted(new Material(shader));
        _material.hideFlags = HideFlags.HideAndDontSave;
        return _material;
    }

    internal void Place(Vector3 center, float radius)
    {
        _radius = radius;
        _sampleCenter = center;
        for (int sector = 0; sector < Sectors; sector++)
        {
            SampleGround(sector);
            _flashes[sector] = 0f;
        }
        // Copies sector 0 onto the seam spoke so the closing quad matches.
        _heights[Sectors] = _heights[0];
        _surface[Sectors] = _surface[0];
        // Marks the ground projection as complete, so Draw only starts a new pass once the owner
        // moves.
        _projectSector = Sectors;
    }

    private void SampleGround(int sector)
    {
        // The ray starts 3 m above the ring point and reaches 6 m down, so ground within 3 m above
        // or below the sample centre is found.
        Vector3 ray = _sampleCenter + _directions[sector] * _radius + Vector3.up * 3f;
        bool hit = Physics.Raycast(ray, Vector3.down, out RaycastHit landing,
            6f, GroundMask, QueryTriggerInteraction.Ignore);
        // Heights are stored relative to the sample centre, lifted 0.045 m to avoid z-fighting. A
        // miss sets the surface to 0, which makes that spoke fully transparent in Draw.
        _heights[sector] = hit ? landing.point.y + 0.045f - _sampleCenter.y : 0f;
        _surface[sector] = hit ? 1f : 0f;
    }

    internal void Counter(Vector3 target)
    {
        // The direction is flattened so that the target's height does not change which sectors
        // face it.
        Vector3 direction = target - _object.transform.parent.position;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f)
            return;
        direction.Normalize();
        for (int sector = 0; sector < Sectors; sector++)
        {
            float facing = Vector3.Dot(_directions[sector], direction);
            // Sectors within roughly 28 degrees of the target (dot above 0.88) light up, ramping
            // to full at dead centre; about five sectors on each side. Max keeps a stronger flash
            // that is still decaying.
            _flashes[sector] = Mathf.Max(_flashes[sector], Mathf.InverseLerp(0.88f, 1f, facing));
        }
    }

    internal void Draw(float visibility, float remaining, float dt)
    {
        Transform owner = _object.transform.parent;
        Vector3 center = owner.position;
        // A new ground pass starts only when no pass is running and the owner has moved more than
        // 0.35 m since the last sample centre.
        if (_projectSector == Sectors && (center - _sampleCenter).sqrMagnitude > 0.35f * 0.35f)
        {
            _sampleCenter = center;
            _projectSector = 0;
        }
        // Each frame samples at most eight sectors, so a full pass over 64 sectors takes eight
        // frames.
        int projectEnd = Mathf.Min(Sectors, _projectSector + 8);
        while (_projectSector < projectEnd)
            SampleGround(_projectSector++);
        _heights[Sectors] = _heights[0];
        _surface[Sectors] = _surface[0];

        // The mesh object is parented with an identity local transform, so owner-local space is
        // the mesh's own space.
        Matrix4x4 inverse = owner.worldToLocalMatrix;
        // The outer two bands are transparent and the inner two carry color, giving a 0.18 m wide
        // strip with soft edges.
        float[] offsets = { -0.09f, -0.018f, 0.018f, 0.09f };
        for (int sector = 0; sector <= Sectors; sector++)
        {
            int sample = sector % Sectors;
            float flash = _flashes[sample];
            // During the last 3 s every fourth sector fades out early, turning the ring into a
            // broken one; at 1.5 s left those sectors are at half alpha. The whole ring then fades
            // over the final 0.5 s.
            float phase = remaining < 3f && sample % 4 == 0
                ? Mathf.Clamp01(remaining / 3f) : 1f;
            float alpha = visibility * Mathf.Clamp01(remaining / 0.5f) * phase
                * _surface[sector];
            // A sine wave that travels around the ring over time varies the inner alpha by up to
            // ±0.06.
            float shimmer = Mathf.Sin(sector * 0.5f - Time.time * 1.4f) * 0.06f;
            for (int band = 0; band < Stride; band++)
            {
                float radial = offsets[band];
                Vector3 world = center + _directions[sector] * (_radius + radial);
                world.y = center.y + _heights[sector];
                _vertices[sector * Stride + band] = inverse.MultiplyPoint3x4(world);
                Color color = band == 0 || band == 3
                    ? new Color(0.16f, 0.52f, 0.72f, 0f)
                    : Color.Lerp(new Color(0.35f, 0.7f, 0.85f, 0.62f + shimmer),
                        new Color(0.88f, 0.96f, 1f, 0.95f), flash);
                color.a *= alpha;
                _colors[sector * Stride + band] = color;
            }
        }
        for (int sector = 0; sector < Sectors; sector++)
            _flashes[sector] = Mathf.Max(0f, _flashes[sector] - dt * 3.8f);
        _mesh.vertices = _vertices;
        _mesh.colors = _colors;
        _mesh.RecalculateBounds();
    }

    public void Dispose()
    {
        // Only this instance's mesh and object are destroyed; the static shared material is kept.
        UnityEngine.Object.Destroy(_mesh);
        UnityEngine.Object.Destroy(_object);
    }
}
