/*
 * Draws one fading echo stroke as three stacked line layers: a wide black base, a colored middle
 * and a thin white core. Initialize creates the layers once. Show lays out 18 points as a straight
 * thrust or a curved slash, paints full alpha and activates the object. Update then fades it
 * linearly over 0.3 s and deactivates it so the pool can reuse it.
 */
using UnityEngine;
namespace PRIRONOR.Weapons.Presentation;
internal sealed class EchoStrokeVisual : MonoBehaviour
{
    private static readonly AnimationCurve Profile = new AnimationCurve(
        new Keyframe(0f, 0f), new Keyframe(.22f, .75f),
        new Keyframe(.6f, 1f), new Keyframe(1f, 0f));
    private const int Points = 18;
    private const float Lifetime = .3f;
    private readonly LineRenderer[] _layers = new LineRenderer[3];
    private Color _color;
    private float _age;
    internal void Initialize()
    {
        for (var i = 0; i < _layers.Length; i++)
        {
            var layer = SwordVisualResources.NewLine(transform, true, Profile);
            layer.sharedMaterial = SwordVisualResources.Water;
            layer.numCapVertices = 0;
            layer.positionCount = Points;
            _layers[i] = layer;
        }
    }
    internal void Show(bool thrust, Vector3 start, Vector3 end, Color color,
        int pulse, float degrees)
    {
        _age = 0f;
        _color = color;
        var axis = end - start;
        var forward = axis.sqrMagnitude > .001f ? axis.normalized : Vector3.forward;
        var sideways = Vector3.Cross(Vector3.up, forward).normalized;
        // Pulse staggers successive strokes: pulse % 3 shifts them -0.2, 0 or 0.2 sideways, pulse
        // % 2 lifts odd ones by 0.18, and the slash plane tilts up for even pulses and down for
        // odd ones.
        var lateral = sideways * ((pulse % 3 - 1) * .2f) + Vector3.up * ((pulse % 2) * .18f);
        var arc = (sideways * .85f + Vector3.up * (pulse % 2 == 0 ? .55f : -.55f)).normalized;
        var radius = axis.magnitude;
        var camera = Camera.main;
        for (var layerIndex = 0; layerIndex < _layers.Length; layerIndex++)
        {
            var layer = _layers[layerIndex];
            layer.widthMultiplier = (thrust ? .24f : .6f) *
                (layerIndex == 0 ? 1.35f : layerIndex == 1 ? 1f : .18f);
            for (var i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                Vector3 position;
                if (thrust)
                    position = start + axis * t + lateral;
                else
                {
                    // Slash points lie on a circle of radius |end - start| around start; with 90
                    // degrees they sweep from -45 to 45, and the midpoint at angle 0 lands exactly
                    // on end.
                    var angle = Mathf.Lerp(-degrees * .5f, degrees * .5f, t) * Mathf.Deg2Rad;
                    position = start + forward * (Mathf.Cos(angle) * radius) +
                        arc * (Mathf.Sin(angle) * radius);
                }
                var toCamera = camera != null
                    ? (camera.transform.position - position).normalized
                    : -forward;
                // Each later layer is pushed 0.012 further toward the camera, so the narrower
                // layers sit in front of the wider ones.
                layer.SetPosition(i, position + toCamera * (layerIndex * .012f));
            }
        }
        Paint(1f);
        gameObject.SetActive(true);
    }
    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Lifetime) gameObject.SetActive(false);
        else Paint(Mathf.Clamp01(1f - _age / Lifetime));
    }
    private void Paint(float alpha)
    {
        for (var i = 0; i < _layers.Length; i++)
        {
            var color = i == 0 ? Color.black : i == 1 ? _color : Color.white;
            color.a = alpha;
            _layers[i].startColor = color;
            _layers[i].endColor = color;
        }
    }
}
