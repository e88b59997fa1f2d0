/*
 * Loads a mesh and its materials from OBJ and MTL resources under Models/ in a given assembly and
 * puts them on game objects. PlaceOnPiece and CreateLoose both go through Load, which caches by
 * assembly name plus model name, so each model is parsed at most once, a missing one included.
 * LoadMesh parses the OBJ into flattened vertex lists and one triangle list per usemtl name.
 * BuildMaterials then makes one material per name in that same order, copying a template piece's
 * material and setting its albedo from the MTL's map_Kd entry through a texture cache.
 * PlaceOnPiece also hides the piece's own look and adds a box collider sized from the mesh bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument;

/// <summary>
/// Builds a model from OBJ+MTL files embedded in the plugin.
/// </summary>
internal static class EmbeddedObjModel
{
    /// <summary>
    /// Piece whose materials are reused so embedded models read with the same texture filtering,
    /// colour-space and lighting response as the game's own assets.
    /// </summary>
    private const string TemplatePrefab = "Club";

    /// <summary>
    /// Cache entry pairing one mesh with a material array whose order matches the mesh's submesh
    /// indices.
    /// </summary>
    private sealed class Loaded
    {
        public Mesh Mesh;
        /// <summary>
        /// Index i is drawn on submesh i, since both come from the same material-name list built in
        /// LoadMesh.
        /// </summary>
        public Material[] Materials;
    }

    /// <summary>
    /// Keyed by assembly name, "/" and model name. A null value records a model that was not found,
    /// so later calls return null without reading resources again.
    /// </summary>
    private static readonly Dictionary<string, Loaded> Cache = new();
    /// <summary>
    /// Keyed the same way by texture file name and shared between models naming the same file. A
    /// null value records a missing or undecodable image, so it is not retried.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();

    /// <summary>
    /// Replaces the look of a build piece with an embedded model attached as a child. Returns null,
    /// leaving the piece unchanged, when the model is missing.
    /// </summary>
    internal static GameObject PlaceOnPiece(Assembly assembly, GameObject prefab, string name)
    {
        // Goes through the cache, so placing the same model on several prefabs reuses one Mesh and
        // the same materials.
        Loaded model = Load(assembly, name);
        if (model == null)
        {
            Debug.LogWarning("[MT.SevenPowers] Missing model " + name + ": the piece keeps its base look.");
            return null;
        }

        // Hide every renderer, so only the embedded model is seen.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // The true argument includes inactive children, so their renderers are disabled as
            // well.
            renderer.enabled = false;
        }

        // Solid colliders are disabled and trigger colliders kept; the child gets its own collider.
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (!collider.isTrigger)
            {
                collider.enabled = false;
            }
        }

        // Particle systems and lights of the original look are switched off.
        foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Stopping clears the particles already emitted, and turning off the emission module
            // as well disables emission itself, not only the current playback.
            particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
        }

        foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }

        // LOD groups of the original look are removed outright.
        foreach (LODGroup lodGroup in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            // Passing true to DestroyImmediate allows removal from the prefab asset itself, not
            // only from a scene instance.
            UnityEngine.Object.DestroyImmediate(lodGroup, true);
        }

        // The child is created after the loops above, so its own renderer and collider are not
        // switched off by them.
        GameObject child = Attach(prefab, name, model);

        // Pieces carry non-uniform scales; undone so the model keeps its authored size.
        Vector3 scale = prefab.transform.lossyScale;
        // The scale is corrected only when some axis differs from 1 by more than 0.01. Example: a
        // lossyScale of (2, 1, 0.5) gives the child a local scale of (0.5, 1, 2), and the 0.001
        // floor avoids dividing by zero.
        if (Mathf.Abs(scale.x - 1f) > 0.01f || Mathf.Abs(scale.y - 1f) > 0.01f || Mathf.Abs(scale.z - 1f) > 0.01f)
        {
            child.transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, scale.x),
                1f / Mathf.Max(0.001f, scale.y),
                1f / Mathf.Max(0.001f, scale.z));
        }

        // Collision takes its place as well, otherwise characters walk through the rebuilt piece.
        // The box starts a little above the base of the model.
        BoxCollider box = child.AddComponent<BoxCollider>();
        // The bounds are in mesh space, and a BoxCollider's center and size are in the child's
        // local space, so the box lines up with the rendered mesh, scale correction included.
        Bounds bounds = model.Mesh.bounds;
        // Example: a 2 m tall mesh gets freeBase = min(0.05, 0.5) = 0.05, and a 0.1 m tall mesh
        // gets 0.025. The box is shortened by freeBase and its centre raised by half of it, so its
        // bottom sits freeBase above the bounds' bottom and its top is unchanged.
        float freeBase = Mathf.Min(0.05f, bounds.size.y * 0.25f);
        box.center = bounds.center + Vector3.up * (freeBase / 2f);
        // Vector3.Max keeps each side at least 0.05 by 0.03 by 0.05, so a flat or thin model still
        // gets a box.
        box.size = Vector3.Max(
            new Vector3(bounds.size.x, bounds.size.y - freeBase, bounds.size.z),
            new Vector3(0.05f, 0.03f, 0.05f));

        return child;
    }

    /// <summary>Builds the model as its own object, with no parent, for pieces assembled by hand.</summary>
    internal static GameObject CreateLoose(Assembly assembly, string name)
    {
        Loaded model = Load(assembly, name);
        if (model == null)
        {
            // Unlike PlaceOnPiece, a missing model is not logged here.
            return null;
        }

        // The name matches ChildName(name), but this object has no parent, no collider and the
        // default layer.
        GameObject go = new GameObject("MT_Model_" + name);
        go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
        return go;
    }

    /// <summary>
    /// Attach names its child with this, so the same string finds that child again.
    /// </summary>
    internal static string ChildName(string name) => "MT_Model_" + name;

    /// <summary>Adds the embedded model for <paramref name="name"/> as a child named <see cref="ChildName"/>.</summary>
    private static GameObject Attach(GameObject parent, string name, Loaded model)
    {
        GameObject go = new GameObject(ChildName(name));
        // Passing false keeps the child's local transform at identity relative to the piece
        // instead of preserving a world pose.
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
        // Puts the model, and the box collider added to it later, on the same layer as the piece.
        go.layer = parent.layer;
        return go;
    }

    private static Loaded Load(Assembly assembly, string name)
    {
        // The assembly name is part of the key, so two assemblies with a model of the same name
        // get separate entries.
        string key = assembly.GetName().Name + "/" + name;
        if (Cache.TryGetValue(key, out Loaded cached))
        {
            return cached;
        }

        Mesh mesh = LoadMesh(assembly, name, out List<string> materialNames);
        // Materials are built only when the OBJ was found, so a missing OBJ skips the MTL and
        // textures entirely.
        Loaded model = mesh == null
            ? null
            : new Loaded { Mesh = mesh, Materials = BuildMaterials(assembly, name, materialNames) };
        Cache[key] = model;
        return model;
    }

    private static Material[] BuildMaterials(Assembly assembly, string name, List<string> names)
    {
        Dictionary<string, string> textures = ReadMtl(assembly, name);
        // The source material is the first MeshRenderer's material on the template prefab. It
        // falls back to a plain Standard-shader material when the PrefabManager, the prefab or its
        // renderer is not available.
        GameObject template = PrefabManager.Instance != null
            ? PrefabManager.Instance.GetPrefab(TemplatePrefab)
            : null;
        MeshRenderer templateRenderer = template != null
            ? template.GetComponentInChildren<MeshRenderer>(true)
            : null;
        Material source = templateRenderer != null ? templateRenderer.sharedMaterial : null;

        // One material per submesh name, in the order LoadMesh first met them, so materials[i]
        // lines up with submesh i.
        Material[] materials = new Material[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            // new Material(source) makes a copy, so the texture and colour changes below do not
            // touch the template's own material.
            Material only = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            only.name = "MT_" + names[i];
            // A name with no map_Kd entry, or an image that fails to load, gets the white texture.
            Texture2D albedo = textures.TryGetValue(names[i], out string file)
                ? LoadTexture(assembly, file)
                : null;
            if (only.HasProperty("_MainTex"))
            {
                only.SetTexture("_MainTex", albedo != null ? (Texture)albedo : Texture2D.whiteTexture);
            }
            if (only.HasProperty("_BumpMap"))
            {
                // Any normal map copied from the template is cleared, and _Color is reset to white
                // so the albedo is not tinted.
                only.SetTexture("_BumpMap", null);
            }
            if (only.HasProperty("_Color"))
            {
                only.SetColor("_Color", Color.white);
            }
            materials[i] = only;
        }

        return materials;
    }

    private static Stream Resource(Assembly assembly, string file)
    {
        // OBJ, MTL and image files are all read from the same Models/ folder, and every caller
        // treats a null stream as a missing file.
        return ModuleResources.Open(assembly, "Models/" + file);
    }

    /// <summary>Material name to its albedo file, from `newmtl` and `map_Kd` pairs.</summary>
    private static Dictionary<string, string> ReadMtl(Assembly assembly, string name)
    {
        Dictionary<string, string> map = new();
        using (Stream stream = Resource(assembly, name + ".mtl"))
        {
            if (stream == null)
            {
                // With no MTL there are no textures, so every material falls back to white in
                // BuildMaterials.
                return map;
            }

            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                string current = null;
                while ((line = reader.ReadLine()) != null)
                {
                    // A null separator array splits on any whitespace, and RemoveEmptyEntries
                    // drops blanks, so tabs and repeated spaces are accepted.
                    string[] tokens = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Blank lines and single-token lines carry no name and are skipped.
                    if (tokens.Length < 2)
                    {
                        continue;
                    }

                    switch (tokens[0])
                    {
                        case "newmtl":
                            current = tokens[1];
                            continue;
                        case "map_Kd":
                            if (current != null)
                            {
                                // The last token is taken so any options before the file name are
                                // passed over, and only the file-name part is kept. Example:
                                // "map_Kd -s 1 1 1 tex/stone.png" maps to "stone.png". A map_Kd
                                // before any newmtl is ignored, and a later one for the same
                                // material replaces the earlier one.
                                map[current] = Path.GetFileName(tokens[tokens.Length - 1]);
                            }
                            break;
                    }
                }
            }
        }

        return map;
    }
    private static Texture2D LoadTexture(Assembly assembly, string file)
    {
        string key = assembly.GetName().Name + "/" + file;
        if (Textures.TryGetValue(key, out Texture2D cached))
        {
            return cached;
        }

        Texture2D texture = null;
        using (Stream stream = Resource(assembly, file))
        using (MemoryStream buffer = new MemoryStream())
        {
            if (stream != null)
            {
                stream.CopyTo(buffer);
                // LoadImage replaces the 2x2 placeholder size with the decoded image size. Mipmaps
                // are requested and the edges are clamped.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.wrapMode = TextureWrapMode.Clamp;
                // On a failed decode the texture is destroyed and null is cached under the key.
                if (!texture.LoadImage(buffer.ToArray(), false))
                {
                    UnityEngine.Object.Destroy(texture);
                    texture = null;
                }
            }
        }
        Textures[key] = texture;
        return texture;
    }

    /// <summary>Resolves an OBJ index, including its negative (relative) form, to a zero-based one.</summary>
    internal static int Index(string s, int count)
    {
        // Zero is not a valid OBJ index and, like unparsable text, gives -1.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value == 0)
        {
            return -1;
        }

        // Positive indices are 1-based, and negative ones count back from the end of the list read
        // so far. Example with count 10: "3" gives 2, "-1" gives 9, and both "-11" and "11" give
        // -1.
        int result = value > 0 ? value - 1 : count + value;
        return result < 0 || result >= count ? -1 : result;
    }

    private static Mesh LoadMesh(Assembly assembly, string name, out List<string> materials)
    {
        // Receives the usemtl names in first-seen order, and a name's index here is its submesh
        // index.
        materials = new List<string>();
        using (Stream stream = Resource(assembly, name + ".obj"))
        {
            if (stream == null)
            {
                return null;
            }

            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            // OBJ faces index positions, UVs and normals separately, so every face corner becomes
            // its own output vertex and no vertex is shared between faces.
            List<Vector3> outPositions = new List<Vector3>();
            List<Vector3> outNormals = new List<Vector3>();
            List<Vector2> outUvs = new List<Vector2>();
            List<List<int>> submeshes = new List<List<int>>();
            List<int> current = null;
            CultureInfo culture = CultureInfo.InvariantCulture;

            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Comment lines and lines shorter than two characters are skipped.
                    if (line.Length < 2 || line[0] == '#')
                    {
                        continue;
                    }

                    string[] tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 0)
                    {
                        continue;
                    }
                    switch (tokens[0])
                    {
                        case "v":
                            // X is negated to mirror OBJ coordinates into Unity's left-handed
                            // space, and normals get the same flip. A line with too few tokens or
                            // an unparsable number throws, and the exception leaves LoadMesh.
                            positions.Add(new Vector3(
                                -float.Parse(tokens[1], culture),
                                float.Parse(tokens[2], culture),
                                float.Parse(tokens[3], culture)));
                            break;
                        case "vn":
                            normals.Add(new Vector3(
                                -float.Parse(tokens[1], culture),
                                float.Parse(tokens[2], culture),
                                float.Parse(tokens[3], culture)));
                            break;
                        // UVs are kept as given, and any third coordinate is ignored.
                        case "vt":
                            uvs.Add(new Vector2(
                                float.Parse(tokens[1], culture),
                                float.Parse(tokens[2], culture)));
                            break;
                        case "usemtl":
                        {
                            // A repeated usemtl name returns to its earlier submesh, so faces of
                            // one material stay together even when the file switches back and
                            // forth.
                            string mtl = tokens.Length > 1 ? tokens[1] : "default";
                            int index = materials.IndexOf(mtl);
                            if (index < 0)
                            {
                                materials.Add(mtl);
                                current = new List<int>();
                                submeshes.Add(current);
                            }
                            else
                            {
                                current = submeshes[index];
                            }
                            break;
                        }
                        case "f":
                            // Faces that come before any usemtl go into a submesh named "default".
                            if (current == null)
                            {
                                materials.Add("default");
                                current = new List<int>();
                                submeshes.Add(current);
                            }

                            int first = outPositions.Count;
                            bool broken = false;
                            for (int i = 1; i < tokens.Length; i++)
                            {
                                string[] parts = tokens[i].Split('/');
                                int position = Index(parts[0], positions.Count);
                                // -2 means the corner gave no UV or normal and a default is used.
                                // -1 means an index was given but did not resolve, which rejects
                                // the whole face. Example: "5//2" has an empty UV part, so uv is
                                // -2.
                                int uv = parts.Length > 1 && parts[1].Length > 0 ? Index(parts[1], uvs.Count) : -2;
                                int normal = parts.Length > 2 && parts[2].Length > 0 ? Index(parts[2], normals.Count) : -2;
                                if (position < 0 || uv == -1 || normal == -1)
                                {
                                    broken = true;
                                    break;
                                }
                                outPositions.Add(positions[position]);
                                // The defaults are UV (0, 0) and a normal pointing straight up.
                                outUvs.Add(uv >= 0 ? uvs[uv] : Vector2.zero);
                                outNormals.Add(normal >= 0 ? normals[normal] : Vector3.up);
                            }

                            if (broken)
                            {
                                // Corners already appended for a rejected face are removed, so the
                                // three output lists stay in step and no triangle points at them.
                                int added = outPositions.Count - first;
                                outPositions.RemoveRange(first, added);
                                outUvs.RemoveRange(first, added);
                                outNormals.RemoveRange(first, added);
                                break;
                            }

                            // Fan triangulation with reversed winding, since X is mirrored into Unity's space.
                            for (int v = 1; v + 1 < tokens.Length - 1; v++)
                            {
                                // A face with n corners gives n-2 triangles. Example: a quad with
                                // first = 10 yields (10, 12, 11) and (10, 13, 12). A face with
                                // fewer than three corners adds no triangle but keeps its
                                // vertices.
                                current.Add(first);
                                current.Add(first + v + 1);
                                current.Add(first + v);
                            }
                            break;
                    }
                }
            }

            Mesh mesh = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices before any triangles are set.
            if (outPositions.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(outPositions);
            mesh.SetNormals(outNormals);
            mesh.SetUVs(0, outUvs);
            // The submesh count is set before SetTriangles fills each index, and submesh i uses
            // material i from BuildMaterials.
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++)
            {
                mesh.SetTriangles(submeshes[i], i);
            }
            // PlaceOnPiece sizes its box collider from these bounds.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
