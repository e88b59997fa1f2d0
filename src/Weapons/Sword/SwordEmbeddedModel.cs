/*
 * Loads an embedded model from an assembly's resources and mounts it on a weapon prefab in place
 * of the prefab's own visuals. AttachToWeapon calls Load, which pairs a cached Geometry with
 * materials. The Geometry is a mesh decoded by EmbeddedObjGeometry plus its material names. The
 * materials are cloned from the Club prefab's material and textured from the model's .mtl map_Kd
 * entries. Three static dictionaries cache results under the key "assembly name/model or file
 * name", and they store failures as null, so a missing resource is not looked up again.
 * LoadMaterials throws unless PrefabManager can already supply the "Club" prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Sword
{
    internal static class SwordEmbeddedModel
    {
        /// <summary>
        /// Finished ModelData per key. A null value records a model whose geometry was missing, so
        /// later Load calls return null at once.
        /// </summary>
        private static readonly Dictionary<string, ModelData> Cache =
            new Dictionary<string, ModelData>();
        /// <summary>
        /// Geometry per key, shared by Load and LoadGeometry, so every attachment of a model
        /// references one Mesh instance.
        /// </summary>
        private static readonly Dictionary<string, Geometry> Meshes =
            new Dictionary<string, Geometry>();
        /// <summary>
        /// Decoded textures per key, shared by every material whose .mtl entry names the same file.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures =
            new Dictionary<string, Texture2D>();

        // Attaches the sword model to the weapon prefab under the "attach" child
        // (or the prefab itself). It is built directly from the mesh as a plain
        // mesh renderer.
        public static GameObject AttachToWeapon(
            Assembly dll, GameObject prefab, string modelName,
            Vector3 rotation, Vector3 position, float scale = 1f)
        {
            // When the geometry is missing, Load returns null and the method leaves the prefab
            // untouched; its own visuals are not hidden in that case.
            ModelData data = Load(dll, modelName);
            if (data == null)
            {
                Debug.LogWarning("[PRIRONOR.Sword] Missing model " + modelName
                                 + "; keeping base weapon visual.");
                return null;
            }

            // Hide the vanilla visual: every renderer, particle system and light
            // of the prefab is disabled.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The true argument includes inactive children, so a renderer that is switched on
                // later is already disabled.
                r.enabled = false;
            }
            foreach (ParticleSystem p in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping with clear removes particles already emitted. Disabling the emission
                // module keeps the system from emitting if it is played again.
                p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = p.emission;
                emission.enabled = false;
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }

            // Find with a plain name only checks direct children of the root. An "attach"
            // transform nested deeper is not found, and the model then sits on the root.
            Transform hand = prefab.transform.Find("attach");
            GameObject parent = hand != null ? hand.gameObject : prefab;

            var go = new GameObject("MT_Model_" + modelName);
            // worldPositionStays is false, so the rotation, position and scale set next are all
            // relative to the parent.
            go.transform.SetParent(parent.transform, false);
            go.transform.localScale = Vector3.one * scale;
            go.transform.localRotation = Quaternion.Euler(rotation);
            go.transform.localPosition = position;

            // The cached mesh and materials are assigned as shared objects, so every sword built
            // from this model draws with the same instances; editing one changes them all.
            go.AddComponent<MeshFilter>().sharedMesh = data.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = data.Materials;
            // Takes the root prefab's layer even when the parent is the "attach" child.
            go.layer = prefab.layer;
            return go;
        }

        /// <summary>
        /// Materials are ordered like the Geometry's material names, one per entry.
        /// </summary>
        internal sealed class ModelData
        {
            public Mesh Mesh;
            public Material[] Materials;
        }

        /// <summary>
        /// Mesh plus the material names LoadMesh reported, kept in the order LoadMaterials turns
        /// into the materials array.
        /// </summary>
        private sealed class Geometry
        {
            internal Mesh Mesh;
            internal List<string> Materials;
        }


        /// <summary>
        /// An exception from LoadMaterials propagates before Cache is written, so the next call for
        /// the same key tries again. Only missing geometry is cached as a failure.
        /// </summary>
        internal static ModelData Load(Assembly dll, string modelName)
        {
            string key = dll.GetName().Name + "/" + modelName;
            ModelData cached;
            if (Cache.TryGetValue(key, out cached))
            {
                return cached;
            }

            Geometry geometry = GetGeometry(dll, modelName);
            if (geometry == null)
            {
                Cache[key] = null;
                return null;
            }

            var data = new ModelData
            {
                Mesh = geometry.Mesh,
                Materials = LoadMaterials(dll, modelName, geometry.Materials)
            };
            Cache[key] = data;
            return data;
        }



        // The raw geometry (shared mesh, no material): the mesh is referenced,
        // never copied.
        internal static Mesh LoadGeometry(Assembly dll, string modelName)
        {
            // Goes through the same Meshes cache as Load, so this returns the very Mesh instance
            // that attached models use, or null when the model has no geometry.
            return GetGeometry(dll, modelName)?.Mesh;
        }

        private static Geometry GetGeometry(Assembly dll, string modelName)
        {
            string key = dll.GetName().Name + "/" + modelName;
            Geometry cached;
            if (Meshes.TryGetValue(key, out cached))
            {
                return cached;
            }
            System.Collections.Generic.List<string> matNames;
            Mesh mesh = LoadMesh(dll, modelName, out matNames);
            // When LoadMesh returns no mesh, its material list is dropped and the key is cached as
            // null.
            Geometry geometry = mesh != null
                ? new Geometry { Mesh = mesh, Materials = matNames }
                : null;
            Meshes[key] = geometry;
            return geometry;
        }

        private static Stream OpenResource(Assembly dll, string filename)
        {
            // Every model, .mtl and texture file is looked up under "Models/". The callers treat a
            // null stream as an absent file.
            return ModuleResources.Open(dll, "Models/" + filename);
        }

        private static Material[] LoadMaterials(Assembly dll, string modelName,
                                                System.Collections.Generic.List<string> matNames)
        {
            Dictionary<string, string> mtl = ReadMtl(dll, modelName);
            // The template is the first MeshRenderer under the Club prefab, inactive ones
            // included. Each new material copies its shader and settings.
            Material template = PrefabManager.Instance.GetPrefab("Club")
                ?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            if (template == null || template.shader == null)
            {
                throw new InvalidOperationException(
                    "Embedded weapon materials require the vanilla Club prefab and its native material.");
            }
            var materials = new Material[matNames.Count];
            for (int i = 0; i < matNames.Count; i++)
            {
                Material mat = Presentation.SwordVisualResources.Counted(new Material(template));
                mat.name = "MT_" + matNames[i];
                Texture2D tex = null;
                string file;
                // A name with no map_Kd entry, or a model with no .mtl file, leaves tex null.
                if (mtl.TryGetValue(matNames[i], out file))
                {
                    tex = LoadTexture(dll, file);
                }
                if (mat.HasProperty("_MainTex"))
                {
                    // The white fallback replaces the texture copied from the Club material, so an
                    // untextured submesh does not show the Club's texture.
                    mat.SetTexture("_MainTex", tex != null ? (Texture)tex : Texture2D.whiteTexture);
                }
                if (mat.HasProperty("_BumpMap"))
                {
                    // Drops the normal map inherited from the Club material.
                    mat.SetTexture("_BumpMap", null);
                }
                if (mat.HasProperty("_Color"))
                {
                    // A white colour leaves the texture untinted.
                    mat.SetColor("_Color", Color.white);
                }
                materials[i] = mat;
            }
            return materials;
        }

        /// <summary>
        /// Maps material names to texture file names from the model's .mtl. For example, "newmtl
        /// Blade" followed by "map_Kd tex/blade.png" gives Blade → blade.png. The last token is
        /// taken, so options before the path are skipped, and GetFileName strips folders. A map_Kd
        /// before any newmtl is ignored, and a repeated map_Kd for one material overwrites the
        /// earlier one. A missing file gives an empty map.
        /// </summary>
        private static Dictionary<string, string> ReadMtl(Assembly dll, string modelName)
        {
            var result = new Dictionary<string, string>();
            using (Stream stream = OpenResource(dll, modelName + ".mtl"))
            {
                if (stream == null)
                {
                    return result;
                }
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    string current = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A null separator array splits on any whitespace, and blank or one-word
                        // lines are skipped below.
                        string[] tokens = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length < 2)
                        {
                            continue;
                        }
                        if (tokens[0] == "newmtl")
                        {
                            current = tokens[1];
                        }
                        else if (tokens[0] == "map_Kd" && current != null)
                        {
                            result[current] = Path.GetFileName(tokens[tokens.Length - 1]);
                        }
                    }
                }
            }
            return result;
        }

        internal static Texture2D LoadTextureDirect(Assembly dll, string filename)
        {
            // Uses the same Textures cache as the materials, so it returns the shared instance.
            return LoadTexture(dll, filename);
        }

        private static Texture2D LoadTexture(Assembly dll, string filename)
        {
            string key = dll.GetName().Name + "/" + filename;
            Texture2D cached;
            if (Textures.TryGetValue(key, out cached))
            {
                return cached;
            }
            try
            {
                using (Stream stream = OpenResource(dll, filename))
                {
                    if (stream == null)
                    {
                        // A missing file is cached as null and is not requested again.
                        return Textures[key] = null;
                    }
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // The 2×2 size is only a starting value: LoadImage resizes the texture to
                        // the decoded image. The true argument requests mipmaps, and clamping
                        // stops edge texels wrapping at UV borders.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.LoadImage(ms.ToArray());
                        return Textures[key] = tex;
                    }
                }
            }
            catch (Exception e)
            {
                // A read or decode error is logged once and cached as null, so later requests get
                // null without a retry.
                Debug.LogWarning("[PRIRONOR.Sword] Texture " + filename + ": " + e.Message);
                return Textures[key] = null;
            }
        }

        // Geometry decoding is delegated to PRIRONOR.Visuals.
        private static Mesh LoadMesh(Assembly dll, string modelName,
                                     out System.Collections.Generic.List<string> materials)
        {
            // Also returns the material names in the order that Geometry and LoadMaterials rely
            // on.
            return PRIRONOR.Visuals.EmbeddedObjGeometry.LoadMesh(dll, modelName, out materials);
        }
    }
}
