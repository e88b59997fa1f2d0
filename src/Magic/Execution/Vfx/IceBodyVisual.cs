/*
 * Puts an ice shell over every mesh or skinned mesh renderer under a Character, drawn with
 * IceBodyMaterial's material and one shared _Coverage value. Show adds or reuses the component,
 * sets coverage and resets the end time. It builds shells through RefreshMeshes only when the
 * component was disabled or has none, so later calls just update those values. Each frame
 * LateUpdate mirrors every source's visibility and turns the component off at the end time.
 * Disabling or destroying it destroys all shells.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Full-mesh ice body. Every renderer under the creature gets a shell that shares
// that renderer's Mesh (SkinnedMeshRenderer shells follow the same bones).
// Shells are built when the effect starts and afterwards only toggled to follow
// the source renderers' enabled state.
internal sealed class IceBodyVisual : MonoBehaviour {
    private static readonly int Coverage = Shader.PropertyToID("_Coverage");

    private sealed class Shell {
        internal Renderer Source;
        internal Renderer Copy;
    }

    /// <summary>
    /// Each entry pairs a source renderer with its shell, so visibility can be mirrored without
    /// searching again.
    /// </summary>
    private readonly List<Shell> _shells = new List<Shell>();
    /// <summary>
    /// A reused buffer for the renderer search in RefreshMeshes.
    /// </summary>
    private readonly List<Renderer> _sources = new List<Renderer>();
    private MaterialPropertyBlock _properties;
    private float _until;

    internal static void Show(Character target, float seconds, bool frozen, float coverage = -1f) {
        if (target == null || seconds <= 0f) return;
        IceBodyVisual visual = target.GetComponent<IceBodyVisual>();
        if (visual == null) visual = target.gameObject.AddComponent<IceBodyVisual>();
        if (visual._properties == null) visual._properties = new MaterialPropertyBlock();
        // An explicit coverage is clamped to 0..1; otherwise frozen gives 1 and not frozen gives
        // 0.6. For example, 1.4 becomes 1, and -1 with frozen false becomes 0.6.
        visual._properties.SetFloat(Coverage,
            coverage >= 0f ? Mathf.Clamp01(coverage) : frozen ? 1f : 0.6f);
        visual._until = Time.time + seconds;
        // While shells exist and the component is on, a repeat Show changes only coverage and the
        // end time.
        if (!visual.enabled || visual._shells.Count == 0) {
            visual.enabled = true;
            visual.RefreshMeshes();
        }
    }

    internal static void Hide(Character target) {
        if (target == null) return;
        IceBodyVisual visual = target.GetComponent<IceBodyVisual>();
        // Disabling already runs Cleanup through OnDisable, so this second call finds the list
        // empty.
        if (visual != null) { visual.enabled = false; visual.Cleanup(); }
    }

    // Rebuilds all shells from the creature's current renderers.
    internal void RefreshMeshes() {
        if (!enabled || _properties == null) return;
        // Old shells are removed first so repeated refreshes do not stack copies.
        Cleanup();
        Material shellMaterial = IceBodyMaterial.Load();
        if (shellMaterial == null) return;

        GetComponentsInChildren(true, _sources);
        for (int s = 0; s < _sources.Count; s++) {
            Renderer source = _sources[s];
            // Skips objects named with the MT_ prefix, which includes the shells themselves, so
            // shells are never copied.
            if (source == null || source.name.StartsWith("MT_")) continue;
            // Skip non-body renderers: VFX and trails cannot be mesh-copied usefully.
            if (source is ParticleSystemRenderer || source is TrailRenderer || source is LineRenderer) continue;

            Mesh mesh = null;
            SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
            if (skinned != null) mesh = skinned.sharedMesh;
            else if (source is MeshRenderer) {
                MeshFilter filter = source.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            if (mesh == null) continue;

            GameObject copyObject = new GameObject("MT_IceBodyShell") { layer = source.gameObject.layer };
            // Parented with local identity, so each shell follows its source's transform exactly.
            copyObject.transform.SetParent(source.transform, false);
            Renderer copy;
            if (skinned != null) {
                var copySkinned = copyObject.AddComponent<SkinnedMeshRenderer>();
                copySkinned.sharedMesh = mesh;
                // Sharing the bones and root bone makes the shell deform with the same skeleton as
                // the source.
                copySkinned.bones = skinned.bones;
                copySkinned.rootBone = skinned.rootBone;
                copySkinned.quality = skinned.quality;
                copySkinned.localBounds = skinned.localBounds;
                copy = copySkinned;
            } else {
                copyObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy = copyObject.AddComponent<MeshRenderer>();
            }
            // One material slot per submesh, so every part of the mesh is covered.
            var materials = new Material[mesh.subMeshCount];
            for (int m = 0; m < materials.Length; m++) materials[m] = shellMaterial;
            copy.sharedMaterials = materials;
            copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            copy.receiveShadows = false;
            copy.enabled = source.enabled && source.gameObject.activeInHierarchy;
            copy.SetPropertyBlock(_properties);
            _shells.Add(new Shell { Source = source, Copy = copy });
        }
    }

    private void LateUpdate() {
        // Setting enabled to false fires OnDisable, which destroys the shells.
        if (Time.time >= _until) { enabled = false; return; }
        for (int s = 0; s < _shells.Count; s++) {
            Shell shell = _shells[s];
            if (shell.Copy == null) continue;
            // Mirror renderer toggling (LOD switches, limb visibility) without
            // any allocation or mesh work.
            shell.Copy.enabled = shell.Source != null && shell.Source.enabled &&
                                 !shell.Source.forceRenderingOff && shell.Source.gameObject.activeInHierarchy;
            // Applied again every frame so coverage changed by a later Show reaches existing
            // shells.
            shell.Copy.SetPropertyBlock(_properties);
        }
    }

    private void Cleanup() {
        for (int s = 0; s < _shells.Count; s++) {
            // The shell is disabled first because Destroy only takes effect at the end of the
            // frame.
            if (_shells[s].Copy != null) { _shells[s].Copy.enabled = false; Destroy(_shells[s].Copy.gameObject); }
        }
        _shells.Clear();
    }

    private void OnDisable() => Cleanup();
    private void OnDestroy() => Cleanup();
}
