/*
 * Builds a Unity Mesh from an embedded Wavefront OBJ text resource. LoadMesh collects positions,
 * normals and UVs into pools. It turns each distinct face corner into one mesh vertex through a
 * lookup dictionary and fan-triangulates faces into one submesh per usemtl group. The returned
 * material names line up index for index with the submeshes. X is negated on positions and normals
 * and triangle winding is reversed, converting OBJ's right-handed data to Unity's left-handed
 * space. ParseIndex maps 1-based or negative OBJ indices into those pools.
 */
namespace PRIRONOR.Visuals;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>Reads self-contained OBJ sculptures without requiring an external mesh/material library.</summary>
internal static class EmbeddedObjGeometry
{
    /// <summary>
    /// Returns -1 for unparsable, zero or out-of-range input. With count 10, "3" gives 2, "-1"
    /// gives 9 (the last entry), and "11" and "-11" both give -1.
    /// </summary>
    private static int ParseIndex(string s, int count)
    {
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i == 0) return -1;
        int index = i > 0 ? i - 1 : count + i;
        return index >= 0 && index < count ? index : -1;
    }

    /// <summary>
    /// Returns null when the resource is missing or no face added a vertex; materials is always
    /// assigned, even in that case.
    /// </summary>
    internal static Mesh? LoadMesh(Assembly dll, string modelName, out List<string> materials)
    {
        materials = new List<string>();
        using var input = PRIRONOR.Embedded.AnyResources.Open(dll, $"Models/{modelName}.obj");
        if (input is null) return null;
        using var reader = new StreamReader(input);
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var meshVertices = new List<Vector3>();
        var meshNormals = new List<Vector3>();
        var meshUVs = new List<Vector2>();
        var submeshes = new List<List<int>>();
        // Stays null until the first usemtl or face; faces that come before any usemtl go into a
        // submesh named default.
        List<int>? current = null;
        // Keyed by the packed position/UV/normal index triple, so corners that share all three
        // indices reuse one vertex.
        var remap = new Dictionary<long, int>();
        var culture = CultureInfo.InvariantCulture;

        string? raw;
        while ((raw = reader.ReadLine()) != null)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A null separator array splits on any whitespace.
            var parts = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            switch (parts[0])
            {
                case "v":
                    // Mirror Blender sculpture X so the in-game model matches Blender exactly.
                    positions.Add(new Vector3(-float.Parse(parts[1], culture), float.Parse(parts[2], culture), float.Parse(parts[3], culture)));
                    break;
                case "vn":
                    normals.Add(new Vector3(-float.Parse(parts[1], culture), float.Parse(parts[2], culture), float.Parse(parts[3], culture)));
                    break;
                case "vt":
                    uvs.Add(new Vector2(float.Parse(parts[1], culture), float.Parse(parts[2], culture)));
                    break;
                case "usemtl":
                    materials.Add(parts.Length > 1 ? parts[1] : "default");
                    current = new List<int>();
                    submeshes.Add(current);
                    break;
                case "f":
                    if (current is null)
                    {
                        materials.Add("default");
                        current = new List<int>();
                        submeshes.Add(current);
                    }
                    var face = new List<int>();
                    for (int i = 1; i < parts.Length; ++i)
                    {
                        // Corners take the forms v, v/vt, v//vn or v/vt/vn; an empty or absent
                        // field becomes -1.
                        var fields = parts[i].Split('/');
                        int p = ParseIndex(fields[0], positions.Count);
                        int t = fields.Length > 1 && fields[1].Length > 0 ? ParseIndex(fields[1], uvs.Count) : -1;
                        int n = fields.Length > 2 && fields[2].Length > 0 ? ParseIndex(fields[2], normals.Count) : -1;
                        // Each index is shifted up by one so that -1 packs as 0. The position goes
                        // in bits 40 and up, the UV in bits 20-39 and the normal in the low bits.
                        // Example: p=2, t=-1, n=4 packs as (3<<40)|5.
                        long key = ((long)(p + 1) << 40) | ((long)(t + 1) << 20) | (uint)(n + 1);
                        if (!remap.TryGetValue(key, out int mapped))
                        {
                            mapped = meshVertices.Count;
                            // A missing reference falls back to the origin, a zero UV or an up
                            // normal instead of dropping the face.
                            meshVertices.Add(p >= 0 && p < positions.Count ? positions[p] : Vector3.zero);
                            meshUVs.Add(t >= 0 && t < uvs.Count ? uvs[t] : Vector2.zero);
                            meshNormals.Add(n >= 0 && n < normals.Count ? normals[n] : Vector3.up);
                            remap[key] = mapped;
                        }
                        face.Add(mapped);
                    }
                    // Reverse each fan triangle to flip the OBJ winding for Unity.
                    for (int i = 1; i + 1 < face.Count; ++i)
                    {
                        // A quad a,b,c,d yields the triangles (a,c,b) and (a,d,c); a face with
                        // fewer than three corners adds nothing.
                        current.Add(face[0]);
                        current.Add(face[i + 1]);
                        current.Add(face[i]);
                    }
                    break;
            }
        }

        if (meshVertices.Count == 0) return null;
        var mesh = new Mesh { name = modelName };
        // 16-bit indices can address at most 65535 vertices, so larger meshes switch to 32-bit
        // indices before the vertices are set.
        if (meshVertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(meshVertices);
        mesh.SetNormals(meshNormals);
        mesh.SetUVs(0, meshUVs);
        // The submesh count has to be set before SetTriangles can address each submesh index.
        mesh.subMeshCount = submeshes.Count;
        for (int i = 0; i < submeshes.Count; ++i) mesh.SetTriangles(submeshes[i], i);
        mesh.RecalculateBounds();
        return mesh;
    }
}
