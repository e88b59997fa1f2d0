/*
 * Draws the Powershot charge as four spiral ribbons wound around the line from nock to tip, plus
 * the eagle head just past the tip. The constructor builds everything hidden. Show rebuilds the
 * spirals from the nock, tip, charge and phase it is given, Hide deactivates them, and Dispose
 * destroys them.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation {
  // Continuous three-dimensional charge around the fixed arrow. Few long
  // spirals let the tip and nock remain unobstructed for aiming and release.
  internal sealed class SwordPowershotChargeVisual : System.IDisposable {
    private const int Points = 36;
    private readonly GameObject _root;
    private readonly LineRenderer[] _streams;
    private readonly SwordPowershotHeadVisual _head;

    internal SwordPowershotChargeVisual(Transform parent) {
      _root = new GameObject("MT_PowershotChargeStreams");
      _root.transform.SetParent(parent, false);
      _streams = new LineRenderer[4];
      for (int i = 0; i < _streams.Length; i++) {
        _streams[i] = SwordVisualResources.NewLine(_root.transform, true,
          new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.4f, 1f),
          new Keyframe(1f, 0.25f)));
        _streams[i].positionCount = Points;
        _streams[i].sharedMaterial = SwordVisualResources.AirRibbon;
      }
      _head = new SwordPowershotHeadVisual(_root.transform);
      Hide();
    }

    internal void Show(Vector3 nock, Vector3 tip, float charge, float phase) {
      _root.SetActive(true);
      Vector3 direction = (tip - nock).normalized;
      Vector3 normal = Vector3.Cross(direction, Vector3.up);
      // When the arrow points nearly straight up or down, the cross product collapses, so a fixed
      // horizontal axis keeps the frame valid.
      if (normal.sqrMagnitude < 0.01f) normal = Vector3.right;
      normal.Normalize();
      Vector3 bitangent = Vector3.Cross(normal, direction).normalized;
      Vector3 origin = nock - direction * 0.25f;
      for (int s = 0; s < _streams.Length; s++) {
        LineRenderer stream = _streams[s];
        stream.widthMultiplier = Mathf.Lerp(0.025f, 0.065f, charge);
        for (int i = 0; i < Points; i++) {
          float slot = i / (float)(Points - 1);
          // Each spiral makes 1.5 turns along the arrow and rotates as phase grows. Each one is
          // offset a quarter turn from its neighbour, so the four are evenly spaced.
          float angle = slot * Mathf.PI * 3f - phase * 5f + s * Mathf.PI * 0.5f;
          // sin(π·slot) is zero at both ends, which pinches the spirals at the origin and the tip.
          // At charge 0.5, the widest point (slot 18/35) reaches about 0.25 m.
          float radius = Mathf.Sin(slot * Mathf.PI)
            * Mathf.Lerp(0.18f, 0.32f, charge);
          Vector3 spiral = (normal * Mathf.Cos(angle)
            + bitangent * Mathf.Sin(angle)) * radius;
          stream.SetPosition(i, Vector3.Lerp(origin, tip, slot) + spiral);
        }
        Color color = (s & 1) == 0 ? SwordBowWind.Green : SwordBowWind.Light;
        // Alpha climbs from 0.35 at no charge to 0.85 at charge 1. Even streams are green and odd
        // ones light.
        color.a = 0.35f + 0.50f * charge;
        stream.startColor = stream.endColor = color;
      }
      _head.Show(tip + direction * 0.08f, direction,
                 Mathf.Lerp(0.16f, 0.28f, charge), 0.25f + charge * 0.70f);
    }

    internal void Hide() {
      _head.Hide();
      _root.SetActive(false);
    }

    public void Dispose() {
      _head.Dispose();
      Object.Destroy(_root);
    }
  }
}
