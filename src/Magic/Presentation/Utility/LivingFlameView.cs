/*
 * Floats a flame beside a player while the player's ZDO holds a positive intensity. Attach adds
 * the view once, and Awake builds a hidden, unparented flame with an orange light and a trimmed
 * copy of the vfx_Burning prefab. FixedUpdate rereads the intensity at most every 0.2 s and uses
 * it as the light range. LateUpdate keeps the flame bobbing at the shoulder. Spark is a separate
 * one-off particle burst.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Utility;

internal sealed class LivingFlameView : MonoBehaviour
{
    /// <summary>
    /// Offset in the player's local space: 0.55 m to the side, 1.8 m up and 0.35 m back.
    /// </summary>
    private static readonly Vector3 Shoulder = new Vector3(0.55f, 1.8f, -0.35f);

    /// <summary>
    /// A single four-particle burst with no continuous emission.
    /// </summary>
    private static readonly MagicParticles.Config SparkConfig = new MagicParticles.Config
    {
        ColorA = new Color(1.00f, 0.50f, 0.10f),
        ColorB = new Color(1.00f, 0.85f, 0.30f),
        Burst = 4,
        Rate = 0f,
        Duration = 0.1f,
        LifeMin = 0.15f,
        LifeMax = 0.3f,
        Radius = 0.1f,
        SizeMin = 0.02f,
        SizeMax = 0.045f,
        SpeedMin = 0.1f,
        SpeedMax = 0.3f,
        Max = 8
    };

    private Player _player;
    private ZNetView _view;
    private GameObject _flame;
    private Light _light;
    private float _next;
    private float _phase;

    internal static void Attach(Player player)
    {
        if (player == null || ElementalVfxRpc.Headless) return;
        if (player.GetComponent<LivingFlameView>() == null) player.gameObject.AddComponent<LivingFlameView>();
    }

    private void Awake()
    {
        _player = GetComponent<Player>();
        _view = GetComponent<ZNetView>();
        if (_player == null || ElementalVfxRpc.Headless) { enabled = false; return; }
        Create();
        // The flame starts hidden until FixedUpdate reads a positive intensity.
        _flame.SetActive(false);
    }

    private void FixedUpdate()
    {
        if (_player == null || _view == null || !_view.IsValid()) { Hide(); return; }
        if (Time.time < _next) return;
        _next = Time.time + 0.2f;
        var intensity = _view.GetZDO().GetFloat("MT_Magic_LivingFlame", 0f);
        // For the local player, the session check overrides the replicated value, and a dead
        // player never shows the flame.
        if (_player.IsDead() || (_player == Player.m_localPlayer && !UtilitySpellSession.Has(_player, "antorcha_viva")))
            intensity = 0f;
        if (intensity <= 0f) { Hide(); return; }
        if (_flame != null)
        {
            if (!_flame.activeSelf) _flame.SetActive(true);
            // The light range equals the intensity, capped by EmberFairyRules.WarmthRadius(6). For
            // example, an intensity of 3 gives a range of 3 unless the cap is lower.
            _light.range = Mathf.Clamp(intensity, 0f, EmberFairyRules.WarmthRadius(6));
        }
    }

    private void LateUpdate()
    {
        if (_player == null || _flame == null || !_flame.activeSelf) return;
        _phase += Time.deltaTime * 1.4f;
        // Bobs ±0.12 m with a period of about 4.5 s (2π / 1.4).
        _flame.transform.position = _player.transform.TransformPoint(Shoulder) + Vector3.up * (Mathf.Sin(_phase) * 0.12f);
    }

    private void Hide()
    {
        if (_flame != null) _flame.SetActive(false);
    }

    private void Create()
    {
        // The flame is not parented, so LateUpdate places it each frame and OnDestroy removes it.
        _flame = new GameObject("MT_LivingFlameView");
        _flame.SetActive(false);
        _flame.transform.position = _player.GetCenterPoint();
        _light = _flame.AddComponent<Light>();
        _light.color = new Color(1f, 0.55f, 0.17f);
        _light.intensity = 1.5f;
        _light.shadows = LightShadows.None;
        NativeFairyFlame.Create(_flame.transform);
    }

    internal static void Spark(Player player, Vector3 target)
    {
        if (ElementalVfxRpc.Headless || player == null) return;
        MagicParticles.Spawn(target, SparkConfig);
    }

    private void OnDisable() { Hide(); }

    private void OnDestroy()
    {
        if (_flame != null) Object.Destroy(_flame);
    }
}

/// <summary>
/// Uses the same staging pattern as NativeFairyWisp, but keeps all particle colours and returns
/// nothing.
/// </summary>
internal static class NativeFairyFlame
{
    internal static void Create(Transform parent)
    {
        var prefab = MagicFx.Prefab("vfx_Burning");
        if (prefab == null || ElementalVfxRpc.Headless) return;
        var staging = new GameObject("MT_FairyFlameStaging");
        staging.SetActive(false);
        var oldForceDisable = ZNetView.m_forceDisableInit;
        GameObject visual;
        try
        {
            ZNetView.m_forceDisableInit = true;
            visual = Object.Instantiate(prefab, staging.transform, false);
        }
        finally
        {
            ZNetView.m_forceDisableInit = oldForceDisable;
        }
        visual.SetActive(false);
        visual.name = "MT_NativeFairyFlame";
        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is ZSFX) continue;
            Object.DestroyImmediate(behaviour);
        }
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
            Object.DestroyImmediate(collider);
        }
        foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
        foreach (var sourceLight in visual.GetComponentsInChildren<Light>(true)) sourceLight.enabled = false;
        foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each system is cleared, set to loop and play on awake, and capped at 48 particles.
            // They restart cleanly when the visual is activated below.
            particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particle.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = Mathf.Min(main.maxParticles, 48);
        }
        visual.transform.SetParent(parent, false);
        visual.transform.localPosition = Vector3.zero;
        // The burning effect is shrunk to 30% of its size to fit a shoulder flame.
        visual.transform.localScale = Vector3.one * 0.3f;
        visual.SetActive(true);
        Object.Destroy(staging);
    }
}
