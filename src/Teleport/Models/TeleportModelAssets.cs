/*
 * Loads the circle and scroll models from embedded OBJ, MTL and image resources and caches each by
 * name. LoadAtRegistration parses the OBJ into one submesh per usemtl group. Except on a headless
 * server, it then reads the MTL's map_Kd entries, loads each texture once per model and builds one
 * material per group. The materials copy the vanilla Club's material, or use the Standard shader
 * when that is unavailable. TryRetain and Release keep a reference count, and the last Release
 * drops the cache entry and destroys the model's mesh, materials and textures. A failure during
 * loading destroys whatever was created and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Teleport.Models;

internal static class TeleportModelAssets
{
    /// <summary>
    /// Capacity 2 matches the two model names LoadAtRegistration accepts.
    /// </summary>
    private static readonly Dictionary<string, Model> Cache = new Dictionary<string, Model>(2);
    private static readonly Assembly ResourceAssembly = typeof(TeleportModelAssets).Assembly;

    internal static Model LoadAtRegistration(string name)
    {
        // Any other name returns null without touching resources.
        if ((name != "circulo_teletransporte" && name != "pergamino_teletransporte"))
            return null;
        // Repeated registrations share one Mesh and one material array.
        if (Cache.TryGetValue(name, out Model cached))
            return cached;
        Model model = new Model();
        try
        {
            model.Mesh = LoadMesh(ResourceAssembly, name, out List<string> names);
            // Mesh is null when the .obj resource is absent and has no vertices when no face
            // parsed.
            if (model.Mesh == null || model.Mesh.vertexCount == 0)
                throw new InvalidDataException("Missing or empty Models/" + name + ".obj");
            // Headless servers keep the empty material array and load no textures.
            if (!GUIManager.IsHeadless())
                model.Materials = BuildMaterials(name, names, model);
            // Caching is the last step, so a model that failed to load is never cached.
            Cache.Add(name, model);
            return model;
        }
        catch
        {
            // Frees partial results: the mesh, materials and textures are already attached to
            // model by the time any later step throws.
            Destroy(model);
            throw;
        }
    }

    internal static bool TryRetain(string name)
    {
        // Loading leaves References at 0; only this call raises it, and each success should be
        // paired with one Release.
        if (!Cache.TryGetValue(name, out Model model))
            return false;
        model.References++;
        return true;
    }

    internal static void Release(string name)
    {
        // Unknown names and counts already at zero are ignored. For example, References 2 drops to
        // 1 and stays cached, then to 0 and the model is removed and destroyed.
        if (!Cache.TryGetValue(name, out Model model) || model.References <= 0)
            return;
        if (--model.References > 0)
            return;
        Cache.Remove(name);
        Destroy(model);
    }

    private static void Destroy(Model model)
    {
        // On headless servers Materials is the empty array and Textures is empty, so only the mesh
        // is freed.
        for (int i = 0; i < model.Materials.Length; i++)
        {
            if (model.Materials[i] != null)
                UnityEngine.Object.Destroy(model.Materials[i]);
        }
        foreach (Texture2D texture in model.Textures.Values)
        {
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }
        model.Textures.Clear();
        if (model.Mesh != null)
            UnityEngine.Object.Destroy(model.Mesh);
    }

    /// <summary>
    /// Holds the mesh, the materials in submesh order, the textures keyed by file name and the user
    /// count.
    /// </summary>
    internal sealed class Model
    {
        internal Mesh Mesh;
        internal Material[] Materials = Array.Empty<Material>();
        internal readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        internal int References;
    }

    private static Material[] BuildMaterials(string name, List<string> names, Model model)
    {
        Dictionary<string, string> mtl = ReadMtl(name);
        // The Club's first MeshRenderer, including inactive children, provides a template material
        // so the models use the game's own shader.
        GameObject template = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("Club") : null;
        MeshRenderer templateRenderer = template != null ? template.GetComponentInChildren<MeshRenderer>(true) : null;
        Material source = templateRenderer != null ? templateRenderer.sharedMaterial : null;
        Shader fallback = source == null ? Shader.Find("Standard") : null;
        if (source == null && fallback == null)
            throw new InvalidOperationException("No teleport model material shader is available.");
        // The array is stored on the model before the loop, so materials made before a later throw
        // can still be destroyed.
        model.Materials = new Material[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            // Every usemtl name, including the "default" group made for faces before any usemtl,
            // needs a map_Kd entry in the MTL file.
            if (!mtl.TryGetValue(names[i], out string textureFile))
                throw new InvalidDataException("Missing map_Kd for " + name + "/" + names[i]);
            Texture2D texture = LoadTexture(textureFile, model);
            Material material = source != null ? new Material(source) : new Material(fallback);
            model.Materials[i] = material;
            material.name = "MT_Teleport_" + names[i];
            if (material.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", texture);
            // Clearing the bump map stops the copied template material from applying its normal
            // map to the new texture; a white color leaves the texture untinted.
            if (material.HasProperty("_BumpMap"))
                material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", Color.white);
        }
        return model.Materials;
    }

    private static Stream Resource(Assembly assembly, string file)
    {
        return ModuleResources.Open(assembly, "Models/" + file);
    }

    private static Dictionary<string, string> ReadMtl(string name)
    {
        Dictionary<string, string> materials = new Dictionary<string, string>();
        using (Stream stream = Resource(ResourceAssembly, name + ".mtl"))
        {
            if (stream == null)
                throw new InvalidDataException("Missing Models/" + name + ".mtl");
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                string current = null;
                while ((line = reader.ReadLine()) != null)
                {
                    // Splitting on null separators splits on any whitespace; lines with fewer than
                    // two tokens are skipped.
                    string[] tokens = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length < 2)
                        continue;
                    // Only newmtl and map_Kd matter. A map_Kd before any newmtl is ignored, and a
                    // later one for the same material overwrites the earlier.
                    if (tokens[0] == "newmtl")
                        current = tokens[1];
                    else if (tokens[0] == "map_Kd" && current != null)
                        materials[current] = Path.GetFileName(tokens[tokens.Length - 1]);
                }
            }
        }
        return materials;
    }

    private static Texture2D LoadTexture(string file, Model model)
    {
        // Materials that share a texture file reuse one Texture2D within a model.
        if (model.Textures.TryGetValue(file, out Texture2D cached))
            return cached;
        using (Stream stream = Resource(ResourceAssembly, file))
        {
            if (stream == null)
                throw new InvalidDataException("Missing Models/" + file);
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                // The 2x2 size is replaced by LoadImage with the image's real size; mipmaps are
                // requested and edges are clamped.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "MT_Teleport_" + file, wrapMode = TextureWrapMode.Clamp
                };
                if (!ImageConversion.LoadImage(texture, memory.ToArray()))
                {
                    // A texture that fails to decode is destroyed here, since it was never added
                    // to model.Textures.
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidDataException("Invalid Models/" + file);
                }
                // Recording the texture on the model lets Destroy free it later.
                model.Textures.Add(file, texture);
                return texture;
            }
        }
    }

    /// <summary>
    /// Converts an OBJ index, which counts from 1 or backwards from the end, to a 0-based list
    /// index. With count 5: "3" gives 2, "-1" gives 4, and "0", non-numbers or "7" give -1.
    /// </summary>
    internal static int Index(string s, int count)
    {
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value == 0)
            return -1;
        int index = value > 0 ? value - 1 : count + value;
        return index >= 0 && index < count ? index : -1;
    }

    /// <summary>
    /// Returns null when the resource is missing. Every face corner becomes its own vertex, so the
    /// vertex count equals the total number of corners.
    /// </summary>
    private static Mesh LoadMesh(Assembly assembly, string name, out List<string> materials)
    {
        materials = new List<string>();
        using (Stream stream = Resource(assembly, name + ".obj"))
        {
            if (stream == null)
                return null;
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> meshPositions = new List<Vector3>();
            List<Vector3> meshNormals = new List<Vector3>();
            List<Vector2> meshUvs = new List<Vector2>();
            List<List<int>> triangles = new List<List<int>>();
            List<int> currentTriangles = null;
            CultureInfo culture = CultureInfo.InvariantCulture;
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Skips comments, lines too short to hold a keyword and a value, and lines of
                    // whitespace only, which leave no tok[0].
                    if (line.Length < 2 || line[0] == '#')
                        continue;
                    string[] tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length == 0)
                        continue;
                    switch (tok[0])
                    {
                        // Negating X mirrors the model into Unity's axes. The triangle winding is
                        // reversed below so faces still point outward.
                        case "v":
                            positions.Add(new Vector3(
                                -float.Parse(tok[1], culture),
                                float.Parse(tok[2], culture),
                                float.Parse(tok[3], culture)
                            ));
                            break;
                        case "vn":
                            normals.Add(new Vector3(
                                -float.Parse(tok[1], culture),
                                float.Parse(tok[2], culture),
                                float.Parse(tok[3], culture)
                            ));
                            break;
                        case "vt":
                            // Only u and v are read; any third texture coordinate is ignored.
                            uvs.Add(new Vector2(float.Parse(tok[1], culture), float.Parse(tok[2], culture)));
                            break;
                        case "usemtl":
                        {
                            string material = tok.Length > 1 ? tok[1] : "default";
                            // A repeated material name returns to its earlier group, so each
                            // material ends up as exactly one submesh.
                            int existing = materials.IndexOf(material);
                            if (existing >= 0)
                            {
                                currentTriangles = triangles[existing];
                            }
                            else
                            {
                                materials.Add(material);
                                currentTriangles = new List<int>();
                                triangles.Add(currentTriangles);
                            }
                            break;
                        }
                        case "f":
                        {
                            // Faces before any usemtl go into a "default" group; a later "usemtl
                            // default" joins that same group.
                            if (currentTriangles == null)
                            {
                                materials.Add("default");
                                currentTriangles = new List<int>();
                                triangles.Add(currentTriangles);
                            }
                            int first = meshPositions.Count;
                            bool invalidFace = false;
                            for (int i = 1; i < tok.Length; i++)
                            {
                                string[] p = tok[i].Split('/');
                                int pi = Index(p[0], positions.Count);
                                // -2 marks an absent uv or normal, as in "5" or "5//2"; -1 marks a
                                // bad index. Absent values become a zero UV and an up normal.
                                int ti = p.Length > 1 && p[1].Length > 0 ? Index(p[1], uvs.Count) : -2;
                                int ni = p.Length > 2 && p[2].Length > 0 ? Index(p[2], normals.Count) : -2;
                                // One bad corner drops the whole face.
                                if (pi < 0 || ti == -1 || ni == -1)
                                {
                                    invalidFace = true;
                                    break;
                                }
                                meshPositions.Add(positions[pi]);
                                meshUvs.Add(ti >= 0 ? uvs[ti] : Vector2.zero);
                                meshNormals.Add(ni >= 0 ? normals[ni] : Vector3.up);
                            }
                            if (invalidFace)
                            {
                                // Rolls back the corners this face had already added so the three
                                // lists stay aligned.
                                int vertexCount = meshPositions.Count - first;
                                meshPositions.RemoveRange(first, vertexCount);
                                meshUvs.RemoveRange(first, vertexCount);
                                meshNormals.RemoveRange(first, vertexCount);
                                break;
                            }
                            // Fan triangulation with reversed winding: a quad starting at vertex f
                            // gives (f, f+2, f+1) and (f, f+3, f+2). Faces with fewer than three
                            // corners keep their vertices but add no triangles.
                            for (int i = 1; i + 1 < tok.Length - 1; i++)
                            {
                                currentTriangles.Add(first);
                                currentTriangles.Add(first + i + 1);
                                currentTriangles.Add(first + i);
                            }
                            break;
                        }
                    }
                }
            }
            Mesh mesh = new Mesh { name = name };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices stop
            // at 65535.
            if (meshPositions.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(meshPositions);
            mesh.SetNormals(meshNormals);
            mesh.SetUVs(0, meshUvs);
            // Submesh i matches materials[i], the same order BuildMaterials follows.
            mesh.subMeshCount = triangles.Count;
            for (int i = 0; i < triangles.Count; i++)
                mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
