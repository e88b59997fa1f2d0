/*
 * Replaces the clone's visible human look with Orsted's rigged model. It loads either a single
 * whole-model rig or the separate piece rigs, builds meshes skinned to the body renderer's bones,
 * and mounts them with a copy of the body material carrying Orsted's colour texture. Each mesh is
 * sunk at the torso and shoulders before mounting; arm capsules are then added and the cloth
 * colliders are fitted to the mounted renderers. A failure before mounting leaves the human body
 * in place and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Visual
{
    /// <summary>
    /// Applies Orsted's rigged model and colour to the already instantiated human clone;
    /// the model is skinned to the human body's own bones.
    /// </summary>
    internal static class OrstedSkin
    {
        private static readonly string[] Pieces = { "casco", "torso", "piernas" };
        /// <summary>
        /// The Models folder beside this assembly's file, where the rig and texture files are
        /// looked up.
        /// </summary>
        internal static string ModelDirectory
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(OrstedSkin).Assembly.Location), "Models"); }
        }

        internal static bool Apply(GameObject prefab)
        {
            SkinnedMeshRenderer body = Body(prefab);
            if (body == null || body.sharedMesh == null || body.bones == null) { UnityEngine.Debug.LogWarning("[MT.SevenPowers] Orsted: no skinned body; he keeps the human body."); return false; }

            var rigs = new List<PowerRigSkin.Rig>();
            // The whole-model rig is preferred; the piece rigs are tried only when it fails to
            // load, and any piece that fails to load is left out.
            PowerRigSkin.Rig one = Load("modelo");
            if (one != null) rigs.Add(one);
            else
                for (int i = 0; i < Pieces.Length; i++) { PowerRigSkin.Rig rig = Load(Pieces[i]); if (rig != null) rigs.Add(rig); }
            if (rigs.Count == 0) { UnityEngine.Debug.LogWarning("[MT.SevenPowers] Orsted: Models/orsted_*_rig.txt(.gz) missing."); return false; }

            // Keep Valheim's body material/shader and replace its base map with Orsted's colour.
            var sharedMaterial = new Material(body.sharedMaterial);
            Texture2D colour = LoadTexture();
            // The bump map is cleared only when a colour texture loaded; _Color is set to white
            // either way, so the base map is not tinted.
            if (colour != null)
            {
                sharedMaterial.mainTexture = colour;
                if (sharedMaterial.HasProperty("_BumpMap")) sharedMaterial.SetTexture("_BumpMap", null);
            }
            if (sharedMaterial.HasProperty("_Color")) sharedMaterial.color = Color.white;

            var meshes = new List<Mesh>();
            for (int i = 0; i < rigs.Count; i++)
            {
                Mesh mesh = OnBody(rigs[i], body);
                if (mesh != null && mesh.vertexCount > 0 && mesh.triangles.Length != 0) meshes.Add(mesh);
            }
            // The copied material is destroyed on this path because no renderer will use it.
            if (meshes.Count == 0) { UnityEngine.Debug.LogError("[MT.SevenPowers] Orsted: the rig produced no valid mesh; he keeps the human body."); UnityEngine.Object.Destroy(sharedMaterial); return false; }

            // The base look is hidden only once at least one valid mesh exists.
            PowerRigSkin.HideBaseLook(prefab);

            Transform root = prefab.transform, bodyTransform = body.transform;
            // Root forward and up are converted into the body renderer's local space, which is the
            // space CapeSink compares normals in.
            Vector3 localForward = bodyTransform.InverseTransformDirection(root.forward).normalized;
            Vector3 localUp = bodyTransform.InverseTransformDirection(root.up).normalized;
            var mounted = new List<SkinnedMeshRenderer>(meshes.Count);
            for (int i = 0; i < meshes.Count; i++)
            {
                CapeSink.Apply(meshes[i], body.bones, localForward, localUp, bodyTransform.lossyScale.x);
                mounted.Add(Mount(body, meshes[i], sharedMaterial));
            }
            // Arms are added before Fit, so the new arm capsules are widened too when mounted
            // vertices sit on their bones; both returned counts are ignored.
            ClothEnvelope.AddArms(prefab, body.bones);
            ClothEnvelope.Fit(prefab, mounted);
            return true;
        }

        private static SkinnedMeshRenderer Body(GameObject prefab)
        {
            return PowerRigSkin.Body(prefab);
        }

        internal static string CleanBoneName(string n) { return PowerRigSkin.CleanBoneName(n); }

        private static Mesh OnBody(PowerRigSkin.Rig rig, SkinnedMeshRenderer body)
        {
            return PowerRigSkin.OnBody(rig, body, "MT_Orsted");
        }

        private static SkinnedMeshRenderer Mount(SkinnedMeshRenderer body, Mesh mesh, Material material)
        {
            return PowerRigSkin.Mount(body, mesh, material, "MT_Orsted_Model");
        }

        private static PowerRigSkin.Rig Load(string piece)
        {
            return PowerRigSkin.Load(ModelDirectory, "orsted_" + piece + "_rig.txt");
        }

        private static Texture2D LoadTexture()
        {
            return PowerRigSkin.LoadTexture(ModelDirectory, "orsted_cuerpo_color.png", "MT_Orsted_Color");
        }
    }
}
