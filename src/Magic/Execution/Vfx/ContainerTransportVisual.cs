/*
 * Builds a ghost copy of a container's visible meshes under a new root object, then moves and
 * tints that copy to preview a placement. Create must run first and returns null when headless.
 * Every preview mesh shares the one material the ghost owns, so Show recolors all of them with a
 * single call. Destroying the ghost destroys that material.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    // Ghost preview for container transport: a clone of the container's meshes, recolored by
    // whether the destination is valid.
    internal sealed class ContainerTransportVisual : MonoBehaviour
    {
        private Material _material;

        internal static ContainerTransportVisual Create(Container container)
        {
            // A null result is possible here, so callers must check for it before calling Show.
            if (ElementalVfxRpc.Headless) { return null; }
            var transportGhost = new GameObject("MT_ContainerPlacementGhost");
            transportGhost.transform.SetPositionAndRotation(container.transform.position,
                container.transform.rotation);
            var ghost = transportGhost.AddComponent<ContainerTransportVisual>();
            ghost._material = MagicMaterials.Counted(new Material(
                MagicMaterials.Particles(false, Texture2D.whiteTexture, -1)));
            // Only active children are collected; disabled renderers and filters without a mesh
            // are skipped below.
            MeshFilter[] meshes = container.GetComponentsInChildren<MeshFilter>(false);
            // Child poses are stored relative to the container, so the ghost root can later take
            // any destination pose. For example, a child 1 m to the container's right stays 1 m to
            // the ghost root's right after Show rotates the root.
            Quaternion inverse = Quaternion.Inverse(container.transform.rotation);
            for (int i = 0; i < meshes.Length; i++)
            {
                var source = meshes[i].GetComponent<MeshRenderer>();
                if (source == null || !source.enabled || meshes[i].sharedMesh == null)
                { continue; }
                var preview = new GameObject("PreviewMesh");
                preview.transform.SetParent(transportGhost.transform, false);
                preview.transform.localPosition = inverse *
                    (meshes[i].transform.position - container.transform.position);
                preview.transform.localRotation = inverse * meshes[i].transform.rotation;
                // The child's world scale becomes its local scale under the unscaled root, so
                // nested scaling is kept.
                preview.transform.localScale = meshes[i].transform.lossyScale;
                preview.AddComponent<MeshFilter>().sharedMesh = meshes[i].sharedMesh;
                var renderer = preview.AddComponent<MeshRenderer>();
                // Each submesh gets its own slot, all filled with the shared ghost material, so no
                // submesh draws with its original material.
                Material[] materials = new Material[meshes[i].sharedMesh.subMeshCount];
                for (int m = 0; m < materials.Length; m++) { materials[m] = ghost._material; }
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return ghost;
        }

        internal void Show(Vector3 destination, Quaternion rotation, bool valid)
        {
            transform.SetPositionAndRotation(destination, rotation);
            Color color = valid ? new Color(0.6f, 0.35f, 0.95f, 0.3f)
                : new Color(0.9f, 0.3f, 0.2f, 0.25f);
            // Either property name may be the one the shader uses; setting each one that exists
            // covers both cases.
            if (_material.HasProperty("_TintColor")) { _material.SetColor("_TintColor", color); }
            if (_material.HasProperty("_Color")) { _material.SetColor("_Color", color); }
        }

        private void OnDestroy()
        {
            if (_material != null) { Object.Destroy(_material); }
        }
    }
}
