/*
 * Makes a standalone mesh and material for a travelling cut. Capture copies them from the first
 * usable trail on the actor's equipped weapon; Fallback generates a tapered crescent instead.
 * Capture re-centres the trail's vertices on its bounds and rotates them with the inverse of the
 * launch direction's look rotation. It then scales them so the largest side of the bounds equals
 * the requested width, and the material takes the trail's shader and properties. The lists are
 * reused across calls, WriteMesh loads them into the single Mesh, and Dispose destroys the mesh
 * and the material.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Weapons.UI;
namespace PRIRONOR.Weapons.Presentation;

/// <summary>
/// Copies the equipped weapon's native trail mesh and material into a
/// standalone mesh, turned into the launch direction's frame so it can be
/// carried down the path.
/// </summary>
internal sealed class SwordNativeWaveShape : IDisposable
{
    /// <summary>
    /// The trail's mesh and object are read from private fields by reflection.
    /// </summary>
    private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Mesh> NativeMesh =
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Mesh>("m_trailMesh");
    private static readonly AccessTools.FieldRef<MeleeWeaponTrail, GameObject> NativeObject =
        AccessTools.FieldRefAccess<MeleeWeaponTrail, GameObject>("m_trailObject");

    internal Material Material { get; }
    private readonly List<MeleeWeaponTrail> _trails = new(8);
    /// <summary>
    /// Capacities match the limits Capture accepts: 4096 vertices and 12288 indices.
    /// </summary>
    private readonly List<Vector3> _vertices = new(4096);
    private readonly List<Vector2> _uv = new(4096);
    private readonly List<Color> _colors = new(4096);
    private readonly List<int> _triangles = new(12288);
    internal readonly Mesh Mesh = new() { name = "MT_TravellingVanillaCut" };

    internal SwordNativeWaveShape() =>
        Material = SwordVisualResources.Counted(new Material(SwordVisualResources.Line));

    /// <summary>Copy whichever blade the actor is holding right now.</summary>
    internal bool Capture(Humanoid actor, Vector3 direction, float width)
    {
        // Returns false without touching the mesh when no weapon root is found.
        GameObject root = PreparedWeaponVisual.EquippedWeaponRoot(actor);
        if (root == null) return false;
        _trails.Clear();
        root.GetComponentsInChildren(includeInactive: true, _trails);
        for (int trailIndex = 0; trailIndex < _trails.Count; trailIndex++)
        {
            Mesh mesh = NativeMesh(_trails[trailIndex]);
            // Skips a trail whose mesh is missing, has fewer than 6 or more than 4096 vertices,
            // has no submesh, holds more than 12288 indices in submesh 0, or has a bounds diagonal
            // under 0.2 m.
            if (mesh == null || mesh.vertexCount < 6 || mesh.vertexCount > 4096 ||
                mesh.subMeshCount == 0 || mesh.GetIndexCount(0) > 12288 ||
                mesh.bounds.size.sqrMagnitude < 0.04f)
                continue;
            GameObject nativeObject = NativeObject(_trails[trailIndex]);
            MeshRenderer renderer = nativeObject != null ? nativeObject.GetComponent<MeshRenderer>() : null;
            if (renderer == null || renderer.sharedMaterial == null) continue;
            mesh.GetVertices(_vertices);
            mesh.GetUVs(0, _uv);
            // When the trail has no colours, the counts differ and WriteMesh leaves colours unset.
            mesh.GetColors(_colors);
            mesh.GetTriangles(_triangles, 0);
            Vector3 center = mesh.bounds.center;
            float span = Mathf.Max(mesh.bounds.size.x,
                Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z));
            // The inverse rotation maps the launch direction onto local +Z. With a span of 1.6 and
            // width 0.8, vertices scale by 0.5. The span is floored at 0.2.
            Quaternion inverse = Quaternion.Inverse(Quaternion.LookRotation(direction, Vector3.up));
            for (int vertexIndex = 0; vertexIndex < _vertices.Count; vertexIndex++)
                _vertices[vertexIndex] = inverse * (_vertices[vertexIndex] - center) *
                    (width / Mathf.Max(0.2f, span));
            WriteMesh();
            Material.shader = renderer.sharedMaterial.shader;
            Material.CopyPropertiesFromMaterial(renderer.sharedMaterial);
            // The first usable trail wins.
            return true;
        }
        return false;
    }

    /// <summary>A built crescent for when no native trail mesh can be captured.</summary>
    internal void Fallback(float width, bool moon)
    {
        // Builds 40 vertex pairs. The outer edge sweeps ±1.3 rad over an oval 0.32·width wide and
        // 0.5·width tall. The inner edge is pulled in by up to 0.16·width at the middle. Outer
        // alpha follows the taper, and inner alpha is a fifth of it.
        _vertices.Clear(); _uv.Clear(); _colors.Clear(); _triangles.Clear();
        // A curved, tapering silhouette like the native arc.
        for (int index = 0; index < 40; index++)
        {
            float progress = index / 39f;
            float angle = Mathf.Lerp(-1.3f, 1.3f, progress);
            float taper = Mathf.Sin(progress * Mathf.PI);
            Vector3 local = new(Mathf.Cos(angle) * width * 0.32f,
                Mathf.Sin(angle) * width * 0.5f, 0f);
            // The moon cut is tilted the other way.
            Quaternion rot = Quaternion.Euler(0f, 0f, moon ? 75f : -25f);
            _vertices.Add(rot * local);
            _vertices.Add(rot * (local - Vector3.right * (width * 0.16f * taper)));
            _uv.Add(new(progress, 0f)); _uv.Add(new(progress, 1f));
            _colors.Add(new(1f, 1f, 1f, taper)); _colors.Add(new(1f, 1f, 1f, taper * 0.2f));
            if (index == 39) continue;
            int point = index * 2;
            // Two triangles join each pair to the next one. The last pair starts none.
            _triangles.Add(point); _triangles.Add(point + 2); _triangles.Add(point + 1);
            _triangles.Add(point + 1); _triangles.Add(point + 2); _triangles.Add(point + 3);
        }
        WriteMesh(); Material.shader = SwordVisualResources.Line.shader;
        Material.CopyPropertiesFromMaterial(SwordVisualResources.Line);
    }

    private void WriteMesh()
    {
        Mesh.Clear();
        Mesh.SetVertices(_vertices); Mesh.SetUVs(0, _uv);
        // Colours are set only when there is exactly one per vertex.
        if (_colors.Count == _vertices.Count) Mesh.SetColors(_colors);
        Mesh.SetTriangles(_triangles, 0); Mesh.RecalculateBounds();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Mesh);
        UnityEngine.Object.Destroy(Material);
    }
}
