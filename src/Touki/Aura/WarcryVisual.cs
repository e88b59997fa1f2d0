/*
 * Draws and sounds warcry waves in a pool of four slots, each with three pre-built wave objects.
 * Awake builds either a sphere mesh with a bundled material or, if that material is missing, a
 * flat ring mesh from WarcryWaveMesh with the sprite shader. Play claims the next slot in turn and
 * starts audio, a warp dome and camera shake. Update ages each active slot and sets every wave's
 * scale and tint until WarcryPresentationRules.Lifetime runs out, and the hide methods and the
 * disable and destroy handlers end slots early.
 */
using UnityEngine;
using UnityEngine.Rendering;
using PRIRONOR.Visuals;

namespace PRIRONOR.Touki.Aura;

internal sealed class WarcryVisual : MonoBehaviour
{
    private const int Capacity = 4;
    private static readonly int Tint = Shader.PropertyToID("_Color");
    /// <summary>
    /// Wave objects are stored flat, with wave w of slot s at index s × 3 + w, 12 in all.
    /// </summary>
    private readonly Transform[] _waves = new Transform[Capacity * WarcryPresentationRules.Waves];
    private readonly MeshRenderer[] _renderers = new MeshRenderer[Capacity * WarcryPresentationRules.Waves];
    private readonly MaterialPropertyBlock[] _properties = new MaterialPropertyBlock[Capacity * WarcryPresentationRules.Waves];
    /// <summary>
    /// Per-slot state indexed by slot number: age in seconds, target radius, whether the slot is
    /// drawing, and whose cast it shows.
    /// </summary>
    private readonly float[] _ages = new float[Capacity];
    private readonly float[] _radii = new float[Capacity];
    private readonly bool[] _active = new bool[Capacity];
    private readonly ZDOID[] _casters = new ZDOID[Capacity];
    private Material _material;
    private Mesh _mesh;
    private bool _sphere;
    private WarcryAudio _audio;
    private Transform _camera;
    private int _nextSlot;

    private void Awake()
    {
        _audio = gameObject.AddComponent<WarcryAudio>();
        var sphere = Visuals.Materials.Material("MT_SoundSphere", "mt_ghost");
        if (sphere != null)
        {
            _sphere = true;
            _material = new Material(sphere);
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Copies the primitive's mesh so this component owns it and can destroy it in
            // OnDestroy, then discards the temporary primitive.
            _mesh = Object.Instantiate(primitive.GetComponent<MeshFilter>().sharedMesh);
            Destroy(primitive);
        }
        else
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Debug.LogWarning("MT Touki: warcry wave shader is unavailable.");
                // Leaves no wave objects and a null material; Play then keeps every slot inactive
                // and HideSlot skips the null renderers, so Update never touches them.
                return;
            }
            _material = new Material(shader);
            _mesh = WarcryWaveMesh.Create();
        }
        for (int i = 0; i < _waves.Length; i++)
        {
            var wave = new GameObject("MT_Warcry_PressureWave");
            wave.transform.SetParent(transform, false);
            wave.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = wave.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.enabled = false;
            _waves[i] = wave.transform;
            _renderers[i] = renderer;
            _properties[i] = new MaterialPropertyBlock();
        }
    }

    internal void WarmupAudio() => _audio?.Warmup();

    internal void Play(ZDOID caster, Vector3 origin, float radius)
    {
        if (!WarcryPresentationRules.ValidRadius(radius)) return;
        int slot = _nextSlot;
        // A fifth play in a row reuses slot 0 even if its waves are still showing, which cuts them
        // and their audio off.
        _nextSlot = (_nextSlot + 1) % Capacity;
        HideSlot(slot, stopAudio: true);
        _casters[slot] = caster;
        _radii[slot] = radius;
        _active[slot] = _material != null;
        for (int wave = 0; _active[slot] && wave < WarcryPresentationRules.Waves; wave++) _waves[slot * WarcryPresentationRules.Waves + wave].position = origin;
        // The sound starts even when no waves can be drawn.
        _audio?.Play(slot, origin + Vector3.up * 0.45f);
        Visuals.AirWarp.Dome(origin, Mathf.Min(radius, WarcryPresentationRules.CasterCameraRange),
            0.8f, 0.9f);
        var camera = GameCamera.instance;
        _camera = camera != null ? camera.transform : null;
        // The caster's own camera shakes harder, over a fixed 12-unit range around the camera;
        // other viewers are shaken around the origin over the wave radius.
        bool localCaster = Player.m_localPlayer != null
                           && Player.m_localPlayer.GetZDOID().Equals(caster);
        if (camera != null)
        {
            camera.AddShake(localCaster ? camera.transform.position : origin,
                localCaster ? WarcryPresentationRules.CasterCameraRange : radius,
                localCaster ? WarcryPresentationRules.CasterCameraShake
                            : WarcryPresentationRules.CameraShake, false);
        }
    }

    private void Update()
    {
        for (int slot = 0; slot < Capacity; slot++)
        {
            if (!_active[slot]) continue;
            _ages[slot] += Time.deltaTime;
            if (_ages[slot] >= WarcryPresentationRules.Lifetime)
            {
                HideSlot(slot, false);
                continue;
            }
            for (int wave = 0; wave < WarcryPresentationRules.Waves; wave++)
            {
                int index = slot * WarcryPresentationRules.Waves + wave;
                float age = WarcryPresentationRules.Age(_ages[slot], wave);
                float opacity = WarcryPresentationRules.Opacity(age, wave);
                _renderers[index].enabled = opacity > 0f;
                if (opacity <= 0f) continue;
                float front = WarcryPresentationRules.Radius(_radii[slot], age);
                // The sphere primitive has a radius of 0.5, so its scale is twice the front and
                // never below 0.8; the ring mesh's outer edge lies at 1, so its scale equals the
                // front. A front of 4 gives 8 and 4.
                _waves[index].localScale = Vector3.one * (_sphere ? Mathf.Max(0.8f, front * 2f) : front);
                // Only the flat ring is turned to match the camera, so it always faces the viewer.
                if (!_sphere && _camera != null) _waves[index].rotation = _camera.rotation;
                var tint = _sphere ? new Color(0.85f, 0.95f, 1f) : Color.white;
                tint.a = opacity;
                _properties[index].SetColor(Tint, tint);
                // A property block sets the tint on each renderer while all waves share one
                // material.
                _renderers[index].SetPropertyBlock(_properties[index]);
            }
        }
    }

    internal void HideCaster(ZDOID caster)
    {
        for (int slot = 0; slot < Capacity; slot++)
        {
            if (_casters[slot].Equals(caster)) HideSlot(slot, true);
        }
    }

    /// <summary>
    /// Natural expiry passes false, which keeps the caster ID and lets the audio play on; explicit
    /// hides clear both.
    /// </summary>
    private void HideSlot(int slot, bool stopAudio)
    {
        _active[slot] = false;
        _ages[slot] = 0f;
        if (stopAudio)
        {
            _casters[slot] = default;
            _audio?.Stop(slot);
        }
        for (int wave = 0; wave < WarcryPresentationRules.Waves; wave++)
        {
            int index = slot * WarcryPresentationRules.Waves + wave;
            if (_renderers[index] != null) _renderers[index].enabled = false;
        }
    }

    internal void HideAll()
    {
        for (int slot = 0; slot < Capacity; slot++) HideSlot(slot, true);
        _audio?.Clear();
        _nextSlot = 0;
        _camera = null;
    }

    private void OnDisable() => HideAll();

    private void OnDestroy()
    {
        HideAll();
        // The material and mesh were created in Awake for this component alone, so they are
        // released here.
        if (_material != null) Destroy(_material);
        if (_mesh != null) Destroy(_mesh);
    }
}

