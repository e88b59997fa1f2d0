/*
 * Spawns a short-lived scorched-ground effect. Play builds a disc mesh that carries its own crack
 * material, adds a child point light and, when the haze material loads, adds a separate billboard
 * quad. Each instance's Update advances its age, and Place uses that age to set the shader values,
 * light intensity and haze orientation until Life runs out; then the object is destroyed.
 * OnDestroy releases what that instance owns and lowers the static _active count, which Play uses
 * to cap live scorches at 14.
 */
using PRIRONOR.Visuals;
using UnityEngine;
namespace PRIRONOR.Weapons.Presentation;
internal sealed class ClubScorch : MonoBehaviour
{
    private const float SpreadSeconds = 0.22f;
    private const float CoolSeconds = 3.8f;
    private const float Life = 4.6f;
    private static readonly int SpreadId = Shader.PropertyToID("_Spread");
    private static readonly int HeatId = Shader.PropertyToID("_Heat");
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly int SeedId = Shader.PropertyToID("_Seed");
    private static readonly int StrengthId = Shader.PropertyToID("_Strength");
    private static Mesh _quad;
    private Mesh _groundMesh;
    /// <summary>
    /// Counts live scorches across all instances. It is raised only after Play has built everything
    /// and lowered in OnDestroy.
    /// </summary>
    private static int _active;
    private Material _cracks;
    private Material _haze;
    private Transform _hazeQuad;
    private Light _glowLight;
    private float _age;
    /// <summary>
    /// Looks up a named material in the "mt_earth" bundle through SharedVfxBundle; ClubShockRing
    /// reuses it, and callers treat a null result as a reason to skip the effect.
    /// </summary>
    internal static Material Template(string name)
    {
        return SharedVfxBundle.Material(name, "mt_earth");
    }

    internal static void Play(Vector3 center, float radius)
    {
        Play(center, radius, false);
    }

