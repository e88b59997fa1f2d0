/*
 * Shows a crescent that travels away from a carrier. Play starts or restarts it, Update moves it
 * each frame until it fades or passes its reach, and Finish starts an early 0.2 s fade. Preload
 * creates one component per carrier and every later Play reuses it, so a new slash restarts the
 * same arc. Each of the four crest layers is a pair of world-space LineRenderers, a wide body and
 * a thin seam, and Paint places them. Nothing is built on headless instances or while slash
 * effects are off.
 */
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
namespace PRIRONOR.Weapons.Presentation;

/// <summary>
/// The travelling crescent of the sword-moon, built of layered LineRenderer
/// crests in world space, so the arc works on any carrier - player and
/// enemies alike.
/// </summary>
internal sealed class SwordMoonArcVisual : MonoBehaviour
{
    private static readonly AnimationCurve Crest = new(
        new Keyframe(0f, 0f), new Keyframe(0.4f, 1f),
        new Keyframe(0.7f, 0.8f), new Keyframe(1f, 0f));
    private const int Crests = 4;
    private const int Points = 32;
    private const float HalfAngle = 32f;
    private readonly LineRenderer[] _lines = new LineRenderer[Crests * 2];
    private Character _carrier;
    /// <summary>
    /// A negative value means no early fade is running. Otherwise it counts the seconds since the
    /// fade began.
    /// </summary>
    private float _fade = -1f;
    private Vector3 _origin, _direction;
    private Quaternion _rotation;
    private Color _color;
    private float _age, _range, _speed, _radius;

    internal static void Preload(Character carrier)
    {
        // Create the component ahead of the first slash, disabled until played.
        if (carrier == null || GUIManager.IsHeadless()) return;
        // A carrier gets only one arc component, so later calls stop here.
        if (carrier.GetComponent<SwordMoonArcVisual>() != null) return;
        SwordMoonArcVisual visual = carrier.gameObject.AddComponent<SwordMoonArcVisual>();
        // Update ends the arc when no carrier is stored, so the carrier must be set here.
        visual._carrier = carrier;
        visual.enabled = false;
    }

    private void Awake()
    {
        // Builds all eight lines once per component, hidden until Paint enables them.
        for (int index = 0; index < _lines.Length; index++)
        {
            LineRenderer line = SwordVisualResources.NewLine(transform, world: true, Crest);
            line.sharedMaterial = SwordVisualResources.Water;
            line.positionCount = Points;
            line.enabled = false;
            _lines[index] = line;
        }
    }

    /// <summary>
    /// The direction is flattened onto the ground, falling back to the carrier's facing when it is
    /// nearly vertical, and the arc starts 0.4 m below the origin. The radius is chosen so that the
    /// chord of the ±32° arc equals the width: width 2 gives 2 / (2·sin 32°) ≈ 1.89.
    /// </summary>
    internal static void Play(Humanoid carrier, Vector3 origin, Vector3 direction,
        float range, float speed, float width, Color color)
    {
        if (carrier == null || !SwordPresentationConfig.SlashEffects || GUIManager.IsHeadless())
            return;
        Preload(carrier);
        SwordMoonArcVisual visual = carrier.GetComponent<SwordMoonArcVisual>();
        direction = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (direction.sqrMagnitude < 0.01f) direction = carrier.transform.forward;
        visual._direction = direction.normalized;
        visual._rotation = Quaternion.LookRotation(visual._direction, Vector3.up);
        visual._origin = origin - Vector3.up * 0.4f;
        visual._range = Mathf.Max(1f, range);
        visual._speed = Mathf.Max(4f, speed);
        visual._radius = Mathf.Max(1f, width) / (2f * Mathf.Sin(HalfAngle * Mathf.Deg2Rad));
        visual._color = color;
        visual._age = 0f;
        // Clearing the fade stops a Finish from an earlier slash from cutting this new arc short.
        visual._fade = -1f;
        for (int index = 0; index < visual._lines.Length; index++)
            visual._lines[index].widthMultiplier = index % 2 == 0 ? 0.48f : 0.065f;
        visual.enabled = true;
        // Painting now puts the lines at the new start before the next Update runs.
        visual.Paint();
    }

