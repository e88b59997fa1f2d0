/*
 * Turns a cloned gate into an open timber archway. It switches off the door behaviour and every
 * collider and renderer, except those on objects named with the MT_Arch_ prefix. It then builds
 * one MT_Arch_Built child holding four posts and two lintels. The pass runs on the prefab at
 * registration and again in Awake and Start on each instance; the prefix exemption and the marker
 * check stop those repeats from hiding the new timber or building it twice. Meshes and materials
 * come from the pole and beam prefabs when found, otherwise from the gate's own first mesh and
 * material.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    internal sealed class GuildCampGate : MonoBehaviour
    {
        /// <summary>
        /// Name of the child holding the built timber; its presence marks the archway as already
        /// built.
        /// </summary>
        private const string ArchMarkerName = "MT_Arch_Built";
        
        private void Awake()
        {
            // ZNetScene may not exist yet; both prefabs are then null and the archway falls back
            // to the gate's own mesh and material.
            var pole = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_pole2") : null;
            var beam = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_beam") : null;
            ConfigureAsOpenArchway(gameObject, pole, beam);
        }

        /// <summary>
        /// Repeats the Awake pass; the marker check prevents a second archway, while the disabling
        /// steps simply run again.
        /// </summary>
        private void Start()
        {
            var pole = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_pole2") : null;
            var beam = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_beam") : null;
            ConfigureAsOpenArchway(gameObject, pole, beam);
        }

        internal static void ConfigureAsOpenArchway(GameObject root, GameObject polePrefab, GameObject beamPrefab)
        {
            if (root == null) return;

            var door = root.GetComponent<Door>();
            if (door != null) door.enabled = false;

            // Includes inactive children. Colliders named MT_Arch_ are the archway's own
            // BoxColliders and must stay on, or the posts would lose collision on the second pass.
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.transform.name.StartsWith("MT_Arch_", StringComparison.Ordinal)) continue;
                collider.enabled = false;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            Material material = null;
            Mesh mesh = null;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                // Keeps the first non-null shared material found, as a fallback when neither
                // prefab supplies one.
                material = material != null ? material : renderer.sharedMaterial;
                var filter = renderer.GetComponent<MeshFilter>();
                if (mesh == null && filter != null && filter.sharedMesh != null) mesh = filter.sharedMesh;
                if (!renderer.transform.name.StartsWith("MT_Arch_", StringComparison.Ordinal))
                    renderer.enabled = false;
            }

            // Everything below runs once per object: when the marker exists, the hiding above was
            // still reapplied but no timber is added.
            if (root.transform.Find(ArchMarkerName) != null) return;
            var archway = new GameObject(ArchMarkerName);
            archway.transform.SetParent(root.transform, false);
            archway.transform.localPosition = Vector3.zero;
            archway.transform.localRotation = Quaternion.identity;

            // The pole mesh falls back to the gate's mesh, and the beam mesh falls back to the
            // pole mesh, so the lintels copy whatever the posts use.
            var poleMesh = ExtractMesh(polePrefab, out var poleMaterial) ?? mesh;
            if (poleMaterial != null) material = poleMaterial;
            var beamMesh = ExtractMesh(beamPrefab, out var beamMaterial) ?? poleMesh;
            // The pole material wins; the beam material is used for the posts only when no other
            // material was found.
            if (material == null && beamMaterial != null) material = beamMaterial;
            const float opening = 1.9f;
            const float postHeight = 2f;
            const float linelH = 3.65f;
            // side takes -1 then 1, putting posts at x = -1.9 and x = 1.9; each side stacks a low
            // post centred at y = 1 and a high one at y = 2.8, each with a 2 m tall collider.
            for (var side = -1; side <= 1; side += 2)
            {
                var x = side * opening;
                CreateTimberMember(archway.transform, "MT_Arch_PostLow_" + side, poleMesh, material, new Vector3(x, 1f, 0f), Quaternion.identity, new Vector3(1f, 1f, 1f), new Vector3(0.28f, postHeight, 0.28f));
                CreateTimberMember(archway.transform, "MT_Arch_PostHigh_" + side, poleMesh, material, new Vector3(x, 2.8f, 0f), Quaternion.identity, new Vector3(1f, 1f, 1f), new Vector3(0.28f, postHeight, 0.28f));
            }
            // The 90° yaw turns the 2 m collider axis onto x, so the left lintel spans x -2 to 0
            // and the right spans 0 to 2 at height 3.65, together reaching past both posts.
            CreateTimberMember(archway.transform, "MT_Arch_LintelL", beamMesh, beamMaterial != null ? beamMaterial : material, new Vector3(-1f, linelH, 0f), Quaternion.Euler(0f,90f,0f), Vector3.one, new Vector3(0.26f, 0.26f, 2f));
            CreateTimberMember(archway.transform, "MT_Arch_LintelR", beamMesh, beamMaterial != null ? beamMaterial : material, new Vector3(1f, linelH, 0f), Quaternion.Euler(0f,90f,0f), Vector3.one, new Vector3(0.26f, 0.26f, 2f));
        }
        
        /// <summary>
        /// Returns the first child mesh found, with its renderer's material when there is one;
        /// otherwise material stays null.
        /// </summary>
        private static Mesh ExtractMesh(GameObject prefab, out Material material)
        {
            material = null;
            if (prefab == null) return null;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer != null && renderer.sharedMaterial != null) material = renderer.sharedMaterial;
                return filter.sharedMesh;
            }
            return null;
        }
        
        private static void CreateTimberMember(Transform parent, string name, Mesh mesh, Material material, Vector3 localPos, Quaternion localRot, Vector3 localScale, Vector3 colliderSize)
        {
            var go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = localScale;
            // A member without both a mesh and a material gets no renderer and stays an invisible
            // collider.
            if (mesh != null && material != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            var collider = go.AddComponent<BoxCollider>();
            collider.size = colliderSize;
        }
    }
}
