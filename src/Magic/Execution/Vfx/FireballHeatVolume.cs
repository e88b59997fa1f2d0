using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>
/// Local heat-volume sphere for the fireball blast. It is sized to the blast
/// radius, fades out and expires after 1.4 seconds. A missing material returns
/// before any geometry is created.
/// </summary>
internal sealed class FireballHeatVolume : MonoBehaviour
{
    private static readonly int Fade = Shader.PropertyToID("_Fade");
    private static readonly int Age = Shader.PropertyToID("_Age");
    private const float Lifetime = 1.4f;
    private Material _material;
    private float _age;

    /// <summary>Reads and validates the heat material without creating world
    /// geometry. A missing asset is reported as a warning.</summary>
    internal static void Preload()
    {
        if (PRIRONOR.Visuals.Materials.Material("MT_FireballHeat", "mt_fireball_heat") == null)
            UnityEngine.Debug.LogWarning("MT.Magic: Fireball heat-volume material unavailable.");
    }

    internal static void Show(Vector3 center, float radius, Color color)
    {
        var source = PRIRONOR.Visuals.Materials.Material("MT_FireballHeat", "mt_fireball_heat");
        if (source == null) return;
        var camera = UnityEngine.Camera.main;
        // The heat shader needs the depth texture; the flag is added to whatever the camera
        // already renders.
        if (camera != null) camera.depthTextureMode |= DepthTextureMode.Depth;
        var volume = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        volume.name = "MT_FireballHeatVolume";
        var capsule = volume.GetComponent<Collider>();
        // Disabling the collider first keeps it out of physics during the frame before Destroy
        // takes effect.
        capsule.enabled = false;
        Destroy(capsule);
        volume.transform.position = center;
        // The primitive sphere is one unit wide, so scale = 2 × radius matches the blast radius.
        volume.transform.localScale = Vector3.one * (radius * 2f);
        var controller = volume.AddComponent<FireballHeatVolume>();
        // Each blast gets its own material copy so that fade and age stay separate; OnDisable
        // destroys it.
        controller._material = MagicMaterials.Counted(new Material(source));
        controller._material.SetColor("_Color", color);
        // Fewer raymarch samples on low quality levels, more on high ones.
        controller._material.SetFloat("_Samples", QualitySettings.GetQualityLevel() <= 1 ? 1 : QualitySettings.GetQualityLevel() >= 4 ? 4 : 2);
        controller._material.SetFloat(Age, 0f);
        var shellRenderer = volume.GetComponent<MeshRenderer>();
        shellRenderer.sharedMaterial = controller._material;
        shellRenderer.shadowCastingMode = ShadowCastingMode.Off;
        shellRenderer.receiveShadows = false;
        shellRenderer.lightProbeUsage = LightProbeUsage.Off;
        shellRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Lifetime) { Destroy(gameObject); return; }
        // Fade goes from 1 to 0 over the 1.4 s lifetime, with smooth ends.
        _material.SetFloat(Fade, 1f - Mathf.SmoothStep(0f, 1f, _age / Lifetime));
        _material.SetFloat(Age, _age);
    }

    private void OnDisable()
    {
        if (_material != null) Destroy(_material);
        _material = null;
        // Disabling the component also removes the sphere, which would have no material left.
        Destroy(gameObject);
    }
}
