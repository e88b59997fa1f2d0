/*
 * Builds Unity meshes and materials from OBJ and MTL files and swaps them onto an item prefab.
 * Load reads positions, normals and UVs, expands each face corner into its own mesh vertex, and
 * collects fan-triangulated indices per usemtl group, returning the group names in submesh order.
 * Materials pairs each of those names with MTL diffuse, emission and texture data on a copy of a
 * template or game shader, loading textures through a shared per-path cache. ReplaceVisual hides
 * the prefab's own renderers, lights and particles and adds a child carrying the mesh and
 * materials, so the names from Load must stay aligned with the material array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
using Jotunn.Utils;

namespace PRIRONOR.Magic.Equipment
{
    // Carga un archivo OBJ como malla de Unity (triángulos, caras n-gonales;
    // un submaterial por grupo "usemtl") y le aplica textura y brillo del MTL.
    internal static class MagicObjModel
    {
        // Las texturas se cargan UNA vez por ruta y se reutilizan.
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Returns null only when the file is missing; malformed numbers or indices outside the
        /// lists read so far throw from the parse or list-indexing calls instead of being skipped.
        /// </summary>
        public static Mesh Load(string path, out List<string> materialNames)
        {
            // Assigned before the existence check, so callers get an empty list even when the
            // result is null.
            materialNames = new List<string>();
            if (!File.Exists(path)) return null;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            // These hold one entry per face corner, so a shared OBJ vertex is duplicated and each
            // corner keeps its own UV and normal.
            var meshVerts = new List<Vector3>();
            var meshNorms = new List<Vector3>();
            var meshUvs = new List<Vector2>();
            var groups = new List<List<int>>();
            // Index list of the active submesh; it stays null until a usemtl line or the first
            // face creates one.
            List<int> current = null;

            var inv = CultureInfo.InvariantCulture;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // A null separator array splits on any whitespace; the line is trimmed and
                // non-empty, so t[0] always exists.
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    case "v":
                        // X is negated to move from OBJ's right-handed axes into Unity's
                        // left-handed ones; normals get the same flip.
                        verts.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
                        break;
                    case "vn":
                        norms.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
                        break;
                    case "vt":
                        // Only u and v are read; a third vt component is ignored.
                        uvs.Add(new Vector2(float.Parse(t[1], inv), float.Parse(t[2], inv)));
                        break;
                    case "usemtl":
                        // Each usemtl opens a new submesh even when the name appeared before, so
                        // materialNames can hold repeats.
                        materialNames.Add(t.Length > 1 ? t[1] : "default");
                        current = new List<int>();
                        groups.Add(current);
                        break;
                    case "f":
                        // Faces that come before any usemtl go into an implicit "default" group.
                        if (current == null)
                        {
                            materialNames.Add("default");
                            current = new List<int>();
                            groups.Add(current);
                        }
                        var corners = new List<int>();
                        for (int i = 1; i < t.Length; i++)
                        {
                            // Corner tokens are v, v/vt, v//vn or v/vt/vn; an empty or absent vt
                            // gives a zero UV and an absent vn gives an up normal.
                            var vertex = t[i].Split('/');
                            meshVerts.Add(verts[Index(vertex[0], verts.Count)]);
                            meshUvs.Add(vertex.Length > 1 && vertex[1].Length > 0 ? uvs[Index(vertex[1], uvs.Count)] : Vector2.zero);
                            meshNorms.Add(vertex.Length > 2 && vertex[2].Length > 0 ? norms[Index(vertex[2], norms.Count)] : Vector3.up);
                            // Records the new mesh index of this corner; the indices of one face
                            // are consecutive.
                            corners.Add(meshVerts.Count - 1);
                        }
                        // Abanico de triángulos con el orden invertido: la X se refleja
                        // al pasar a la mano izquierda de Unity.
                        for (int i = 1; i + 1 < corners.Count; i++)
                        {
                            // Example: quad corners 0,1,2,3 give triangles (0,2,1) and (0,3,2); a
                            // triangle gives one, and fewer than three corners give none.
                            current.Add(corners[0]);
                            current.Add(corners[i + 1]);
                            current.Add(corners[i]);
                        }
                        break;
                }
            }

            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // Beyond 65000 vertices 16-bit indices can no longer reach every vertex, so 32-bit
            // indices are chosen before the vertices are assigned.
            if (meshVerts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(meshVerts);
            mesh.SetNormals(meshNorms);
            mesh.SetUVs(0, meshUvs);
            // Submesh i matches materialNames[i]; a file with neither faces nor usemtl yields zero
            // submeshes.
            mesh.subMeshCount = groups.Count;
            for (int i = 0; i < groups.Count; i++) mesh.SetTriangles(groups[i], i);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Converts a 1-based OBJ index to 0-based, with negative values counting back from the
        /// list read so far; e.g. 3 gives 2, and -1 with 10 vertices read gives 9.
        /// </summary>
        private static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i > 0 ? i - 1 : count + i;
        }

        private static Texture2D LoadTexture(string path)
        {
            Texture2D texture;
            // Missing files are cached as null too, so each path is checked on disk only once.
            if (Textures.TryGetValue(path, out texture)) return texture;
            texture = File.Exists(path) ? AssetUtils.LoadTexture(path, true) : null;
            Textures[path] = texture;
            return texture;
        }

        /// <summary>
        /// Values from one newmtl block; Texture is a path beside the MTL file, or null.
        /// </summary>
        private sealed class MtlColor
        {
            public Color Diffuse;
            public Color Emission;
            public string Texture;
        }

        // MTL: los colores Kd y Ke se pasan de lineal a gamma.
        private static Dictionary<string, MtlColor> ReadMtl(string path)
        {
            var colors = new Dictionary<string, MtlColor>();
            // A null or missing MTL path yields an empty map, so every material falls back to gray
            // diffuse and no emission.
            if (path == null || !File.Exists(path)) return colors;
            var inv = CultureInfo.InvariantCulture;
            MtlColor current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var t = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                // Only the last token's file name is kept, resolved in the MTL file's folder;
                // backslashes are turned into slashes first so Windows-style folders are dropped
                // as well.
                if (current != null && t[0] == "map_Kd" && t.Length > 1)
                {
                    current.Texture = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(t[t.Length - 1].Replace('\\', '/')));
                    continue;
                }
                if (t[0] == "newmtl" && t.Length > 1)
                {
                    // New entries start gray with black emission; a repeated name replaces the
                    // earlier entry.
                    current = new MtlColor { Diffuse = Color.gray, Emission = Color.black };
                    colors[t[1]] = current;
                }
                else if (current != null && t.Length >= 4 && (t[0] == "Kd" || t[0] == "Ke"))
                {
                    // Only the first three values are used, and alpha stays 1.
                    var c = new Color(Mathf.LinearToGammaSpace(float.Parse(t[1], inv)),
                                      Mathf.LinearToGammaSpace(float.Parse(t[2], inv)),
                                      Mathf.LinearToGammaSpace(float.Parse(t[3], inv)));
                    if (t[0] == "Kd") current.Diffuse = c;
                    else current.Emission = c;
                }
            }
            return colors;
        }

        // Material por subgrupo: copia de la plantilla (o de un shader del juego)
        // con las texturas y colores del MTL.
        public static Material[] Materials(List<string> names, Material template, string mtlPath)
        {
            var colors = ReadMtl(mtlPath);
            var materials = new Material[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                // This shader is only used when no template is given.
                var shader = MagicMaterials.FindShader("Custom/Piece") ?? MagicMaterials.FindShader("Custom/Lit") ?? MagicMaterials.FindShader("Sprites/Default");
                // Each slot gets a new material instance passed through MagicMaterials.Counted;
                // with neither template nor shader, the slot stays null.
                var mat = template != null ? MagicMaterials.Counted(new Material(template)) : (shader != null ? MagicMaterials.Counted(new Material(shader)) : null);
                // Skipping leaves materials[i] null, so the array still has one slot per name.
                if (mat == null) continue;
                mat.name = "MT_" + names[i];

                if (!colors.ContainsKey(names[i]))
                {
                    // Exportadores con sufijo: "hoja_aurelia.001" ↔ "hoja_aurelia".
                    int dot = names[i].LastIndexOf('.');
                    MtlColor duplicate;
                    // The match is stored under the suffixed name, so the lookup below and any
                    // later repeat of the name hit directly; dot > 0 ignores names that begin with
                    // a dot.
                    if (dot > 0 && colors.TryGetValue(names[i].Substring(0, dot), out duplicate)) colors[names[i]] = duplicate;
                }
                MtlColor c;
                colors.TryGetValue(names[i], out c);
                var diffuse = c != null ? c.Diffuse : Color.gray;
                var emission = c != null ? c.Emission : Color.black;
                var albedo = c != null && c.Texture != null ? LoadTexture(c.Texture) : null;

                // Without an MTL texture a white texture is used, so the diffuse color alone
                // shows.
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo != null ? albedo : Texture2D.whiteTexture);
                // Sin mapa normal; el color difuso del MTL tiñe la textura.
                if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", diffuse);

                // Emission is turned on only when some channel exceeds 0.01, then boosted 1.5
                // times; StoneColor later reads this same keyword and color.
                if (emission.maxColorComponent > 0.01f && mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", emission * 1.5f);
                }
                materials[i] = mat;
            }
            return materials;
        }

        // El modelo sustituye al visual de la base; los objetos de la base no se
        // borran, pero dejan de verse.
        public static void ReplaceVisual(GameObject itemPrefab, Mesh mesh, Material[] mats,
            Vector3 handEuler, Vector3 handOffset, Vector3? groundEuler)
        {
            // Looked up before anything changes; whether attach exists decides between the hand
            // pose and the ground pose.
            var attach = itemPrefab.transform.Find("attach");
            // Passing true includes inactive children, so hidden base parts are disabled too.
            foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Las luces de la base se apagan y toman el color de las piedras del set.
            var stones = StoneColor(mats);
            foreach (var light in itemPrefab.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
                light.color = stones;
            }

            // Igual con las partículas de la base: se desactivan y se repintan
            // con el mismo color.
            foreach (var fx in itemPrefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The particle module structs write through to their system, so changing these
                // copies takes effect.
                var emission = fx.emission;
                emission.enabled = false;
                var main = fx.main;
                main.startColor = stones;
            }

            // Without an attach child, groundEuler defaults to a 90° turn around Z and the offset
            // is zero; handOffset is then unused.
            if (attach != null) Add(attach, "MT_Modelo", mesh, mats, Quaternion.Euler(handEuler), handOffset);
            else Add(itemPrefab.transform, "MT_ModeloSuelo", mesh, mats, Quaternion.Euler(groundEuler ?? new Vector3(0f, 0f, 90f)), Vector3.zero);
        }

        // El color de las piedras: el emisor dominante del set. Si no hay
        // emisores, un blanco cálido.
        private static Color StoneColor(Material[] mats)
        {
            // Keeps the strongest emission among materials with _EMISSION enabled, then divides by
            // its largest channel so that channel becomes 1; e.g. (0.6, 0.3, 0) becomes (1, 0.5,
            // 0).
            var best = Color.black;
            foreach (var m in mats)
            {
                if (m == null || !m.HasProperty("_EmissionColor") || !m.IsKeywordEnabled("_EMISSION")) continue;
                var e = m.GetColor("_EmissionColor");
                if (e.maxColorComponent > best.maxColorComponent) best = e;
            }
            // Same 0.01 cutoff that Materials uses to turn emission on.
            if (best.maxColorComponent <= 0.01f) return new Color(1f, 0.9f, 0.7f);
            return best / best.maxColorComponent;
        }

        private static void Add(Transform parent, string name, Mesh mesh, Material[] mats, Quaternion rot, Vector3 pos)
        {
            var go = new GameObject(name);
            // Passing false keeps rot and pos as local values relative to parent.
            go.transform.SetParent(parent, false);
            go.transform.localRotation = rot;
            go.transform.localPosition = pos;
            // Shared references, so one mesh and one material set serve every instance of the
            // prefab.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            // Mismo layer que el objeto padre.
            go.layer = parent.gameObject.layer;
        }
    }
}
