/*
 * Draws an expanding wave as three unit circles, one horizontal and two vertical. They are scaled
 * up together over the duration and faded at the end. Emit builds the object and its rings, Update
 * advances the age each frame, and Paint applies the radius, width and colour.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation {
  // Multiple expanding concentric rings instead of the intervening fine veil.
  internal sealed class SwordRadialWaveVisual : MonoBehaviour {
    private const int Segments = 64;
    private readonly LineRenderer[] _rings = new LineRenderer[3];
    private float _radius;
    private float _duration;
    private float _age;
    private Color _color;

    public static void Emit(Vector3 center, Color color,
                            float radius, float duration) {
      // The negated comparisons also reject NaN. The radius must lie in (0, 30] and the duration
      // in (0, 5].
      if (!(radius > 0f) || !(radius <= 30f) || !(duration > 0f) || !(duration <= 5f)) return;
      var root = new GameObject("MT_OndaRadial");
      root.transform.position = center;
      var wave = root.AddComponent<SwordRadialWaveVisual>();
      wave._radius = radius;
      wave._duration = duration;
      wave._color = color;
      for (int r = 0; r < wave._rings.Length; r++) {
        var child = new GameObject("Aro");
        child.transform.SetParent(root.transform, false);
        var line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = SwordVisualResources.Water;
        line.useWorldSpace = false; line.loop = true;
        line.positionCount = Segments;
        line.widthMultiplier = 0.14f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        for (int i = 0; i < Segments; i++) {
          float angle = i * Mathf.PI * 2f / Segments;
          var point = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
          if (r == 1) point = new Vector3(point.x, point.z, 0f); // vertical ring (XY)
          if (r == 2) point = new Vector3(0f, point.x, point.z); // vertical ring (YZ)
          line.SetPosition(i, point);
        }
        wave._rings[r] = line;
      }
      // Painting at once shows the smallest ring on the first frame. The object is destroyed 0.15
      // s after the wave ends.
      wave.Paint(); Object.Destroy(root, duration + 0.15f);
    }

    private void Paint() {
      float k = Mathf.Clamp01(_age / _duration);
      float radius = Mathf.Max(0.05f, _radius * k);
      var base_ = _color;
      // For radius 4 and duration 1 at age 0.9, k is 0.9, the radius 3.6, the width 0.21 and the
      // alpha halved. Before 80% of the duration, alpha is untouched.
      base_.a *= 1f - Mathf.Clamp01((k - 0.8f) / 0.2f); // fades at the end
      for (int i = 0; i < _rings.Length; i++) {
        var ring = _rings[i];
        ring.transform.localScale = Vector3.one * radius;
        ring.widthMultiplier = 0.12f + 0.025f * radius;
        ring.startColor = ring.endColor = base_;
      }
    }

    private void Update() { _age += Time.deltaTime; Paint(); }
  }
}
