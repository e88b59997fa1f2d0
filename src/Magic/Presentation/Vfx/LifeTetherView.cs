/*
 * Draws a tether between a player and a target character, driven only by values on the caster's
 * ZDO, so every client can show it. The owner calls Set to store the target ZDOID and Pulse to
 * bump a counter. On each client the component polls those keys every 0.1 s, resolves the target,
 * builds its line renderers lazily and redraws them in LateUpdate. A player carries two
 * components: a life tether and a drain tether, which read separate keys and draw in green or red.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Vfx;
internal sealed class LifeTetherView : MonoBehaviour
{
    internal const string TargetKey = "MT_Magic_LifeTetherTarget_v1";
    internal const string ModeKey = "MT_Magic_LifeTetherMode_v1";
    internal const string PulseKey = "MT_Magic_LifeTetherPulse_v1";
    internal const string DrainTargetKey = "MT_Magic_DrainTetherTarget_v1";
    internal const string DrainPulseKey = "MT_Magic_DrainTetherPulse_v1";
    private Character _caster;
    private Character _target;
    private ZNetView _view;
    private LineRenderer _thread;
    private LineRenderer _sourceGlow;
    private LineRenderer _targetGlow;
    private LineRenderer[] _beads;
    private ZDOID _targetId;
    /// <summary>
    /// _nextRead is the Time.time of the next ZDO poll. _flash is 1 right after a pulse and fades
    /// to 0.
    /// </summary>
    private float _nextRead, _flash;
    /// <summary>
    /// Tracks how far the pulse beads have run. 2 is the resting value, at which no bead is
    /// visible.
    /// </summary>
    private float _travel = 2f;
    private int _mode, _pulse;
    private const int ThreadPoints = 21;
    private const int PulseBeads = 3;
    private bool _drain;
    private static readonly Color Ochre = new(.75f, .53f, .22f, .65f);
    private static readonly Color Green = new(.32f, .78f, .48f, .8f);
    private static readonly Color Red = new(.72f, .19f, .23f, .8f);

    /// <summary>
    /// Adds nothing for non-players, on a headless instance, or when a tether view already exists,
    /// so repeated calls still leave exactly two components. The second component is flagged for
    /// drain after AddComponent; Awake does not read _drain, so that order is harmless.
    /// </summary>
    internal static void Attach(Character caster)
    {
        if (caster is not Player || ElementalVfxRpc.Headless || caster.GetComponent<LifeTetherView>() != null) return;
        caster.gameObject.AddComponent<LifeTetherView>();
        caster.gameObject.AddComponent<LifeTetherView>()._drain = true;
    }

    internal static void Set(Character caster, Character target, bool drain)
    {
        ZNetView view = caster != null ? caster.GetComponent<ZNetView>() : null;
        // Only the owner writes. A null target stores ZDOID.None, which makes every reader hide
        // the tether.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        view.GetZDO().Set(drain ? DrainTargetKey : TargetKey, target != null ? target.GetZDOID() : ZDOID.None);
    }

    /// <summary>Sends one visual restoration, transferred towards the companion or back to the caster.</summary>
    internal static void Pulse(Character caster, bool drain = false)
    {
        ZNetView view = caster != null ? caster.GetComponent<ZNetView>() : null;
        string key = drain ? DrainPulseKey : PulseKey;
        // Readers react to the counter changing, not to its value, so each increment gives one
        // visible pulse. A call from a non-owner changes nothing.
        if (view != null && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(key, view.GetZDO().GetInt(key, 0) + 1);
    }

    private void Awake()
    {
        _caster = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
    }

    /// <summary>Small transform-owned renderers keep the filament out of gameplay cleanup.</summary>
    private LineRenderer CreateLine(string label, int points, float width, bool glow = false)
    {
        // Each line sits on a child of the caster and goes away with it. All lines draw in world
        // space; glow lines use the dot texture and the filament uses heal_streak.
        GameObject child = new(label);
        child.transform.SetParent(transform, false);
        LineRenderer line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = MagicMaterials.Particles(false, glow ? MagicMaterials.Dot() : MagicMaterials.Tex("heal_streak"));
        line.positionCount = points;
        line.useWorldSpace = true;
        line.startWidth = width;
        line.endWidth = width * .65f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void BuildFilament()
    {
        _thread = CreateLine("MT_LifeFilament", ThreadPoints, .045f);
        // The ends merge with markers below; the human-scale middle stays legible.
        _thread.widthCurve = new AnimationCurve(new Keyframe(0f, .25f), new Keyframe(.2f, .85f),
            new Keyframe(.65f, 1f), new Keyframe(1f, .25f));
        _sourceGlow = CreateLine("LifeSource", 2, .17f, true);
        _targetGlow = CreateLine("LifeTarget", 2, .17f, true);
        _beads = new LineRenderer[PulseBeads];
        for (int i = 0; i < PulseBeads; i++) _beads[i] = CreateLine("LifePulse", 2, .095f, true);
    }
    private void ReadState()
    {
        if (_view == null || !_view.IsValid()) { Hide(); return; }
        ZDO zdo = _view.GetZDO();
        ZDOID targetId = zdo.GetZDOID(_drain ? DrainTargetKey : TargetKey);
        _mode = _drain ? 2 : 1;
        int pulse = zdo.GetInt(_drain ? DrainPulseKey : PulseKey, 0);
        // A changed counter restarts the flash and the bead run. For example, reading 3 after 2
        // sets _flash to 1 and _travel to 0.
        if (pulse != _pulse) { _pulse = pulse; _flash = 1f; _travel = 0f; }
        // On a new target id, or when the previous target object is gone, the bead run is
        // cancelled (_travel 2) and the id is resolved again through ZNetScene.
        if (targetId != _targetId || _target == null)
        {
            _targetId = targetId;
            _travel = 2f;
            GameObject targetObject = targetId != ZDOID.None && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(targetId) : null;
            _target = targetObject != null ? targetObject.GetComponent<Character>() : null;
        }
        if (_target == null || _caster == null || _caster.IsDead() || _target.IsDead())
        { Hide(); return; }
        if (!MagicVfxSettings.CustomEffects) { Hide(); return; }
        // Renderers are built the first time a live target is shown. Beads are enabled only per
        // frame in LateUpdate.
        if (_thread == null) BuildFilament();
        _thread.enabled = _sourceGlow.enabled = _targetGlow.enabled = true;
    }

    private void LateUpdate()
    {
        if (Time.time >= _nextRead) { _nextRead = Time.time + .1f; ReadState(); }
        if (_thread == null || !_thread.enabled || _target == null) return;
        if (_caster == null || _caster.IsDead() || _target.IsDead()) { Hide(); return; }
        // _flash drops from 1 to 0 in 0.4 s. _travel rises 1.25 per second and stops at 2.
        _flash = Mathf.Max(0f, _flash - Time.deltaTime * 2.5f);
        _travel = Mathf.Min(2f, _travel + Time.deltaTime * 1.25f);
        Vector3 source = _caster.GetCenterPoint();
        Vector3 end = _target.GetCenterPoint();
        Vector3 axis = end - source;
        // Side is the horizontal direction for the wiggle. If the centers are nearly vertically
        // aligned or equal, the cross product is near zero and world right is used instead.
        Vector3 side = Vector3.Cross(axis.normalized, Vector3.up);
        if (side.sqrMagnitude < .01f) side = Vector3.right;
        side.Normalize();
        Color color = Color.Lerp(_mode == 2 ? Red : Ochre, Green, _flash);
        _thread.startColor = color;
        _thread.endColor = _mode == 2 ? Red : Green;
        // One curve from the wielder to the target. No body follows it; it only floats
        // through the space between both centers like a soul filament.
        for (int i = 0; i < ThreadPoints; i++)
        {
            float t = i / (float)(ThreadPoints - 1);
            _thread.SetPosition(i, FilamentPoint(source, end, side, t));
        }
        // Glow markers and beads are short 0.05-long segments laid along the camera's right axis,
        // so they face the view like dots.
        Vector3 right = (GameCamera.instance != null ? GameCamera.instance.transform : transform).right;
        Color kind = _drain ? Red : Green;
        Glow(_sourceGlow, source, right, kind, .35f + _flash * .4f);
        Glow(_targetGlow, end, right, kind, .35f + _flash * .4f);
        for (int i = 0; i < PulseBeads; i++)
        {
            // Each bead trails the one before it by 0.12 of the run and shows only while its phase
            // is between 0 and 1. Bead 0 crosses in 0.8 s; bead 2 starts 0.192 s later and peaks
            // at alpha 0.6. Drain beads run from the target back to the caster.
            float phase = _travel - i * .12f;
            bool alive = phase > 0f && phase < 1f;
            _beads[i].enabled = alive;
            if (alive)
            {
                float t = _drain ? 1f - phase : phase;
                Glow(_beads[i], FilamentPoint(source, end, side, t), right, kind, Mathf.Sin(phase * Mathf.PI) * (1f - i * .2f));
            }
        }
    }

    private static Vector3 FilamentPoint(Vector3 from, Vector3 to, Vector3 side, float t)
    {
        // Bow is 0 at both ends and 1 in the middle. The ends therefore stay on the two centers
        // while the middle sags up to 0.12 and wiggles sideways up to 0.07, in a wave that moves
        // along the filament over time.
        float bow = Mathf.Sin(t * Mathf.PI);
        return Vector3.Lerp(from, to, t) + Vector3.up * (bow * -.12f) +
            side * (bow * Mathf.Sin(t * 9f - Time.time * 1.8f) * .07f);
    }

    private static void Glow(LineRenderer line, Vector3 center, Vector3 right, Color color, float alpha)
    {
        color.a = alpha;
        line.startColor = line.endColor = color;
        line.SetPosition(0, center - right * .025f);
        line.SetPosition(1, center + right * .025f);
    }

    private void Hide()
    {
        if (_thread == null) return;
        _thread.enabled = _sourceGlow.enabled = _targetGlow.enabled = false;
        for (int i = 0; i < PulseBeads; i++) _beads[i].enabled = false;
    }
    private void OnDisable() => Hide();
}
