/*
 * Loads whitelisted OBJ models and their MTL and PNG textures from embedded resources into Unity
 * meshes and materials, and caches each model by name. LoadAtRegistration builds a model once.
 * Users then pair TryRetain with Release, and the last Release destroys the model. Texture files
 * are shared across models through a second count keyed by file name, so a texture lives until
 * every model that loaded it is destroyed. A failed load destroys whatever it had built and
 * rethrows, so nothing partial stays cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Guild.Models
{
    /// <summary>
    /// Shared meshes, materials and textures for Guild models. Each model is
    /// loaded once at registration, reference-counted by its users, and its
    /// data is destroyed when the final reference is released.
    /// </summary>
    internal static class GuildModelAssets
    {
        /// <summary>Fixed whitelist of model names that may be loaded.</summary>
        private static readonly HashSet<string> AllowedModels =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "tablon_gremio", "gremio_estandarte", "puesto_mercado",
                "tienda_armas", "gremio_armero", "gremio_barril", "gremio_brasero",
                "gremio_cofre", "gremio_litera", "carpa_campamento",
                "buzon_gremio", "guild_courier_core", "guild_mailbox_socket"
            };

        /// <summary>
        /// File name to texture, with the number of cached models holding it; each model adds at
        /// most one count per file.
        /// </summary>
        private static readonly Dictionary<string, SharedTexture> SharedTextures =
            new Dictionary<string, SharedTexture>(StringComparer.Ordinal);

        /// <summary>
        /// Holds only fully built models; entries are removed only by the last Release.
        /// </summary>
        private static readonly Dictionary<string, Model> Cache =
            new Dictionary<string, Model>(StringComparer.Ordinal);
        private static readonly Assembly ResourceAssembly = typeof(GuildModelAssets).Assembly;

        /// <summary>
        /// Loads and caches an allowed model. The mesh is always built; materials
        /// and textures are only built when a renderer is available (not headless).
        /// </summary>
        internal static Model LoadAtRegistration(string name)
        {
            // Names outside the whitelist return null rather than throwing, and no resource is
            // opened for them.
            if (!AllowedModels.Contains(name)) return null;
            // A cache hit adds no reference; only TryRetain does.
            if (Cache.TryGetValue(name, out Model cached)) return cached;

            Model loaded = new Model();
            try
            {
                loaded.Mesh = LoadMesh(ResourceAssembly, name, out List<string> names);
                // An empty mesh counts as a failed load and goes through the cleanup below.
                if (loaded.Mesh == null || loaded.Mesh.vertexCount == 0)
                    throw new InvalidDataException("Missing or empty Models/" + name + ".obj");
                // On a headless host Materials stays the empty array, which callers check to skip
                // rendering.
                if (!GUIManager.IsHeadless())
                    loaded.Materials = BuildMaterials(name, names, loaded);
                // Caching happens only after every step succeeds, so a retry after a failure
                // starts over.
                Cache.Add(name, loaded);
                return loaded;
            }
            catch
            {
                // Frees the mesh, any materials built so far and the shared texture counts this
                // attempt took, then rethrows to the caller.
                Destroy(loaded);
                throw;
            }
        }

        /// <summary>Adds a reference to an already-loaded model.</summary>
        internal static bool TryRetain(string name)
        {
            if (!Cache.TryGetValue(name, out Model model)) return false;
            model.References++;
            return true;
        }

        internal static void Release(string name)
        {
            // Unknown names and models with no references are ignored. A model that was loaded but
            // never retained therefore stays cached.
            if (!Cache.TryGetValue(name, out Model model) || model.References <= 0) return;
            // One call drops one reference; only the drop to zero evicts and destroys.
            if (--model.References > 0) return;
            Cache.Remove(name);
            Destroy(model);
        }

        private static void Destroy(Model model)
        {
            // Materials are owned by one model, but textures may be shared. Each texture file is
            // released once and destroyed only when its shared count reaches zero.
            for (int i = 0; i < model.Materials.Length; i++)
                if (model.Materials[i] != null) UnityEngine.Object.Destroy(model.Materials[i]);
            foreach (string file in new List<string>(model.Textures.Keys))
                if (SharedTextures.TryGetValue(file, out SharedTexture shared) && --shared.References <= 0)
                {
                    SharedTextures.Remove(file);
                    if (shared.Texture != null) UnityEngine.Object.Destroy(shared.Texture);
                }
            model.Textures.Clear();
            if (model.Mesh != null) UnityEngine.Object.Destroy(model.Mesh);
        }

        /// <summary>
        /// Clones the material of the Club prefab's renderer so that Guild models use the same
        /// shader. The Standard shader is looked up only when that material is missing.
        /// </summary>
        private static Material[] BuildMaterials(string name, List<string> names,
                                                 Model model)
        {
            Dictionary<string, string> texture = ReadMtl(name);
            GameObject club = PrefabManager.Instance == null ? null : PrefabManager.Instance.GetPrefab("Club");
            MeshRenderer source = club == null ? null : club.GetComponentInChildren<MeshRenderer>(true);
            Material sourceMaterial = source == null ? null : source.sharedMaterial;
            Shader fallback = sourceMaterial == null ? Shader.Find("Standard") : null;
            if (sourceMaterial == null && fallback == null)
                throw new InvalidOperationException("No Guild model material shader is available.");

            // Assigned before the loop so that, if a later section throws, Destroy still finds the
            // materials built so far; unfilled slots stay null and are skipped there.
            model.Materials = new Material[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                // Material i matches submesh i from LoadMesh, and every usemtl section must have a
                // map_Kd texture or the whole load fails.
                if (!texture.TryGetValue(names[i], out string file))
                    throw new InvalidDataException("Missing map_Kd for " + name + "/" + names[i]);
                Texture2D tex = LoadTexture(file, model);
                Material material = sourceMaterial == null ? new Material(fallback) : new Material(sourceMaterial);
                model.Materials[i] = material;
                material.name = "MT_Guild_" + names[i];
                // Each property is set only if the shader has it: the diffuse texture, no normal
                // map, and a white tint so the texture shows unmodified.
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", tex);
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            }
            return model.Materials;
        }

        private static Stream Resource(Assembly assembly, string file)
        {
            return ModuleResources.Open(assembly, "Models/" + file);
        }

        /// <summary>
        /// Builds a map from material name to texture file name. The last map_Kd token is taken, so
        /// options before the file name are skipped. Directories are stripped, so textures/wood.png
        /// becomes wood.png. A later map_Kd for the same material wins.
        /// </summary>
        private static Dictionary<string, string> ReadMtl(string name)
        {
            Dictionary<string, string> textures = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream stream = Resource(ResourceAssembly, name + ".mtl"))
            {
                if (stream == null) throw new InvalidDataException("Missing Models/" + name + ".mtl");
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line, material = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] p = line.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length < 2) continue;
                        // A map_Kd line before any newmtl line has no material to attach to and is
                        // ignored.
                        if (p[0] == "newmtl") material = p[1];
                        else if (p[0] == "map_Kd" && material != null)
                            textures[material] = Path.GetFileName(p[p.Length - 1]);
                    }
                }
            }
            return textures;
        }

        /// <summary>
        /// Looks first in this model's own set, then in the shared set, and only then decodes the
        /// file. A repeat within one model adds no shared count.
        /// </summary>
        private static Texture2D LoadTexture(string file, Model model)
        {
            if (model.Textures.TryGetValue(file, out Texture2D cached)) return cached;
            if (SharedTextures.TryGetValue(file, out SharedTexture shared))
            {
                shared.References++;
                model.Textures.Add(file, shared.Texture);
                return shared.Texture;
            }
            using (Stream stream = Resource(ResourceAssembly, file))
            using (MemoryStream bytes = new MemoryStream())
            {
                if (stream == null) throw new InvalidDataException("Missing Models/" + file);
                stream.CopyTo(bytes);
                // The 2x2 size is replaced by LoadImage. Mipmaps are on, and clamping prevents
                // edge bleed on UVs at the borders.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "MT_Guild_" + file };
                tex.wrapMode = TextureWrapMode.Clamp;
                // If the bytes cannot be decoded, the texture is destroyed before the throw, so it
                // is neither leaked nor registered.
                if (!tex.LoadImage(bytes.ToArray(), false))
                {
                    UnityEngine.Object.Destroy(tex);
                    throw new InvalidDataException("Invalid Models/" + file);
                }
                model.Textures.Add(file, tex);
                // A freshly decoded texture starts with one shared reference, held by this model.
                SharedTextures.Add(file, new SharedTexture { Texture = tex, References = 1 });
                return tex;
            }
        }

        /// <summary>
        /// Converts a one-based OBJ index into a zero-based one. Negative indices count back from
        /// the end. With count 10, "3" gives 2 and "-1" gives 9, while "0", "11" or non-numeric
        /// text give -1.
        /// </summary>
        internal static int Index(string s, int count)
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i == 0) return -1;
            int r = i > 0 ? i - 1 : count + i;
            return r >= 0 && r < count ? r : -1;
        }

        /// <summary>
        /// Reads an OBJ model. Each usemtl section becomes its own Unity
        /// submesh/material slot; the X axis is mirrored for Unity's handedness.
        /// </summary>
        private static Mesh LoadMesh(Assembly assembly, string name,
                                     out List<string> materials)
        {
            // Vertices are not welded: every face corner adds its own position, UV and normal.
            // Each usemtl name gets one index list, so material order matches submesh order.
            materials = new List<string>();
            using (Stream stream = Resource(assembly, name + ".obj"))
            {
                if (stream == null) return null;
                var v = new List<Vector3>();
                var vn = new List<Vector3>();
                var vt = new List<Vector2>();
                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var sections = new List<List<int>>();
                List<int> current = null;
                CultureInfo inv = CultureInfo.InvariantCulture;
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Comments and lines shorter than two characters are skipped. A malformed
                        // number makes float.Parse throw, which fails the whole load.
                        if (line.Length < 2 || line[0] == '#') continue;
                        string[] p = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length == 0) continue;
                        switch (p[0])
                        {
                            case "v":
                                // Negating X mirrors the model. Mirroring also reverses triangle
                                // winding, which is why faces below are emitted in reverse order.
                                v.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                            case "vn":
                                vn.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                            case "vt":
                                vt.Add(new Vector2(float.Parse(p[1], inv), float.Parse(p[2], inv))); break;
                            case "usemtl":
                            {
                                string material = p.Length > 1 ? p[1] : "default";
                                int indexOf = materials.IndexOf(material);
                                // A material name seen again appends to its existing section
                                // rather than opening a new submesh.
                                if (indexOf >= 0) current = sections[indexOf];
                                else { materials.Add(material); current = new List<int>(); sections.Add(current); }
                                break;
                            }
                            case "f":
                            {
                                // v/vt/vn face corners become split-vertex fans.
                                // UV and normal may be absent (-2): a zero UV and
                                // an upward normal are used instead. Faces with an
                                // invalid reference are dropped.
                                if (current == null) { materials.Add("default"); current = new List<int>(); sections.Add(current); }
                                int start = vertices.Count; bool invalid = false;
                                for (int i = 1; i < p.Length; i++)
                                {
                                    string[] refs = p[i].Split('/');
                                    int pi = Index(refs[0], v.Count);
                                    // -2 marks a UV or normal that is absent, and -1 marks one
                                    // that is out of range. Only an out-of-range value invalidates
                                    // the face.
                                    int ti = refs.Length > 1 && refs[1].Length > 0 ? Index(refs[1], vt.Count) : -2;
                                    int ni = refs.Length > 2 && refs[2].Length > 0 ? Index(refs[2], vn.Count) : -2;
                                    // A missing or out-of-range position invalidates the face too.
                                    if (pi < 0 || ti == -1 || ni == -1) { invalid = true; break; }
                                    vertices.Add(v[pi]);
                                    uvs.Add(ti >= 0 ? vt[ti] : Vector2.zero);
                                    normals.Add(ni >= 0 ? vn[ni] : Vector3.up);
                                }
                                if (invalid)
                                {
                                    // Rolls back the corners this face already added, so the three
                                    // lists stay aligned.
                                    int count = vertices.Count - start;
                                    vertices.RemoveRange(start, count);
                                    uvs.RemoveRange(start, count);
                                    normals.RemoveRange(start, count);
                                    break;
                                }
                                // Fans from the first corner with reversed winding. A quad
                                // starting at s yields (s, s+2, s+1) and (s, s+3, s+2); faces with
                                // fewer than three corners yield nothing.
                                for (int i = 1; i + 1 < p.Length - 1; i++)
                                { current.Add(start); current.Add(start + i + 1); current.Add(start + i); }
                                break;
                            }
                        }
                    }
                }
                var mesh = new Mesh { name = name };
                // 16-bit indices cannot address more than 65535 vertices, so large meshes switch
                // to 32-bit indices.
                if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                // One submesh per section, in the same order as the material names returned to
                // BuildMaterials.
                mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.subMeshCount = sections.Count;
                for (int i = 0; i < sections.Count; i++) mesh.SetTriangles(sections[i], i);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Textures lists the files on which this model holds one shared count. References counts
        /// TryRetain calls not yet released.
        /// </summary>
        internal sealed class Model
        {
            internal Mesh Mesh;
            internal Material[] Materials = Array.Empty<Material>();
            internal readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
            internal int References;
        }

        /// <summary>
        /// References counts the cached models that hold this texture.
        /// </summary>
        private sealed class SharedTexture
        {
            internal Texture2D Texture;
            internal int References;
        }
    }
}
