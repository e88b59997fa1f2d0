using System;
using BepInEx.Logging;
using UnityEngine;

namespace PRIRONOR.Guild.Models
{
    /// <summary>
    /// Replaces the visuals of a source prefab with a bundled Guild model mesh,
    /// materials and a box collider fitted to the model.
    /// </summary>
    internal static class GuildPieceModel
    {
        /// <returns>True only after the model mesh exists on the prefab.</returns>
        internal static bool Apply(GameObject prefab, string modelName,
                                   bool excludeOverhangs, ManualLogSource logger,
                                   bool preserveEffects = false)
        {
            if (prefab == null) return false;
            GuildModelAssets.Model model;
            // A load failure is logged and reported as false, so the prefab's original visuals
            // stay in place.
            try { model = GuildModelAssets.LoadAtRegistration(modelName); }
            catch (Exception e)
            {
                logger?.LogError("Could not load original Guild model " + modelName + ": " + e);
                return false;
            }
            if (model == null)
            {
                logger?.LogError("Original Guild model is unavailable: " + modelName + ".");
                return false;
            }

            // Hide every source visual; particle renderers stay when effects are preserved.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (!preserveEffects || !(renderer is ParticleSystemRenderer))
                    renderer.enabled = false;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            // Snow variants are cleared so WearNTear cannot swap the hidden source meshes back in.
            if (wear != null) { wear.m_snow = null; wear.m_snowWorn = null; wear.m_snowBroken = null; }
            // Trigger volumes stay; solid source colliders are disabled.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                if (!collider.isTrigger) collider.enabled = false;
            if (!preserveEffects)
            {
                foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
                { particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); ParticleSystem.EmissionModule emission = particles.emission; emission.enabled = false; }
                foreach (Light phantom in prefab.GetComponentsInChildren<Light>(true)) phantom.enabled = false;
            }
            // LOD groups could re-enable the hidden source renderers.
            foreach (LODGroup lodGroup in prefab.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lodGroup);

            // The model lives on a child that cancels the prefab's world scale.
            var proxy = new GameObject("MT_Guild_Model_" + modelName)
            { layer = prefab.layer };
            proxy.transform.SetParent(prefab.transform, false);
            Vector3 source = prefab.transform.lossyScale;
            // The child's scale is set so the model shows at its own size whatever scale the
            // prefab has.
            proxy.transform.localScale = new Vector3(
                Reciprocal(source.x), Reciprocal(source.y), Reciprocal(source.z));
            // Without materials (headless) only the collider is added.
            if (model.Materials.Length > 0)
            {
                proxy.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
                proxy.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
            }

            BoxCollider box = proxy.AddComponent<BoxCollider>();
            Bounds bounds = model.Mesh.bounds;
            // A thin slice is removed from the bottom of the collider so the
            // piece does not sit on vertices slightly below its anchor.
            const float sliceHeight = 0.05f;
            // At most a quarter of the height is removed, so short models keep most of their
            // collider. A height of 0.1 removes 0.025.
            float railRemoval = Mathf.Min(sliceHeight, bounds.size.y * 0.25f);
            box.center = bounds.center + Vector3.up * (railRemoval * 0.5f);
            // The minimum size keeps the collider from collapsing on flat or tiny meshes.
            box.size = Vector3.Max(
                new Vector3(bounds.size.x, bounds.size.y - railRemoval, bounds.size.z),
                new Vector3(0.05f, 0.03f, 0.05f));
            if (excludeOverhangs)
                ExcludeOverhangs(box, model.Mesh, bounds);
            // Ties the model's reference count to the life of this child.
            proxy.AddComponent<GuildModelAssetLifetime>().Initialize(modelName);
            logger?.LogInfo("Restored original Guild model " + modelName +
                           " (" + model.Mesh.vertexCount + " vertices).");
            return true;
        }

        private static float Reciprocal(float value)
        {
            // Near-zero scales fall back to 1 to avoid dividing by about zero.
            return Mathf.Abs(value) > 0.001f ? 1f / value : 1f;
        }

        private static void ExcludeOverhangs(BoxCollider box, Mesh mesh, Bounds bounds)
        {
            // Only vertices in the lowest 40% of the height set the collider's width and depth,
            // leaving out parts that stick out higher up.
            float cutoff = bounds.min.y + bounds.size.y * 0.40f;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector3 vertex in mesh.vertices)
            {
                if (vertex.y > cutoff) continue;
                minX = Mathf.Min(minX, vertex.x); maxX = Mathf.Max(maxX, vertex.x);
                minZ = Mathf.Min(minZ, vertex.z); maxZ = Mathf.Max(maxZ, vertex.z);
            }
            // If no vertex falls under the cutoff, the full-bounds box is kept.
            if (minX > maxX || minZ > maxZ) return;
            box.center = new Vector3((minX + maxX) * 0.5f, box.center.y, (minZ + maxZ) * 0.5f);
            box.size = new Vector3(
                Mathf.Max(0.05f, maxX - minX), box.size.y, Mathf.Max(0.05f, maxZ - minZ));
        }
    }
}
