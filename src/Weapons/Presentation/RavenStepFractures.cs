/*
 * Draws twelve jagged shard quads along a caller-supplied path as one dynamic mesh under the given
 * parent. The constructor builds fixed triangle indices once. Draw then rewrites only vertex
 * positions and normals on each call, tinting the shards and shrinking them by age. Clear hides
 * the renderer until the next Draw, and Dispose releases the mesh and the material created here.
 */
using System;
using PRIRONOR.Visuals;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class RavenStepFractures : IDisposable
    {
        private const int Count = 12;
        private readonly Mesh _mesh;
        private readonly MeshRenderer _renderer;
        private readonly Material _material;
        private readonly Vector3[] _vertices = new Vector3[Count * 4];
        private readonly Vector3[] _normals = new Vector3[Count * 4];
        internal RavenStepFractures(Transform parent)
        {
            GameObject g = new("MT_RavenTimeFractures");
            g.transform.SetParent(parent, false);
            _mesh = new() { name = "MT_RavenFractureMesh" };
            _mesh.MarkDynamic();
            g.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = g.AddComponent<MeshRenderer>();
            // If no material comes back, the renderer is left without one and Draw returns early,
            // so the shards never show.
            _material = SwordVisualResources.Counted(
                GhostSilhouette.Create(new Color(0.6f, 0.3f, 0.9f, 0.35f)));
            if (_material != null)
            {
                if (_material.HasProperty("_Strength")) _material.SetFloat("_Strength", 0.035f);
                if (_material.HasProperty("_Ripple")) _material.SetFloat("_Ripple", 0.018f);
                _renderer.sharedMaterial = _material;
            }
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            int[] triangles = new int[Count * 6];
            for (int i = 0; i < Count; i++)
            {
                // Quad i owns vertices 4i to 4i+3, split into triangles (v, v+1, v+2) and (v, v+2,
                // v+3); Draw writes the corners in that same order.
                int v = i * 4;
                int t = i * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }
            // Vertices are assigned before triangles because Unity needs the vertices to exist
            // before triangles can index them.
            _mesh.vertices = _vertices;
            _mesh.triangles = triangles;
            Clear();
        }
        internal void Draw(Vector3[] path, float age, int seed, Vector3 right, Vector3 up)
        {
            if (_material == null) return;
            _renderer.enabled = true;
            // Tint alpha falls linearly from 0.30 to 0 over the trail lifetime; at age 0.9 of 1.8
            // it is 0.15.
            GhostSilhouette.SetTint(_material,
                new Color(0.65f, 0.35f, 1f, 0.30f * Mathf.Clamp01(1f - age / RavenStepTrailRules.Lifetime)));
            // The cross product of camera right and up is the view direction, so negating it turns
            // the shard normals toward the viewer.
            Vector3 normal = -Vector3.Cross(right, up);
            for (int i = 0; i < Count; i++)
            {
                // Spreads the shards over the inner path: on a 41-point path, shard 0 sits on
                // point 2 and shard 11 on point 2 + 11*37/12 = 35, away from both ends.
                int segment = 2 + (i * (path.Length - 4) / Count);
                float alpha = RavenStepTrailRules.FragmentAlpha(age, seed, i + 90);
                Vector3 center = path[segment] + up *
                    (RavenStepTrailRules.Noise(seed, i + 50) * 0.3f);
                // Size scales with the fragment alpha, so each shard shrinks to a point as its
                // segment fades out.
                Vector3 halfWidth = (right + up * RavenStepTrailRules.Noise(seed, i + 60)) * (0.18f * alpha);
                Vector3 halfHeight = up * ((0.3f + 0.35f * Mathf.Abs(RavenStepTrailRules.Noise(seed, i + 40))) * alpha);
                int v = i * 4;
                _vertices[v] = center - halfWidth - halfHeight;
                _vertices[v + 1] = center - halfWidth * 0.4f + halfHeight;
                _vertices[v + 2] = center + halfWidth;
                _vertices[v + 3] = center + halfWidth * 0.5f - halfHeight;
                for (int j = 0; j < 4; j++) _normals[v + j] = normal;
            }
            _mesh.vertices = _vertices;
            _mesh.normals = _normals;
            _mesh.RecalculateBounds();
        }
        internal void Clear() => _renderer.enabled = false;
        public void Dispose()
        {
            UnityEngine.Object.Destroy(_mesh);
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }
    }
}