    internal static void Play(Vector3 center, float radius, bool gold)
    {
        // Nothing is built when headless, when slash effects are off, or once 14 scorches are
        // already live.
        if (Jotunn.Managers.GUIManager.IsHeadless() ||
            !SwordPresentationConfig.SlashEffects ||
            _active >= 14)
            return;
        var template = Template("MT_LavaCracks");
        if (template == null) return;

        // Scales the disc from the hit radius: radius 2 gives 3.1, raised to 4.2; radius 6 gives
        // 9.3; radius 12 gives 18.6, capped at 16.
        var diameter = Mathf.Clamp(radius * 1.55f, 4.2f, 16f);
        var surface = GroundSurfaceMesh.Build(center, diameter, "MT_ClubScorchDisc");
        if (surface == null) return;

        var go = new GameObject("MT_ClubScorch");
        go.transform.position = center;
        var drawer = go.AddComponent<ClubScorch>();
        drawer._groundMesh = surface;
        go.AddComponent<MeshFilter>().sharedMesh = surface;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        drawer._cracks = SwordVisualResources.Counted(new Material(template));
        drawer._cracks.SetFloat(SeedId, UnityEngine.Random.Range(0f, 100f));
        drawer._cracks.SetFloat("_Glow", gold ? 8.5f : 7.5f);
        if (gold)
        {
            drawer._cracks.SetColor("_Core", new Color(1f, 1f, .88f));
            drawer._cracks.SetColor("_Hot", new Color(1f, .78f, .25f));
            drawer._cracks.SetColor("_Cool", new Color(.75f, .38f, .05f));
        }
        else
        {
            drawer._cracks.SetColor("_Core", new Color(1f, .95f, .72f));
            drawer._cracks.SetColor("_Hot", new Color(1f, .45f, .08f));
            drawer._cracks.SetColor("_Cool", new Color(.55f, .08f, .01f));
        }
        renderer.sharedMaterial = drawer._cracks;

        var lightGo = new GameObject("MT_ClubLavaLight");
        lightGo.transform.SetParent(go.transform, false);
        lightGo.transform.localPosition = Vector3.up * .35f;
        drawer._glowLight = lightGo.AddComponent<Light>();
        drawer._glowLight.type = LightType.Point;
        drawer._glowLight.shadows = LightShadows.None;
        drawer._glowLight.color = gold ? new Color(1f,.75f,.22f)
            : new Color(1f,.38f,.06f);
        // Light range follows the disc, so diameter 4.2 gives 5.67, inside the 5 to 18 bounds.
        drawer._glowLight.range = Mathf.Clamp(diameter * 1.35f, 5f, 18f);
        drawer._glowLight.intensity = CoolSeconds;

        var haze = Template("MT_HeatHaze");
        if (haze != null)
        {
            var hazeGo = new GameObject("MT_ClubHeatHaze");
            // The haze object is not parented to the scorch, so OnDestroy has to destroy it
            // explicitly.
            hazeGo.transform.position = center + Vector3.up * 1.1f;
            hazeGo.transform.localScale = new Vector3(diameter * .9f, 2.4f, 1f);
            hazeGo.AddComponent<MeshFilter>().sharedMesh = Quad();
            var hazeRenderer = hazeGo.AddComponent<MeshRenderer>();
            hazeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            hazeRenderer.receiveShadows = false;
            drawer._haze = SwordVisualResources.Counted(new Material(haze));
            hazeRenderer.sharedMaterial = drawer._haze;
            drawer._hazeQuad = hazeGo.transform;
        }
        // The count rises only here, after every early return, so a failed spawn never holds a
        // slot.
        _active++;
        // Place runs once now so the materials carry their start values before the first Update.
        drawer.Place();
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Life)
        {
            Destroy(gameObject);
            return;
        }
        Place();
    }

    private void Place()
    {
        // Heat falls linearly from 1 to 0 over 3.8 s, while alpha stays 1 until 3.6 s and reaches
        // 0 at 4.6 s, matching Life; at age 2, cooling is about 0.47 and fade is still 1.
        var cooling = 1f - Mathf.Clamp01(_age / CoolSeconds);
        var fade = 1f - Mathf.Clamp01((_age - 3.6f) / 1f);
        // Crack spread eases from 0 to 1 over the first 0.22 s and then stays at 1.
        _cracks.SetFloat(SpreadId,
            Mathf.SmoothStep(0f, 1f, _age / SpreadSeconds));
        _cracks.SetFloat(HeatId, cooling);
        _cracks.SetFloat(AlphaId, fade);
        if (_glowLight != null) _glowLight.intensity = CoolSeconds * cooling * fade;
        if (_hazeQuad == null) return;
        var camera = Camera.main;
        if (camera != null)
        {
            var toCamera = _hazeQuad.position - camera.transform.position;
            // Flattening the offset turns the haze only around the vertical axis, and the length
            // check avoids a zero look direction when the camera is almost straight above it.
            toCamera.y = 0f;
            if (toCamera.sqrMagnitude > .01f)
                _hazeQuad.rotation = Quaternion.LookRotation(toCamera);
        }
        _haze.SetFloat(StrengthId, .028f * cooling);
    }

    private static Mesh Quad()
    {
        // One quad mesh is built lazily and shared by every haze object, which is why OnDestroy
        // does not destroy it.
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "MT_ClubHeatQuad" };
        _quad.vertices = new[] {
            new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0),
            new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0)
        };
        _quad.uv = new[] {
            new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1)
        };
        _quad.triangles = new[] { 0,2,1, 0,3,2 };
        _quad.RecalculateBounds();
        return _quad;
    }

    private void OnDestroy()
    {
        _active = Mathf.Max(0, _active - 1);
        if (_hazeQuad != null) Destroy(_hazeQuad.gameObject);
        if (_groundMesh != null) Destroy(_groundMesh);
        if (_cracks != null) Destroy(_cracks);
        if (_haze != null) Destroy(_haze);
    }
}
