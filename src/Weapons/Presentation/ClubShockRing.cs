/*
 * Spawns an expanding shock-ring decal. Play builds a ground disc with its own copy of the gold
 * shock material, seeds it, sets the ring count from echoes and, if verdant, recolors it green.
 * Update ages the ring and Place maps the normalized age to shader progress and alpha until the
 * duration ends. OnDestroy then frees the material and mesh and releases one of the 10 concurrent
 * slots tracked in _active.
 */
using System;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation;

internal sealed class ClubShockRing : MonoBehaviour
{
    private static readonly int ProgressId = Shader.PropertyToID("_Progress");
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly int SeedId = Shader.PropertyToID("_Seed");
    private static readonly int RingsId = Shader.PropertyToID("_Rings");
    private Mesh _groundMesh;
    private static int _active;

    private Material _material;
    private float _age;
    private float _duration;

    internal static void Play(Vector3 center, float radius,
        float duration = .7f, int echoes = 2, bool verdant = false)
    {
        if (Jotunn.Managers.GUIManager.IsHeadless() ||
            !SwordPresentationConfig.SlashEffects ||
            _active >= 10)
            return;
        var template = ClubScorch.Template("MT_GoldShock");
        if (template == null) return;
        // The disc is wider than the hit radius: radius 5 gives 10.5, and results are held between
        // 2 and 30.
        var diameter = Mathf.Clamp(radius * 2.1f, 2f, 30f);
        var surface = GroundSurfaceMesh.Build(center, diameter, "MT_ClubShockDisc");
        if (surface == null) return;

        GameObject go = new GameObject("MT_ClubShockRing")
        {
            transform = { position = center }
        };
        go.AddComponent<MeshFilter>().sharedMesh = surface;
        var mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        ClubShockRing drawer = go.AddComponent<ClubShockRing>();
        drawer._groundMesh = surface;
        drawer._material = SwordVisualResources.Counted(new Material(template));
        drawer._material.SetFloat(SeedId, UnityEngine.Random.Range(0f, 100f));
        drawer._material.SetFloat(RingsId, echoes);
        if (verdant)
        {
            drawer._material.SetColor("_Core", new Color(.8f,1f,.55f));
            drawer._material.SetColor("_Gold", new Color(.24f,.65f,.14f));
            drawer._material.SetColor("_Ember", new Color(.08f,.25f,.03f));
        }
        mr.sharedMaterial = drawer._material;
        // Duration is at least 0.2 s, which keeps the age-to-progress division bounded.
        drawer._duration = Mathf.Max(.2f, duration);
        _active++;
        drawer.Place();
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _duration)
        {
            Destroy(gameObject);
            return;
        }
        Place();
    }

    private void Place()
    {
        var t = _age / _duration;
        // Progress eases out as 1-(1-t)^2, so t 0.5 already gives 0.75; alpha holds at 1 until t
        // 0.6 and then falls linearly, reaching 0.5 at t 0.8 and 0 at the end.
        _material.SetFloat(ProgressId, 1f - (1f - t) * (1f - t));
        _material.SetFloat(AlphaId,
            1f - Mathf.Clamp01((t - .6f) / .4f));
    }

    private void OnDestroy()
    {
        _active = Mathf.Max(0, _active - 1);
        if (_material != null) Destroy(_material);
        if (_groundMesh != null) Destroy(_groundMesh);
    }
}