    /// <summary>
    /// The cast was released: start the short fade now rather than letting the
    /// arc finish its whole travel ("cancel"). Idempotent, and harmless when
    /// no arc is alive.
    /// </summary>
    internal static void Finish(Humanoid carrier)
    {
        SwordMoonArcVisual visual = carrier != null ? carrier.GetComponent<SwordMoonArcVisual>() : null;
        // Only a live arc with no fade running starts fading, so repeated calls do not restart the
        // fade.
        if (visual != null && visual.enabled && visual._fade < 0f) visual._fade = 0f;
    }

    /// <summary>
    /// The arc stops when the carrier is gone or dead, when effects are switched off, 0.2 s after a
    /// fade begins, or once the front passes range + 2 m. With range 10 and speed 20 it stops at
    /// 0.6 s.
    /// </summary>
    private void Update()
    {
        if (_carrier == null || _carrier.IsDead() || !SwordPresentationConfig.SlashEffects)
        {
            enabled = false;
            return;
        }
        _age += Time.deltaTime;
        if (_fade >= 0f) _fade += Time.deltaTime;
        if (_fade > 0.2f || _age * _speed > _range + 2f)
        {
            enabled = false;
            return;
        }
        Paint();
    }

    private void Paint()
    {
        // The front stops at the range while visibility keeps falling. With range 10 and speed 20
        // at 0.55 s, the front holds at 10 m and visibility is (12 − 11) / 2.5 = 0.4.
        float travelled = Mathf.Min(_age * _speed, _range);
        // Fade in over the first frames; fade out as it nears the end of its reach
        // or when the cast is released early.
        float visible = Mathf.Clamp01(_age / 0.06f) *
            Mathf.Clamp01((_range + 2f - _age * _speed) / Mathf.Max(1f, _range * 0.25f));
        // An early fade brings visibility down to zero over 0.2 s.
        if (_fade >= 0f) visible *= 1f - _fade / 0.2f;
        // The centre sits 0.85 radius behind the travelled distance, so the middle of the crest,
        // one radius ahead of the centre, leads it by 0.15 radius.
        Vector3 centre = _origin + _direction * (travelled - _radius * 0.85f);
        for (int layer = 0; layer < Crests; layer++)
        {
            // Later layers trail behind, slightly smaller and dimmer.
            float x = layer * 0.35f;
            float scale = 1f - layer * 0.07f;
            // Layer i appears only after i·0.035 s, so the layers stagger in.
            bool visible_layer = _age >= layer * 0.035f;
            for (int index = 0; index < Points; index++)
            {
                float t = index / (float)(Points - 1);
                // The angle sweeps from −32° to 32°, and the height arches up to 0.22 m at the
                // middle.
                float angle = (-HalfAngle + 2f * HalfAngle * t) * Mathf.Deg2Rad;
                float radius = _radius * scale;
                Vector3 local = new Vector3(
                    Mathf.Sin(angle) * radius,
                    0.22f * Mathf.Sin(t * Mathf.PI),
                    Mathf.Cos(angle) * radius - x);
                Vector3 point = centre + _rotation * local;
                _lines[layer * 2].SetPosition(index, point);
                // Each seam runs 0.012 m above its body line.
                _lines[layer * 2 + 1].SetPosition(index, point + Vector3.up * 0.012f);
            }
            // Each layer is 18% dimmer than the one before. Bodies keep full blue with reduced red
            // and green, and seams are 60% of the way to white.
            float intensity = visible * (1f - layer * 0.18f);
            Color body = new Color(_color.r * 0.55f, _color.g * 0.7f, _color.b,
                intensity * 0.75f);
            Color seam = Color.Lerp(_color, Color.white, 0.6f);
            seam.a = intensity * 0.9f;
            _lines[layer * 2].startColor = _lines[layer * 2].endColor = body;
            _lines[layer * 2 + 1].startColor = _lines[layer * 2 + 1].endColor = seam;
            _lines[layer * 2].enabled = _lines[layer * 2 + 1].enabled = visible_layer;
        }
    }

    /// <summary>
    /// Hides every line so that a stopped arc leaves nothing on screen.
    /// </summary>
    private void OnDisable()
    {
        for (int index = 0; index < _lines.Length; index++)
            if (_lines[index] != null) _lines[index].enabled = false;
    }

    private void OnDestroy()
    {
        for (int index = 0; index < _lines.Length; index++)
            if (_lines[index] != null) Object.Destroy(_lines[index].gameObject);
    }
}
