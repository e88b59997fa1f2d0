/*
 * Makes a glowing wisp that circles a creature. Create adds the view to the parent and builds an
 * unparented root at the parent's position. It fills the root with a trimmed, recoloured copy of
 * the demister_ball prefab from NativeFairyWisp and an emitter of rising cross particles.
 * FixedUpdate then moves the root with a NativeWispMotion seeded by a per-object phase. Enabling,
 * disabling and destroying the view are mirrored onto the root by hand, since it is not a child.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Utility;

internal sealed class HealingWispView : MonoBehaviour
{
    private Transform _anchor;
    private GameObject _wisp;
    private NativeWispMotion _motion;
    private Material _crossMaterial;

    internal static void Create(Transform parent)
    {
        var view = parent.gameObject.AddComponent<HealingWispView>();
        view._anchor = parent;
        // The root is not parented, so its world position comes only from NativeWispMotion.
        var staging = new GameObject("MT_HealingWispRoot");
        staging.transform.position = parent.position;
        var netView = parent.GetComponent<ZNetView>();
        // Phase is 0 to 99.9 seconds, taken from the ZDO uid hash, so wisps do not move in step.
        // For example, a hash of 123456 gives 456, which gives 45.6. Without a valid view the
        // phase is 0.
        var phase = (netView != null && netView.IsValid() ? ((uint)netView.GetZDO().m_uid.GetHashCode() % 1000u) : 0u) * 0.1f;
        view._motion = new NativeWispMotion(phase);
        view._wisp = staging;
        NativeFairyWisp.Create(staging.transform, new Color(0.3f, 1f, 0.45f), 8f);
        view.AddCrosses(staging.transform);
    }

    private void AddCrosses(Transform root)
    {
        if (Jotunn.Managers.GUIManager.IsHeadless()) return;
        var crosses = new GameObject("MT_HealingWispCrosses");
        crosses.transform.SetParent(root, false);
        var particles = crosses.AddComponent<ParticleSystem>();
        // The emitter is stopped and cleared while its modules are set up, then started at the
        // end.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
        main.startColor = new Color(0.35f, 1f, 0.5f, 0.9f);
        // World simulation leaves crosses behind as the wisp moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 30;
        var emission = particles.emission;
        emission.rateOverTime = 7f;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.25f;
        var velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        // Crosses rise at 0.35 to 0.7 m/s with no sideways drift.
        velocity.y = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        velocity.x = velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        var color = particles.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // Alpha fades in to full at 20% of the lifetime and back out to zero at the end.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        var renderer = crosses.GetComponent<ParticleSystemRenderer>();
        // This material belongs to the view and is destroyed in OnDestroy.
        _crossMaterial = MagicMaterials.New(MagicMaterials.Tex("heal_cross"), Color.white);
        renderer.sharedMaterial = _crossMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        particles.Play();
    }

    private void FixedUpdate()
    {
        if (_anchor == null || _wisp == null) return;
        _motion.Step(_wisp.transform, _anchor.position, Time.fixedDeltaTime);
    }

    /// <summary>
    /// The root is not a child, so Unity does not toggle it with the view; these handlers do.
    /// </summary>
    private void OnDisable() { if (_wisp != null) _wisp.SetActive(false); }
    private void OnEnable() { if (_wisp != null) _wisp.SetActive(true); }

    private void OnDestroy()
    {
        if (_wisp != null) Destroy(_wisp);
        if (_crossMaterial != null) Destroy(_crossMaterial);
    }
}

/// <summary>
/// Returns null when the prefab is missing or the process is headless, and builds nothing in that
/// case.
/// </summary>
internal static class NativeFairyWisp
{
    private const float HazeSize = 0.6f;

    internal static GameObject Create(Transform parent, Color color, float lightRange)
    {
        var prefab = MagicFx.Prefab("demister_ball");
        if (prefab == null || ElementalVfxRpc.Headless) return null;
        var staging = new GameObject("MT_FairyWispStaging");
        // Instantiating under an inactive parent keeps the copy's components from waking before
        // they are stripped.
        staging.SetActive(false);
        var oldForceDisable = ZNetView.m_forceDisableInit;
        GameObject visual;
        // m_forceDisableInit is set only around Instantiate and is restored in finally, even if
        // Instantiate throws.
        try { ZNetView.m_forceDisableInit = true; visual = Object.Instantiate(prefab, staging.transform, false); }
        finally { ZNetView.m_forceDisableInit = oldForceDisable; }

        visual.SetActive(false);
        visual.name = "MT_NativeFairyWisp";
        // Every behaviour except ZSFX is removed at once, because the visual is activated later in
        // this same call.
        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is ZSFX) continue;
            Object.DestroyImmediate(behaviour);
        }
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Object.DestroyImmediate(collider); }
        foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
        foreach (var force in visual.GetComponentsInChildren<ParticleSystemForceField>(true)) { force.enabled = false; Object.DestroyImmediate(force); }
        foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            // Systems with a maximum start size above 0.6 keep their own colour; only the smaller
            // ones take the tint.
            if (main.startSize.constantMax > HazeSize) continue;
            main.startColor = color;
        }
        foreach (var sourceLight in visual.GetComponentsInChildren<Light>(true)) sourceLight.enabled = false;
        visual.transform.SetParent(parent, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localScale = Vector3.one * 0.75f;
        // The prefab's own lights are off; a point light without shadows is added only for a
        // positive range.
        if (lightRange > 0f)
        {
            var light = visual.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = lightRange;
            light.intensity = 0.85f;
            light.color = color;
            light.shadows = LightShadows.None;
        }
        visual.SetActive(true);
        Object.Destroy(staging);
        return visual;
    }
}

/// <summary>
/// Steers a transform toward a point that orbits an anchor, with acceleration, a speed cap, damping
/// and a snap-back reset.
/// </summary>
internal sealed class NativeWispMotion
{
    internal const float HoverHeight = 1.8f;

    private Vector3 _velocity;
    private float _time;

    internal NativeWispMotion(float phase)
    {
        _time = phase;
    }

    internal void Reset(Transform wisp, Vector3 anchor)
    {
        _velocity = Vector3.zero;
        if (wisp != null) wisp.position = anchor;
    }

    internal void Step(Transform wisp, Vector3 anchor, float dt)
    {
        if (wisp == null) return;
        _time += dt;
        var t = _time * 0.5f;
        // The target offset is 1.5·(sin 2τ, 0.2·sin τ, cos 2.5τ), with τ as the accumulated time.
        // That means up to 1.5 m sideways and 0.3 m vertically; at τ = 0 the offset is (0, 0,
        // 1.5).
        var toTarget = anchor + new Vector3(Mathf.Sin(t * 4f), Mathf.Sin(t * 2f) * 0.2f, Mathf.Cos(t * 5f)) * 1.5f - wisp.position;
        // Accelerates 6 m/s² toward the target, caps speed at 40, then removes 3% of the velocity
        // each step.
        _velocity += toTarget.normalized * 6f * dt;
        _velocity = Vector3.ClampMagnitude(_velocity, 40f);
        _velocity -= _velocity * 0.03f;
        wisp.position += _velocity * dt;
        // Once the wisp is more than 20 m from its target (400 is the squared distance), it jumps
        // to the anchor with zero velocity.
        if (toTarget.sqrMagnitude > 400f) Reset(wisp, anchor);
    }
}
