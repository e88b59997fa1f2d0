/*
 * Draws a sword ability's air trail with Unity LineRenderers: four ribbons that grow along a
 * precomputed path, two open rings riding the ribbon head, and a short burst of rings and
 * splinters at a snap point. Begin hands over the path with its cumulative distances, Snap marks
 * the burst point, and Draw runs each frame with how far along the path the head is and its
 * opacity. Renderers are created once in the constructor and afterwards only toggled, moved and
 * recolored.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
  internal sealed class SwordAirRibbon
  {
    private static readonly Color Air = new Color(0.62f, 0.9f, 1f);
    private static readonly AnimationCurve Taper = new AnimationCurve(
      new Keyframe(0f, 0f), new Keyframe(0.4f, 0.55f), new Keyframe(0.82f, 1f), new Keyframe(1f, 0f));
    private const int Samples = 48;
    /// <summary>
    /// Ribbon 0 is a wide faint haze, 1 a bright narrow core, and 2 and 3 thin strands that sway to
    /// either side.
    /// </summary>
    private readonly LineRenderer[] _lines = new LineRenderer[4];
    private readonly LineRenderer[] _pressure = new LineRenderer[2];
    private readonly LineRenderer[] _front = new LineRenderer[2];
    private readonly LineRenderer[] _splinters = new LineRenderer[4];
    private Vector3[] _path;
    private float[] _distances;
    private int _count;
    private Vector3 _side;
    private Vector3 _up;
    private Vector3 _focus;
    /// <summary>
    /// -1 never equals a real distance, so the first Draw after Begin always rebuilds the ribbon
    /// points.
    /// </summary>
    private float _drawnDistance = -1f;
    private float _snapAge;
    private bool _snapped;

    internal SwordAirRibbon(Transform parent)
    {
      for (int i = 0; i < _lines.Length; i++)
      {
        LineRenderer line = SwordVisualResources.NewLine(parent, true, Taper);
        line.sharedMaterial = SwordVisualResources.AirRibbon;
        line.widthMultiplier = i == 0 ? 0.8f : (i == 1 ? 0.16f : 0.065f);
        line.enabled = false;
        _lines[i] = line;
      }
      for (int i = 0; i < _pressure.Length; i++)
      {
        LineRenderer ring = SwordVisualResources.NewLine(parent, true, Taper);
        ring.sharedMaterial = SwordVisualResources.AirRibbon;
        ring.positionCount = 24;
        ring.widthMultiplier = 0.14f;
        ring.enabled = false;
        _pressure[i] = ring;
      }
      for (int i = 0; i < _front.Length; i++)
      {
        LineRenderer ring = SwordVisualResources.NewLine(parent, true, Taper);
        ring.sharedMaterial = SwordVisualResources.AirRibbon;
        ring.positionCount = 24;
        ring.widthMultiplier = 0.1f;
        ring.enabled = false;
        _front[i] = ring;
      }
      for (int i = 0; i < _splinters.Length; i++)
      {
        LineRenderer line = SwordVisualResources.NewLine(parent, true, Taper);
        line.sharedMaterial = SwordVisualResources.AirRibbon;
        line.positionCount = 3;
        line.widthMultiplier = 0.12f;
        line.enabled = false;
        _splinters[i] = line;
      }
    }

    /// <summary>
    /// The arrays are kept by reference, not copied; distances must be cumulative and
    /// non-decreasing alongside path, and count at least 2, because Draw and DrawFront read segment
    /// and segment + 1.
    /// </summary>
    internal void Begin(Vector3[] path, float[] distances, int count, Vector3 side, Vector3 up)
    {
      Hide();
      _path = path;
      _distances = distances;
      _count = count;
      _side = side;
      _up = up;
      _snapped = false;
      _drawnDistance = -1f;
    }

    /// <summary>
    /// Restarts the burst: Draw advances _snapAge from here, so the rings last 0.2 seconds and the
    /// splinters 0.14.
    /// </summary>
    internal void Snap(Vector3 point)
    {
      _focus = point;
      _snapped = true;
      _snapAge = 0f;
    }

    internal void Draw(float distance, float alpha, float deltaTime)
    {
      bool visible = SwordPresentationConfig.SlashEffects;
      // Ribbon points are rebuilt only when the head moved or a ribbon just turned on; otherwise
      // only colors change.
      bool pathChanged = distance != _drawnDistance;
      for (int i = 0; i < _lines.Length; i++)
      {
        LineRenderer line = _lines[i];
        bool wasVisible = line.enabled;
        line.enabled = visible && distance > 0.01f && alpha > 0f;
        if (!line.enabled)
        {
          continue;
        }
        if (pathChanged || !wasVisible)
        {
          line.positionCount = Samples;
          int segment = 0;
          // Samples are spaced evenly in arc length, and since length only grows the segment index
          // only walks forward; capping it at _count - 2 keeps segment + 1 in range, and past the
          // last distance InverseLerp clamps, pinning the point to the path end.
          for (int s = 0; s < Samples; s++)
          {
            float fraction = s / (float)(Samples - 1);
            float length = distance * fraction;
            while (segment < _count - 2 && _distances[segment + 1] < length)
            {
              segment++;
            }
            float local = Mathf.InverseLerp(_distances[segment], _distances[segment + 1], length);
            Vector3 point = Vector3.Lerp(_path[segment], _path[segment + 1], local);
            if (i > 1)
            {
              // Sway is zero at both ends; at fraction 0.5 it is sin(π/2) × 0.5 × 0.45 = 0.225,
              // and strands 2 and 3 push opposite ways along up with a side wobble that varies
              // with length.
              float sway = Mathf.Sin(fraction * Mathf.PI) * (1f - fraction) * 0.45f;
              float sign = i == 2 ? 1f : -1f;
              point += (_up * sign + _side * Mathf.Sin(length * 0.7f + i) * 0.35f) * sway;
            }
            line.SetPosition(s, point);
          }
        }

        Color start = i == 1 ? new Color(0.93f, 0.98f, 1f) : Air;
        start.a = alpha * (i == 0 ? 0.28f : (i == 1 ? 0.95f : 0.42f));
        // Points run from the path start to the head, so a transparent start and opaque end fade
        // each ribbon in toward the head.
        line.endColor = start;
        start.a = 0f;
        line.startColor = start;
      }
      _drawnDistance = distance;
      DrawFront(distance, alpha, visible);

      if (_snapped)
      {
        _snapAge += deltaTime;
      }
      float progress = Mathf.Clamp01(_snapAge / 0.2f);
      for (int i = 0; i < _pressure.Length; i++)
      {
        LineRenderer ring = _pressure[i];
        ring.enabled = visible && _snapped && progress < 1f;
        if (!ring.enabled)
        {
          continue;
        }
        // Square-root easing makes each ring expand fastest at first, from radius 0.12 to 1.4
        // while its width thins; each ring is a 216 degree arc, the second turned by half a turn.
        float radius = 0.12f + Mathf.Sqrt(progress) * 1.28f;
        ring.widthMultiplier = Mathf.Lerp(0.18f, 0.035f, progress);
        for (int p = 0; p < 24; p++)
        {
          float angle = p / 23f * 1.2f * Mathf.PI + i * Mathf.PI;
          ring.SetPosition(
            p,
            _focus + (_side * Mathf.Cos(angle) + _up * Mathf.Sin(angle)) * radius);
        }
        Color c = Air;
        c.a = (1f - progress) * 0.6f;
        ring.startColor = ring.endColor = c;
      }
      for (int i = 0; i < _splinters.Length; i++)
      {
        LineRenderer splinter = _splinters[i];
        splinter.enabled = visible && _snapped && progress < 0.7f;
        if (!splinter.enabled)
        {
          continue;
        }
        // The four splinters point at 22.5, 112.5, 202.5 and 292.5 degrees in the side-up plane,
        // with points at 35, 75 and 100 percent of a reach growing from 0.3 to 1.4; alpha hits
        // zero at progress 0.7, where they switch off.
        float angle = (i + 0.25f) * Mathf.PI * 0.5f;
        Vector3 direction = _side * Mathf.Cos(angle) + _up * Mathf.Sin(angle);
        float reach = 0.3f + Mathf.Sqrt(progress) * 1.1f;
        splinter.SetPosition(0, _focus + direction * (reach * 0.35f));
        splinter.SetPosition(1, _focus + direction * (reach * 0.75f));
        splinter.SetPosition(2, _focus + direction * reach);
        Color c = Color.white;
        c.a = (1f - progress / 0.7f) * 0.75f;
        splinter.startColor = splinter.endColor = c;
      }
    }

    private void DrawFront(float distance, float alpha, bool visible)
    {
      int segment = 0;
      while (segment < _count - 2 && _distances[segment + 1] < distance)
      {
        segment++;
      }
      float fraction = Mathf.InverseLerp(_distances[segment], _distances[segment + 1], distance);
      Vector3 point = Vector3.Lerp(_path[segment], _path[segment + 1], fraction);
      Vector3 direction = (_path[segment + 1] - _path[segment]).normalized;
      // Side is rebuilt per segment so the rings sit across the path; when up is nearly parallel
      // to the segment the cross product is near zero and the fixed _side is used instead.
      Vector3 side = Vector3.Cross(_up, direction).normalized;
      if (side.sqrMagnitude < 0.01f)
      {
        side = _side;
      }
      for (int i = 0; i < _front.Length; i++)
      {
        LineRenderer ring = _front[i];
        // The rings show only while the head is past 0.05 and short of the total path length, so
        // they vanish once the head reaches the end.
        ring.enabled = visible && alpha > 0f && distance > 0.05f && distance < _distances[_count - 1];
        if (!ring.enabled)
        {
          continue;
        }
        float radius = i == 0 ? 0.55f : 0.85f;
        // The larger ring trails 0.35 units behind the head; both are 270 degree arcs offset by
        // half a turn.
        Vector3 center = point - direction * (i * 0.35f);
        for (int s = 0; s < 24; s++)
        {
          float angle = s / 23f * 1.5f * Mathf.PI + i * Mathf.PI;
          ring.SetPosition(
            s, center + (side * Mathf.Cos(angle) + _up * Mathf.Sin(angle)) * radius);
        }
        Color c = Air;
        c.a = alpha * (i == 0 ? 0.6f : 0.28f);
        ring.startColor = ring.endColor = c;
      }
    }

    internal void Hide()
    {
      for (int i = 0; i < _lines.Length; i++)
      {
        if (_lines[i] != null)
        {
          _lines[i].enabled = false;
        }
      }
      for (int i = 0; i < _pressure.Length; i++)
      {
        if (_pressure[i] != null)
        {
          _pressure[i].enabled = false;
        }
      }
      for (int i = 0; i < _front.Length; i++)
      {
        if (_front[i] != null)
        {
          _front[i].enabled = false;
        }
      }
      for (int i = 0; i < _splinters.Length; i++)
      {
        if (_splinters[i] != null)
        {
          _splinters[i].enabled = false;
        }
      }
    }
  }
}
