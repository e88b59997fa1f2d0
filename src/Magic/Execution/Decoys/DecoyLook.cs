/*
 * DecoyLook dresses decoy bodies in an earth look on peers that draw visuals, and disables itself
 * on a headless peer. Start fetches one static earth material, then every 0.5 s Step reapplies it
 * to the renderers in the body's children. When custom effects are on, each step also spawns a
 * small burst of dust 1 m above the body.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Decoys {
    /// <summary>
    /// Keeps every renderer of a decoy dressed in an earth material and,
    /// when custom effects are on, lets a little dust trickle off it.
    /// </summary>
    internal sealed class DecoyLook : MonoBehaviour {
        private UnityEngine.Material _material;
        private void Start() {
            if (ElementalVfxRpc.Headless) { enabled = false; return; }
            _material = Earth();
            InvokeRepeating(nameof(Step), 0.05f, 0.5f);
        }
        private void OnDisable() { CancelInvoke(); }
        /// <summary>
        /// Repeated dressing also covers renderers that appear or change after the first pass.
        /// </summary>
        private void Step() {
            Dress();
            if (!MagicVfxSettings.CustomEffects) return;
            MagicParticles.Spawn(transform.position + Vector3.up, new MagicParticles.Config {
                ColorA = new Color(0.45f, 0.30f, 0.16f, 1f), ColorB = new Color(0.62f, 0.45f, 0.26f, 1f),
                LifeMin = 0.6f, LifeMax = 1.0f, SpeedMin = 0.2f, SpeedMax = 0.8f, SizeMin = 0.05f, SizeMax = 0.12f,
                Gravity = 1.4f, Radius = 0.45f, Burst = 4, Additive = false, FadeIn = 0.02f, Grow = 0.9f }, null);
        }
        /// <summary>
        /// Particle and line renderers keep their own materials; sharedMaterials is written only
        /// when some slot differs, so later passes usually just read.
        /// </summary>
        private void Dress() {
            if (_material == null) return;
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++) {
                Renderer renderer = renderers[index];
                if (renderer == null || renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
                UnityEngine.Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int slot = 0; slot < materials.Length; slot++)
                    if (materials[slot] != _material) { materials[slot] = _material; changed = true; }
                if (changed) renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// One shared earth material, copied from a vanilla rock and tinted.
        /// </summary>
        private static UnityEngine.Material _earth;
        /// <summary>
        /// Built once and cached statically; it falls back to a second rock prefab, and returns
        /// null when neither is found, which leaves Dress doing nothing.
        /// </summary>
        private static UnityEngine.Material Earth() {
            if (_earth != null) return _earth;
            GameObject prefab = MagicFx.Prefab("rock4_forest") ?? MagicFx.Prefab("Rock_3");
            MeshRenderer source = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            if (source == null || source.sharedMaterial == null) return null;
            // The copy is tinted and its texture tiled three times; DontUnloadUnusedAsset keeps it
            // from being unloaded as unused.
            _earth = MagicMaterials.Counted(new UnityEngine.Material(source.sharedMaterial) { name = "MT_EarthDecoyBody",
                hideFlags = HideFlags.DontUnloadUnusedAsset });
            if (_earth.HasProperty("_Color")) _earth.SetColor("_Color", new Color(0.78f, 0.52f, 0.28f, 1f));
            _earth.mainTextureScale = new Vector2(3f, 3f);
            return _earth;
        }
    }
}
