/*
 * Reads an embedded Wavefront OBJ resource and converts it into a Unity Mesh. Positions, normals
 * and UVs are collected first. Each face corner is then turned into a vertex, and corners with
 * identical index triples share one vertex. Every usemtl line starts a new submesh and adds its
 * name to the materials list, so the list order matches the submesh indices. Returns null when the
 * resource is missing or no faces produced vertices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    internal static class ObjMeshLoader
    {
        /// <summary>
        /// Converts an OBJ index to a zero-based one. Positive indices are 1-based, and negative
        /// ones count back from the number of entries read so far. With count 10, "3" gives 2 and
        /// "-1" gives 9, while "0", "11" or unparsable text give -1.
        /// </summary>
        static int ParseIndex(string value, int count)
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index == 0)
            {
                return -1;
            }
            int resolved = index > 0 ? index - 1 : count + index;
            return resolved >= 0 && resolved < count ? resolved : -1;
        }

        internal static Mesh LoadMesh(Assembly dll, string modelName, out List<string> materials)
        {
            materials = new List<string>();
            // When the resource is missing, returns null with an empty material list; the using
            // blocks dispose the stream and reader on every exit.
            using (Stream stream = PRIRONOR.Embedded.EmbeddedResources.Open(dll, "Models/" + modelName + ".obj"))
            {
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    List<Vector3> sourcePositions = new List<Vector3>();
                    List<Vector3> sourceNormals = new List<Vector3>();
                    List<Vector2> sourceUvs = new List<Vector2>();
                    List<Vector3> positions = new List<Vector3>();
                    List<Vector3> normals = new List<Vector3>();
                    List<Vector2> uvs = new List<Vector2>();
                    List<List<int>> submeshes = new List<List<int>>();
                    List<int> currentSubmesh = null;
                    // Maps a packed position/uv/normal index triple to the output vertex already
                    // made for it.
                    Dictionary<long, int> vertices = new Dictionary<long, int>();

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == '#')
                        {
                            continue;
                        }

                        // Splits on any whitespace; keywords other than v, vn, vt, usemtl and f
                        // are skipped.
                        string[] parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 0)
                        {
                            continue;
                        }

                        if (parts[0] == "v")
                        {
                            sourcePositions.Add(new Vector3(
                                -float.Parse(parts[1], CultureInfo.InvariantCulture),
                                float.Parse(parts[2], CultureInfo.InvariantCulture),
                                float.Parse(parts[3], CultureInfo.InvariantCulture)));
                        }
                        else if (parts[0] == "vn")
                        {
                            // Normals get the same X negation as positions, so shading matches the
                            // mirrored geometry.
                            sourceNormals.Add(new Vector3(
                                -float.Parse(parts[1], CultureInfo.InvariantCulture),
                                float.Parse(parts[2], CultureInfo.InvariantCulture),
                                float.Parse(parts[3], CultureInfo.InvariantCulture)));
                        }
                        else if (parts[0] == "vt")
                        {
                            // Only u and v are read; any third coordinate is ignored and V is not
                            // flipped.
                            sourceUvs.Add(new Vector2(
                                float.Parse(parts[1], CultureInfo.InvariantCulture),
                                float.Parse(parts[2], CultureInfo.InvariantCulture)));
                        }
                        else if (parts[0] == "usemtl")
                        {
                            // Opens a new submesh even when a material name repeats, so
                            // materials[i] always names submesh i, and a name can appear more than
                            // once.
                            materials.Add(parts.Length > 1 ? parts[1] : "default");
                            currentSubmesh = new List<int>();
                            submeshes.Add(currentSubmesh);
                        }
                        else if (parts[0] == "f")
                        {
                            // Faces that come before any usemtl go into a submesh named default.
                            if (currentSubmesh == null)
                            {
                                materials.Add("default");
                                currentSubmesh = new List<int>();
                                submeshes.Add(currentSubmesh);
                            }

                            List<int> polygon = new List<int>();
                            for (int i = 1; i < parts.Length; ++i)
                            {
                                string[] indices = parts[i].Split('/');
                                int position = ParseIndex(indices[0], sourcePositions.Count);
                                // Empty slots, as in 1//3, count as missing and become -1.
                                int uv = indices.Length > 1 && indices[1].Length > 0 ? ParseIndex(indices[1], sourceUvs.Count) : -1;
                                int normal = indices.Length > 2 && indices[2].Length > 0 ? ParseIndex(indices[2], sourceNormals.Count) : -1;
                                // Packs each index plus one into 20-bit fields: normal in bits 0
                                // to 19, uv in 20 to 39 and position above them, so a missing
                                // index stores 0. For example, position 4 with no uv and normal 2
                                // gives (5 << 40) | 3. Keys stay distinct while uv and normal
                                // indices are below 1,048,575.
                                long key = ((long)(position + 1) << 40) | ((long)(uv + 1) << 20) | (normal + 1);
                                if (!vertices.TryGetValue(key, out int vertex))
                                {
                                    vertex = positions.Count;
                                    // Indices that cannot be resolved fall back to the origin, a
                                    // zero UV and an up normal.
                                    positions.Add(position >= 0 && position < sourcePositions.Count ? sourcePositions[position] : Vector3.zero);
                                    uvs.Add(uv >= 0 && uv < sourceUvs.Count ? sourceUvs[uv] : Vector2.zero);
                                    normals.Add(normal >= 0 && normal < sourceNormals.Count ? sourceNormals[normal] : Vector3.up);
                                    vertices[key] = vertex;
                                }
                                polygon.Add(vertex);
                            }

                            // X is mirrored above, so the fan winding is reversed.
                            for (int i = 1; i + 1 < polygon.Count; ++i)
                            {
                                // Fans out from the first corner, so n corners give n-2 triangles;
                                // a quad a,b,c,d becomes (a,c,b) and (a,d,c). Faces with fewer
                                // than three corners add nothing.
                                currentSubmesh.Add(polygon[0]);
                                currentSubmesh.Add(polygon[i + 1]);
                                currentSubmesh.Add(polygon[i]);
                            }
                        }
                    }

                    // A file without faces has no vertices here and returns null, even when it
                    // lists positions.
                    if (positions.Count == 0)
                    {
                        return null;
                    }

                    Mesh mesh = new Mesh { name = modelName };
                    // Above 65535 vertices a 16-bit index cannot address them all, so the mesh
                    // switches to 32-bit indices.
                    if (positions.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.SetVertices(positions);
                    // Normals come from the file or from the up fallback; only the bounds are
                    // recalculated.
                    mesh.SetNormals(normals);
                    mesh.SetUVs(0, uvs);
                    mesh.subMeshCount = submeshes.Count;
                    for (int i = 0; i < submeshes.Count; ++i)
                    {
                        mesh.SetTriangles(submeshes[i], i);
                    }
                    mesh.RecalculateBounds();
                    return mesh;
                }
            }
        }
    }
}
