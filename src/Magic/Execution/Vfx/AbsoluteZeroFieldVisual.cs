/*
 * Builds and animates a frozen disc that hugs the ground over an area. When
 * ElementalVfxRpc.IsPlaying is false, Create only passes center, radius and seconds to
 * ElementalVfxRpc.Send and builds nothing. Otherwise, unless the instance is headless or custom
 * effects are off, it builds a terrain-following ring mesh, a procedural ice texture, a point
 * light and two particle layers. The component's Update then fades the disc in and out, grows it
 * to full size over TravelSeconds, fires one outward snow wave and destroys the object when its
 * time is up. The texture lives in a static field shared by every field until Cleanup releases it.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Absolute Zero zone. A frozen disc that grows from the cast point to its declared
// radius while emitting an outward snow wave. The disc follows the ground height
// and is removed when the zone ends, so it leaves no mark on the terrain.
internal sealed class AbsoluteZeroFieldVisual : MonoBehaviour {
    /// <summary>
    /// Built lazily by Texture() and shared by every instance; only the static Cleanup releases it,
    /// OnDestroy does not.
    /// </summary>
    private static Texture2D _texture;

    private Material _material;
    private Light    _light;
    /// <summary>
    /// Seconds since the first Update; it drives the fades, the growth and the end-of-life check.
    /// </summary>
    private float    _age;
    private float    _seconds;
    private float    _radius;
    /// <summary>
    /// Makes the snow wave fire exactly once, on the first Update.
    /// </summary>
    private bool     _waved;

    /// <summary>
    /// Time for the disc to reach full scale and for wave particles to reach the radius; it is also
    /// the length of the fade-out.
    /// </summary>
    internal const float TravelSeconds = 2.5f;

    internal static void Create(Vector3 center, float radius, float seconds) {
        if (!ElementalVfxRpc.IsPlaying) {
            ElementalVfxRpc.Send(ElementalVisual.AbsoluteZeroField, center, Vector3.zero, radius, seconds);
            return;
        }
        // Headless instances and players with custom effects turned off get no visuals at all.
        if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;

        GameObject go = new GameObject("MT_AbsoluteZeroField") { transform = { position = center } };
        Mesh mesh = new Mesh { name = "MT_AbsoluteZeroDisc" };
        const int sides = 48, rings = 6;
        // One centre vertex plus 6 rings of 48 vertices gives 1 + 288 = 289 vertices.
        var vertices = new Vector3[sides * rings + 1];
        var uvs      = new Vector2[vertices.Length];
        // 48 fan triangles around the centre (3 indices each), plus two triangles per side between
        // each of the 5 ring pairs: 144 + 5 * 48 * 6 = 1584 indices.
        var triangles = new int[sides * 3 + (rings - 1) * sides * 6];
        Vector3 vertexCenter = center;
        // The height is sampled from the terrain in world space and lifted 0.08 so the disc sits
        // just above the ground.
        if (ZoneSystem.instance != null) vertexCenter.y = ZoneSystem.instance.GetGroundHeight(vertexCenter) + 0.08f;
        // Vertices are offsets from the GameObject placed at center, so the sampled ground height
        // becomes a vertical offset in the mesh.
        vertices[0] = vertexCenter - center;
        uvs[0] = new Vector2(0.5f, 0.5f);
        int vertex = 1;
        for (int ring = 1; ring <= rings; ring++) {
            // Rings are evenly spaced: with radius 10, ring 3 gives ringProgress 0.5 and
            // ringRadius 5.
            float ringProgress = ring / (float)rings;
            float ringRadius = radius * ringProgress;
            for (int side = 0; side < sides; side++) {
                float angle = side * Mathf.PI * 2f / sides;
                // The edge wobbles with angle: the factor stays between 0.92 and 1.0, and at angle
                // 0 it is 0.96 + 0 + 0.015 = 0.975.
                float jittered = ringRadius * (0.96f + 0.025f * Mathf.Sin(angle * 5f) + 0.015f * Mathf.Cos(angle * 11f));
                Vector3 position = center + new Vector3(Mathf.Cos(angle) * jittered, 0f, Mathf.Sin(angle) * jittered);
                if (ZoneSystem.instance != null)
                    position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.08f;
                vertices[vertex] = position - center;
                // Each ring maps to a circle of radius 0.5 * ringProgress around the texture
                // centre, so the outer ring touches the texture edge, where its radial falloff
                // drives alpha to zero.
                uvs[vertex] = new Vector2(0.5f + Mathf.Cos(angle) * 0.5f * ringProgress, 0.5f + Mathf.Sin(angle) * 0.5f * ringProgress);
                vertex++;
            }
        }

        // Centre fan: each triangle joins vertex 0 to two neighbouring first-ring vertices, which
        // are offset by 1 for the centre vertex.
        int index = 0;
        for (int side = 0; side < sides; side++) {
            int next = (side + 1) % sides;
            triangles[index++] = 0;
            triangles[index++] = next + 1;
            triangles[index++] = side + 1;
        }
        for (int ring = 1; ring < rings; ring++) {
            // Ring r starts at index 1 + (r - 1) * 48; for ring 1, inner = 1 and outer = 49.
            int inner = 1 + (ring - 1) * sides, outer = 1 + ring * sides;
            for (int side = 0; side < sides; side++) {
                // Wraps side 47 back to 0 so each band closes into a full circle.
                int next = (side + 1) % sides;
                int innerSide = inner + side, innerNext = inner + next;
                int outerSide = outer + side, outerNext = outer + next;
                triangles[index++] = innerSide;
                triangles[index++] = outerNext;
                triangles[index++] = outerSide;
                triangles[index++] = innerSide;
                triangles[index++] = innerNext;
                triangles[index++] = outerNext;
            }
        }
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // The component's fields are filled in right after AddComponent, before its first Update
        // reads them.
        AbsoluteZeroFieldVisual field = go.AddComponent<AbsoluteZeroFieldVisual>();
        Shader shader = MagicMaterials.FindShader("Legacy Shaders/Particles/Alpha Blended") ?? MagicMaterials.FindShader("Sprites/Default");
        field._material = MagicMaterials.Counted(new Material(shader) {
            mainTexture = Texture(), renderQueue = 3050, color = new Color(0.9f, 0.95f, 1f, 0.85f),
        });
        renderer.sharedMaterial = field._material;
        field._radius = radius;
        field._seconds = seconds;
        // The disc starts at 2% of its horizontal size and Update grows it; y stays 1 so the
        // ground-following heights are never scaled.
        go.transform.localScale = new Vector3(0.02f, 1f, 0.02f);
        // Frozen ground reflects the cold light upward.
        field._light = go.AddComponent<Light>();
        field._light.type = LightType.Point;
        field._light.color = new Color(0.65f, 0.88f, 1f);
        field._light.range = radius * 1.5f;
        field._light.intensity = 2.4f;

        // Two layers over the frozen field: falling snow from above, and a low
        // body of haze lying over the ground.
        MagicParticles.Spawn(center + Vector3.up * 7f, new MagicParticles.Config {
            ColorA = Color.white, ColorB = new Color(0.8f, 0.92f, 1f, 0.8f),
            LifeMin = 2f, LifeMax = 3.5f, SpeedMin = 0.1f, SpeedMax = 0.5f,
            SizeMin = 0.05f, SizeMax = 0.14f, Gravity = 0.2f,
            Radius = radius, Rate = 160f, Duration = seconds, FadeIn = 0.1f, Max = 3000,
        });
        // The haze layer sits 0.35 above the centre and uses 80% of the radius, so it stays inside
        // the disc.
        MagicParticles.Spawn(center + Vector3.up * 0.35f, new MagicParticles.Config {
            ColorA = new Color(0.65f, 0.88f, 1f, 0.22f), ColorB = new Color(0.88f, 0.96f, 1f, 0.12f),
            LifeMin = 2f, LifeMax = 3.0f, SpeedMin = 0.1f, SpeedMax = 0.3f,
            SizeMin = 1.2f, SizeMax = 2.2f, Radius = radius * 0.8f,
            Rate = 24f, Duration = seconds, Additive = false, Grow = 1.5f, Max = 500,
        });
        // The mesh is not owned by the component; it is freed on a timer 2 seconds after the
        // zone's lifetime ends.
        UnityEngine.Object.Destroy(mesh, seconds + 2f);
    }

    private void Update() {
        _age += Time.deltaTime;
        // Fades in over 0.4 s and out over the last TravelSeconds. With seconds = 10 at age 8.5,
        // fadeOut = 1.5 / 2.5 = 0.6. A zone shorter than TravelSeconds never reaches full opacity.
        float fadeIn = Mathf.Clamp01(_age / 0.4f);
        float fadeOut = Mathf.Clamp01((_seconds - _age) / TravelSeconds);
        float opacity = Mathf.Min(fadeIn, fadeOut);
        if (_material != null) {
            float shimmer = 0.9f + 0.1f * Mathf.Sin(_age * 2f);
            // Only the red channel shimmers, between 0.9 and 1.0, and alpha is capped at 0.88 of
            // opacity.
            _material.color = new Color(shimmer, 0.96f, 1f, opacity * 0.88f);
        }
        // The light follows the same opacity and flickers by ±10%, using TravelSeconds as the
        // sine's rate in radians per second.
        if (_light != null) _light.intensity = 2.4f * opacity * (0.9f + 0.1f * Mathf.Sin(_age * TravelSeconds));
        float progress = Mathf.Clamp01(_age / TravelSeconds);
        // At age 1.25, progress is 0.5, so the disc covers half its radius; the 0.02 floor matches
        // the starting scale.
        transform.localScale = new Vector3(Mathf.Max(0.02f, progress), 1f, Mathf.Max(0.02f, progress));
        if (!_waved) { _waved = true; EmitSnowWave(); }
        // Destroying the object triggers OnDestroy, which frees the material.
        if (_age >= _seconds) Destroy(gameObject);
    }

    private void EmitSnowWave() {
        Vector3 center = transform.position;
        MagicFx.Visual("fx_DvergerMage_Nova_ring", center, 2.2f);
        MagicFx.Visual("sfx_dragon_coldbreath_start", center, 1f);
        // The config's speeds are zero because each particle gets its own velocity through Emit
        // below.
        var wave = MagicParticles.Spawn(center, new MagicParticles.Config {
            ColorA = Color.white, ColorB = new Color(0.72f, 0.9f, 1f, 0.75f),
            LifeMin = TravelSeconds, LifeMax = 2.7f, SpeedMin = 0f, SpeedMax = 0f,
            SizeMin = 0.25f, SizeMax = 0.55f, Radius = 0f,
            Additive = false, Grow = 1.6f, Max = 64,
        });
        // If Spawn returns null, the wave is skipped while the two effect calls above still run.
        if (wave == null) return;
        const int count = 36;
        // Particles cover the radius in TravelSeconds: a radius of 10 gives 4 m/s. They start 0.6
        // from the centre, and their lifetimes of at least TravelSeconds let them reach the edge.
        float speed = _radius / TravelSeconds;
        for (int i = 0; i < count; i++) {
            // 36 directions, one every 10 degrees.
            float angle = i * Mathf.PI * 2f / count;
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 position = center + direction * 0.6f + Vector3.up * 0.18f;
            // Each particle starts 0.18 above the ground at its own spawn point.
            if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.18f;
            wave.Emit(new ParticleSystem.EmitParams {
                position = position,
                velocity = direction * speed + Vector3.up * 0.12f,
            }, 1);
        }
    }

    private void OnDestroy() {
        // Only the per-instance material is freed here; the texture is shared and the mesh has its
        // own timed Destroy.
        if (_material != null) Destroy(_material);
    }

    internal static void Cleanup() {
        if (_texture != null) Destroy(_texture);
        _texture = null;
    }

    // Ice plates separated by cool fracture lines; a radial falloff keeps the disc
    // from reading as a hard-edged circle.
    private static Texture2D Texture() {
        if (_texture != null) return _texture;
        const int size = 128;
        // HideAndDontSave keeps the texture out of the hierarchy and across scene loads, so it
        // stays until Cleanup destroys it.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true) {
            name = "MT_AbsoluteZeroIceTex", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
        };
        // Cached before filling, so later calls return this same texture.
        _texture = texture;
        Color deepIce = new Color(0.25f, 0.65f, 0.9f), coolIce = new Color(0.68f, 0.92f, 1f), cloudCore = new Color(0.96f, 0.99f, 1f);
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                float fx = x / (float)size, fy = y / (float)size;
                // Low-frequency pooled mist + higher-frequency snow texture.
                float mist = Mathf.PerlinNoise(fx * 7f, fy * 7f) * 0.6f +
                             Mathf.PerlinNoise(fx * 19f + 5f, fy * 19f + 11f) * 0.4f;
                float warpedX = fx + 0.035f * Mathf.Sin(fy * 23f) + 0.018f * Mathf.Sin(fy * 47f);
                float warpedY = fy + 0.03f * Mathf.Sin(fx * 19f + 2f);
                // The two warped lattices are near zero along their node lines, and cracks appear
                // where either one is. A minimum of 0 gives cracks = 1, a minimum of 1/2.8 (about
                // 0.357) or more gives 0, and the 6th power thins the lines.
                float facets = Mathf.Abs(Mathf.Sin((warpedX + warpedY) * 16f) * Mathf.Cos((warpedX - warpedY) * 14f));
                float secondLattice = Mathf.Abs(Mathf.Sin(warpedX * 22f - 3f) * Mathf.Sin(warpedY * 20f + 7f));
                float cracks = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Min(facets, secondLattice) * 2.8f), 6f);
                Color color = Color.Lerp(deepIce, coolIce, mist);
                color = Color.Lerp(color, cloudCore, cracks * 0.85f);
                float dx = fx - 0.5f, dy = fy - 0.5f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Radial falloff towards the edge, with a misty lift in the outer band.
                float radialFall = Mathf.Clamp01((0.5f - distance) * (9f + mist * 8f));
                // The whitening starts at distance 0.3 and is full by about 0.443, scaled by the
                // local mist.
                float cloudLift = Mathf.Clamp01((distance - 0.3f) * 7f) * mist;
                color = Color.Lerp(color, cloudCore, cloudLift * 0.65f);
                // Alpha ranges from 0.55 to 0.88, with mist and cracks raising it, multiplied by
                // the radial falloff.
                color.a = radialFall * Mathf.Lerp(0.55f, 0.88f, Mathf.Clamp01(mist + cracks * 0.3f));
                texture.SetPixel(x, y, color);
            }
        }
        // Uploads the pixels and, with mipChain on, regenerates the mip levels.
        texture.Apply();
        return texture;
    }
}
