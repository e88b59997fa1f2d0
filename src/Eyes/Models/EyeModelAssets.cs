/*
 * Loads PNG icons and OBJ models embedded in the assembly, caching each by name. LoadMesh parses
 * an OBJ file into a Unity Mesh: it mirrors the X axis, fan-triangulates faces, and starts a new
 * submesh at each material switch. BuildMaterials then creates single-colour materials for it
 * unless the host is headless. If loading fails, anything already created is destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Eyes.Models;

internal static class EyeModelAssets
{
    /// <summary>
    /// Caches a Model even when its Mesh is null, so a model resource that is missing is looked up
    /// only once.
    /// </summary>
    private static readonly Dictionary<string, Model> Cache = new(8);
    /// <summary>
    /// Holds successful icon loads only, so a missing icon is looked up again on each call.
    /// </summary>
    private static readonly Dictionary<string, Sprite> IconCache = new(4);
    private static readonly Assembly ResourceAssembly = typeof(EyeModelAssets).Assembly;

    internal static Sprite? LoadIcon(string name)
    {
        if (IconCache.TryGetValue(name, out Sprite? icon))
        {
            return icon;
        }
        using Stream? stream = ModuleResources.Open(ResourceAssembly, "Icons/" + name + ".png");
        if (stream is null)
        {
            return null;
        }
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        // The 2x2 size is only a starting size: LoadImage gives the texture the PNG's own size.
        // The sprite is centred and uses 100 pixels per unit.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(texture, bytes);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        IconCache[name] = sprite;
        return sprite;
    }

    /// <summary>
    /// Returns the cached Model, or parses and caches a new one. It returns null when parsing
    /// throws.
    /// </summary>
    internal static Model? LoadAtRegistration(string name)
    {
        if (Cache.TryGetValue(name, out Model? existing))
        {
            return existing;
        }
        var model = new Model();
        try
        {
            model.Mesh = LoadMesh(ResourceAssembly, name, out List<string>? materials);
            // On a headless host Materials stays empty, so CreateItem keeps the base item's
            // materials.
            if (model.Mesh is not null && !GUIManager.IsHeadless())
            {
                model.Materials = BuildMaterials(name, materials, model);
            }
            Cache.Add(name, model);
            return model;
        }
        catch
        {
            // A failed load is not cached, so a later call tries again.
            Destroy(model);
            return null;
        }
    }

    /// <summary>
    /// Creates one material per name, in the order each name first appeared in the OBJ file. All of
    /// them get the same colour, chosen from the model name.
    /// </summary>
    private static Material[] BuildMaterials(string modelName, List<string>? materials, Model model)
    {
        if (materials is null || materials.Count == 0)
        {
            return Array.Empty<Material>();
        }
        // Falls back to "Standard" when the first shader cannot be found.
        Shader shader = Shader.Find("Custom/Piece") ?? Shader.Find("Standard");
        var result = new Material[materials.Count];
        for (int i = 0; i < materials.Count; i++)
        {
            var material = new Material(shader) { name = materials[i] };
            // The first matching substring decides the colour. Any other name gets the last
            // colour.
            Color color = modelName.Contains("prevision") ? new Color(1f, 0.78f, 0.15f)
                : modelName.Contains("vista_lejana") ? new Color(1f, 0.12f, 0.4f)
                : modelName.Contains("frente") ? new Color(0.9f, 0.15f, 0.15f)
                : new Color(0.65f, 0.3f, 1f);
            material.color = color;
            result[i] = material;
        }
        return result;
    }

    private static Mesh? LoadMesh(Assembly assembly, string name, out List<string>? materialNames)
    {
        // Always non-null, even when the resource is missing.
        materialNames = new List<string>();
        string resource = "Models/" + name + ".obj";
        using Stream? stream = ModuleResources.Open(assembly, resource);
        if (stream is null)
        {
            return null;
        }
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var faceGroups = new List<List<int>>();
        var currentFaces = new List<int>();
        // Faces that come before any usemtl line go into submesh 0.
        faceGroups.Add(currentFaces);

        using (var reader = new StreamReader(stream))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                line = line.Trim();
                // Skips blank lines, lines too short to parse, and comment lines.
                if (line.Length < 2 || line[0] == '#')
                {
                    continue;
                }
                if (line.StartsWith("v "))
                {
                    string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 && float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
                        && float.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
                    {
                        // X is negated here and for normals, which mirrors the model.
                        positions.Add(new Vector3(-x, y, z));
                    }
                    continue;
                }
                if (line.StartsWith("vt "))
                {
                    string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 3 && float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float u)
                        && float.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
                    {
                        uvs.Add(new Vector2(u, v));
                    }
                    continue;
                }
                if (line.StartsWith("vn "))
                {
                    string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 && float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float nx)
                        && float.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float ny)
                        && float.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float nz))
                    {
                        normals.Add(new Vector3(-nx, ny, nz));
                    }
                    continue;
                }
                if (line.StartsWith("usemtl "))
                {
                    string materialName = line.Substring(7).Trim();
                    if (!materialNames.Contains(materialName))
                    {
                        materialNames.Add(materialName);
                    }
                    // A new submesh starts at every material switch.
                    if (currentFaces.Count > 0)
                    {
                        // An empty group is reused, so a usemtl before any faces adds no empty
                        // submesh. For example, a file that opens with one usemtl yields one
                        // submesh.
                        currentFaces = new List<int>();
                        faceGroups.Add(currentFaces);
                    }
                    continue;
                }
                if (line.StartsWith("f "))
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Faces with fewer than three vertices are skipped.
                    if (parts.Length < 4)
                    {
                        continue;
                    }
                    // Triangulate the face (fan), reversing the winding to match the X mirror.
                    var face = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        string[] indices = parts[i].Split('/');
                        // Only the position index is used. A negative index counts back from the
                        // positions read so far: with 8 positions, −1 maps to 7, and 3 maps to 2.
                        if (int.TryParse(indices[0], out int pi))
                        {
                            face[i - 1] = pi > 0 ? pi - 1 : positions.Count + pi;
                        }
                    }
                    // Quad a b c d becomes the triangles (a, c, b) and (a, d, c).
                    for (int i = 1; i < face.Length - 1; i++)
                    {
                        currentFaces.Add(face[0]);
                        currentFaces.Add(face[i + 1]);
                        currentFaces.Add(face[i]);
                    }
                }
            }
        }

        // With no vertices, no mesh is built.
        if (positions.Count == 0)
        {
            return null;
        }
        var mesh = new Mesh { name = name };
        // More than 65535 vertices do not fit 16-bit indices, so 32-bit indices are used.
        if (positions.Count > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }
        mesh.SetVertices(positions);
        // Normals are used only when there is exactly one per position. Otherwise they are
        // recalculated after the triangles are set.
        if (normals.Count == positions.Count)
        {
            mesh.SetNormals(normals);
        }
        mesh.subMeshCount = faceGroups.Count;
        for (int i = 0; i < faceGroups.Count; i++)
        {
            mesh.SetTriangles(faceGroups[i], i);
        }
        if (normals.Count != positions.Count)
        {
            mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Destroys the Unity objects a partly built Model holds and empties its texture map.
    /// </summary>
    private static void Destroy(Model? model)
    {
        if (model is null)
        {
            return;
        }
        if (model.Mesh is not null)
        {
            UnityEngine.Object.Destroy(model.Mesh);
        }
        for (int i = 0; i < model.Materials.Length; i++)
        {
            if (model.Materials[i] is not null)
            {
                UnityEngine.Object.Destroy(model.Materials[i]);
            }
        }
        foreach (KeyValuePair<string, Texture2D> texture in model.Textures)
        {
            if (texture.Value is not null)
            {
                UnityEngine.Object.Destroy(texture.Value);
            }
        }
        model.Textures.Clear();
    }

    internal sealed class Model
    {
        internal Mesh? Mesh;
        internal Material[] Materials = Array.Empty<Material>();
        internal readonly Dictionary<string, Texture2D> Textures = new();
    }
}