/// <summary>
/// Builds a flat ring in the XY plane from four concentric circles at radii 0.94 to 1, with vertex
/// alpha 0, 0.13, 0.5 and 0, so the band is brightest near its outer edge and soft on both sides.
/// </summary>
internal static class WarcryWaveMesh
{
    private const int Segments = 96;
    private static readonly float[] Bands = { 0.94f, 0.965f, 0.985f, 1f };
    private static readonly Color[] Colors =
    {
        new Color(0.30f, 0.95f, 0.78f, 0f),
        new Color(0.30f, 0.95f, 0.78f, 0.13f),
        new Color(0.78f, 1f, 0.94f, 0.50f),
        new Color(0.78f, 1f, 0.94f, 0f)
    };

    internal static Mesh Create()
    {
        // Each circle has 97 points, and the last repeats the first angle, so the final quad
        // closes the ring without wrapping indices.
        const int pointCount = Segments + 1;
        var vertices = new Vector3[pointCount * Bands.Length];
        var colors = new Color[vertices.Length];
        // 96 segments × 3 gaps between circles × 2 triangles × 3 indices = 1728.
        var triangles = new int[Segments * (Bands.Length - 1) * 6];

        for (int band = 0; band < Bands.Length; band++)
        {
            for (int segment = 0; segment <= Segments; segment++)
            {
                float angle = segment * Mathf.PI * 2f / Segments;
                int index = band * pointCount + segment;
                vertices[index] = new Vector3(Mathf.Cos(angle) * Bands[band],
                    Mathf.Sin(angle) * Bands[band], 0f);
                colors[index] = Colors[band];
            }
        }

        int triangle = 0;
        for (int band = 0; band < Bands.Length - 1; band++)
        {
            for (int segment = 0; segment < Segments; segment++)
            {
                int inner = band * pointCount + segment;
                int outer = inner + pointCount;
                triangles[triangle++] = inner;
                triangles[triangle++] = outer;
                triangles[triangle++] = inner + 1;
                triangles[triangle++] = inner + 1;
                triangles[triangle++] = outer;
                triangles[triangle++] = outer + 1;
            }
        }

        var mesh = new Mesh { name = "MT_Warcry_SoftWave", vertices = vertices,
            colors = colors, triangles = triangles };
        mesh.RecalculateBounds();
        // Frees the CPU-side copy after upload; the mesh can no longer be read or edited from
        // script afterwards.
        mesh.UploadMeshData(markNoLongerReadable: true);
        return mesh;
    }
}
