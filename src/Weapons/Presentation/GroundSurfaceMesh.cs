using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// A finite terrain-conforming mesh. Cells without measured support, or
    /// spanning a steep step, are left out, so the actual terrain gap stays open.
    /// </summary>
    internal static class GroundSurfaceMesh
    {
        private const float Spacing = 1.1f;
        private const float Offset = 0.045f;

        private static readonly RaycastHit[] Hits = new RaycastHit[12];

        internal static Mesh Build(Vector3 center, float size, string name)
        {
            // The grid has 4 to 28 cells per side; for example size 10 gives ceil(10 / 1.1) = 10
            // cells, and the spacing becomes exactly 1.0.
            int cells = Mathf.Clamp(Mathf.CeilToInt(size / Spacing), 4, 28);
            int side = cells + 1;
            int count = side * side;
            float spacing = size / cells;
            Vector3[] vertices = new Vector3[count];
            Vector3[] normals = new Vector3[count];
            Vector2[] uv = new Vector2[count];
            bool[] valid = new bool[count];
            List<int> triangles = new List<int>(cells * cells * 6);
            Vector3 sampledPoint, sampledNormal;
            // With no ground under the centre there is no plane to guess from, so no mesh is
            // built.
            if (!Probe(center, out sampledPoint, out sampledNormal)) return null;
            for (int z = 0; z <= cells; z++)
            {
                for (int x = 0; x <= cells; x++)
                {
                    int id = z * side + x;
                    float localX = x * spacing - size * 0.5f;
                    float localZ = z * spacing - size * 0.5f;
                    // Probe each vertex around the height predicted by the
                    // plane sampled at the center, so sloped ground is found
                    // close to where it is expected.
                    float guessedY = sampledPoint.y
                        - (sampledNormal.x * localX + sampledNormal.z * localZ)
                        / Mathf.Max(0.3f, sampledNormal.y);
                    Vector3 expected = center + new Vector3(localX, guessedY - center.y, localZ);
                    Vector3 point, normal;
                    valid[id] = Probe(expected, out point, out normal);
                    // Vertices are relative to the centre and raised 4.5 cm along the normal to
                    // avoid z-fighting; failed probes still fill the slot, but AddTriangle leaves
                    // them out.
                    vertices[id] = point + normal * Offset - center;
                    normals[id] = normal;
                    uv[id] = new Vector2((float)x / cells, (float)z / cells);
                }
            }
            for (int z = 0; z < cells; z++)
            {
                for (int x = 0; x < cells; x++)
                {
                    int a = z * side + x;
                    AddTriangle(a, a + side, a + 1, valid, vertices, triangles);
                    AddTriangle(a + 1, a + side, a + side + 1, valid, vertices, triangles);
                }
            }
            if (triangles.Count == 0) return null;
            Mesh mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static bool Probe(Vector3 expected, out Vector3 point, out Vector3 normal)
        {
            point = expected; normal = Vector3.up;
            // The ray starts 4 above and runs 8 down, so only ground within 4 of the expected
            // height is found.
            int count = Physics.RaycastNonAlloc(expected + Vector3.up * 4f, Vector3.down, Hits,
                8f, SwordVisualResources.Obstacles, QueryTriggerInteraction.Ignore);
            // A full hit buffer may have dropped the real ground, so the
            // sample counts as unsupported.
            if (count >= Hits.Length) return false;
            float bestVertical = float.MaxValue;
            bool found = false;
            for (var i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                // Hits steeper than MinimumUp, such as walls, are not ground; among the rest, the
                // one nearest the expected height wins.
                if (hit.normal.y < GroundSurfaceRules.MinimumUp) continue;
                float vertical = Mathf.Abs(hit.point.y - expected.y);
                if (vertical >= bestVertical) continue;
                bestVertical = vertical; point = hit.point; normal = hit.normal; found = true;
            }
            return found;
        }

        private static bool Connected(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            return GroundSurfaceRules.CanConnect(b.y - a.y, dx * dx + dz * dz);
        }

        private static void AddTriangle(int a, int b, int c, bool[] valid, Vector3[] points, List<int> output)
        {
            if (!valid[a] || !valid[b] || !valid[c]) return;
            // On top of a crate the surrounding mesh no longer has a continuous
            // support. Leave the actual gap open rather than stretching between a
            // crate edge and the floor.
            if (!Connected(points[a], points[b]) || !Connected(points[b], points[c]) || !Connected(points[c], points[a])) return;
            output.Add(a); output.Add(b); output.Add(c);
        }
    }

    internal static class GroundSurfaceRules
    {
        internal const float MinimumUp = 0.65f;

        internal static bool CanConnect(float rise, float horizontalSquared)
        {
            // NaN or unmeasured support must never create a bridge across space
            if (float.IsNaN(rise) || float.IsInfinity(rise) ||
                float.IsNaN(horizontalSquared) || float.IsInfinity(horizontalSquared) ||
                horizontalSquared <= 0f)
                return false;
            // A step is allowed when it rises no more than 0.9 times its horizontal run plus 5 cm;
            // across 1.0 m, rises up to 0.95 connect.
            return System.Math.Abs(rise)
                <= System.Math.Sqrt(horizontalSquared) * 0.9f + 0.05f;
        }
    }
}
