/*
 * Plays a short ice impact at a point: a sphere primitive sized to the radius, drawn with a
 * per-instance copy of a bundle material, plus a single burst of 40 frost particles. Update
 * advances the material's _Age for one second and then destroys the object. Disabling the object
 * frees the copied material and destroys it too.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Ice Lance's impact: an invisible sphere whose material distorts the scene behind
// it, plus a burst of frost shards flying outward. The material needs the camera's
// depth texture.
internal sealed class IceLanceImpactVisual : MonoBehaviour {
    private static readonly int Age = Shader.PropertyToID("_Age");

    private Material _material;
    private float _age;

    internal static void Preload() {
        PRIRONOR.Visuals.VisualBundles.Material("MT_IceLanceImpact", "mt_ice_lance");
    }

    internal static void Show(Vector3 center, float radius, int rank) {
        if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
        Material prefab = PRIRONOR.Visuals.VisualBundles.Material("MT_IceLanceImpact", "mt_ice_lance");
        if (prefab == null) return;
        Camera camera = Camera.main;
        // Depth rendering is turned on for the main camera and left on.
        if (camera != null) camera.depthTextureMode |= DepthTextureMode.Depth;

        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "MT_IceLanceImpact";
        // The collider is disabled at once because Destroy is deferred, so it never blocks physics
        // in the meantime.
        var collider = go.GetComponent<Collider>();
        collider.enabled = false;
        Object.Destroy(collider);
        go.transform.position = center;
        // Unity's sphere primitive has a diameter of 1, so scaling by 2 * radius gives the
        // requested radius.
        go.transform.localScale = Vector3.one * radius * 2f;

        var visual = go.AddComponent<IceLanceImpactVisual>();
        visual._material = MagicMaterials.Counted(new Material(prefab));
        // Rank is scaled to 0..1: rank 3 gives 0.5, and rank 6 or higher gives 1.
        visual._material.SetFloat("_Intensity", Mathf.Clamp01(rank / 6f));
        visual._material.SetFloat(Age, 0f);
        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = visual._material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        // Frost shards thrown outward along the shockwave.
        MagicParticles.Spawn(center, new MagicParticles.Config {
            ColorA = new Color(0.7f, 0.9f, 1f), ColorB = new Color(0.3f, 0.65f, 1f),
            Burst = 40, Max = 40, Radius = 0.2f,
            LifeMin = 0.2f, LifeMax = 0.5f, SpeedMin = radius, SpeedMax = radius * 1.5f,
            SizeMin = 0.04f, SizeMax = 0.12f, Gravity = 0.2f,
        });
    }

    private void Update() {
        _age += Time.deltaTime;
        // The effect lasts one second and then removes itself.
        if (_age >= 1f) { Destroy(gameObject); return; }
        _material.SetFloat(Age, _age);
    }

    private void OnDisable() {
        if (_material != null) Destroy(_material);
        _material = null;
        // Disabling also ends the effect, so the object never lingers without a material.
        Destroy(gameObject);
    }
}
