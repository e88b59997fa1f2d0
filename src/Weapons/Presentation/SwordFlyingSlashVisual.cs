/*
 * Drives one flying sword slash visual from launch to fade-out. Launch builds the object and its
 * parts, then each frame Update moves it along its direction until it reaches its range or a
 * raycast hits something that is not a Character. Paint scales and tints the arc, core, light and
 * helices. Threads records and bends the trailing lines. Finish removes the solid parts but leaves
 * the object alive for 0.7 s so the thread tails and sparks can fade. A static counter, shared by
 * all instances, caps point lights at six.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation;

internal class SwordFlyingSlashVisual : MonoBehaviour
{
  /// <summary>
  /// Width curves along each LineRenderer. A thread is thin at its start, widest at 70% of its
  /// length, then tapers.
  /// </summary>
  private static readonly AnimationCurve ThreadWidth = new(new Keyframe(0f, 0.005f), new Keyframe(0.7f, 0.06f), new Keyframe(1f, 0.03f));
  private static readonly AnimationCurve HelixWidth = new(new Keyframe(0f, 0.01f), new Keyframe(0.5f, 0.05f), new Keyframe(1f, 0.005f));
  private readonly List<Thread> _threads = [];
  private Vector3 _direction;
  private Vector3 _side;
  private float _speed;
  private float _range;
  private float _traveled;
  private float _halfWidth;
  private float _age;
  private float _size;
  private float _fade;
  private float _threadLifetime;
  private float _tailAge;
  private SwordVisualDefinition _def = null!;
  private MeshRenderer? _arc;
  private MeshRenderer? _core;
  private ParticleSystem? _sparks;
  private Light? _light;
  /// <summary>
  /// Counts lights that are alive across every instance. OnDestroy decrements it only for instances
  /// that set _ownsLight, so the count stays matched.
  /// </summary>
  private static int _activeLights;
  private bool _ownsLight;
  private Transform? _helices;
  private LineRenderer[]? _helixLines;
  private bool _finished;

  /// <summary>
  /// The only place _def and the motion fields are set, so instances must be created here rather
  /// than by AddComponent alone.
  /// </summary>
  public static SwordFlyingSlashVisual Launch(SwordVisualDefinition d, Vector3 origin, Vector3 direction, float range, bool withTouki)
  {
    GameObject g = new GameObject($"MT_TajoVolador_{d.Key}");
    g.transform.position = origin;
    g.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
    SwordFlyingSlashVisual s = g.AddComponent<SwordFlyingSlashVisual>();
    s._def = d;
    s._direction = direction;
    s._side = Vector3.Cross(Vector3.up, direction).normalized;
    s._speed = d.Speed;
    s._range = range;
    // The width gets a 1.15 factor when withTouki is set. For Width 1.8 with it, _halfWidth is
    // 1.035 and _size is 1.8·1.15/0.9 = 2.3.
    s._halfWidth = d.Width * (withTouki ? 1.15f : 1f) * 0.5f;
    s._size = d.Width * (withTouki ? 1.15f : 1f) / 0.9f;
    // Threads live long enough to cover about three units of travel. Speed 30 gives 0.1 s, speed
    // 10 gives 0.3 s clamped to 0.2, and speeds below 1 count as 1.
    s._threadLifetime = Mathf.Clamp(3f / Mathf.Max(1f, d.Speed), 0.03f, 0.2f);
    // With slash effects off, no renderers, sparks or light are made, but the slash still travels
    // and finishes.
    if (SwordPresentationConfig.SlashEffects)
    {
      s._arc = SwordVisualResources.Arc(g.transform, "Arc");
      s._core = SwordVisualResources.Arc(g.transform, "Nucleo");
      foreach (MeshRenderer? o in new MeshRenderer?[2] { s._arc, s._core })
      {
        if (o != null)
          o.transform.localRotation = Quaternion.Euler(62f, 0f, 0f);
      }
      if (s._core != null)
        s._core.transform.localPosition = new Vector3(0f, 0f, -0.02f);
      s.CreateThreads(d.Id == SwordVisualKind.CrescentMoon ? 9 : d.Id == SwordVisualKind.LongSwordLight ? 5 : 7);
      if (d.Id == SwordVisualKind.WorldParting || d.Id == SwordVisualKind.Supersonic)
        s.CreateHelices(d.Id == SwordVisualKind.Supersonic ? 3 : 2);
      s._sparks = SwordVisualResources.Particles(g.transform, Color.Lerp(d.Color, Color.white, 0.5f), 0.5f, 0.09f, 120, 0.2f);
      // Beyond six concurrent lights, new slashes get none; _light stays null and Paint skips it.
      if (_activeLights < 6)
      {
        GameObject lightObject = new GameObject("Light");
        lightObject.transform.SetParent(g.transform, false);
        s._light = lightObject.AddComponent<Light>();
        s._light.type = LightType.Point;
        s._light.color = d.Color;
        s._light.range = 3f + d.Width;
        // Starts dark; Paint drives the intensity from the fade value.
        s._light.intensity = 0f;
        s._light.shadows = LightShadows.None;
        _activeLights++;
        s._ownsLight = true;
      }
      if (withTouki && s._sparks != null)
      {
        for (int k = 0; k < 10; ++k)
          SwordVisualResources.Emit(s._sparks, origin + Random.insideUnitSphere * 0.4f, Random.insideUnitSphere * 2f + direction * 3f, 1);
      }
      SwordWindTrails.Fan(origin - direction * 0.3f, direction, Mathf.Clamp(range * 0.3f, 1.8f, 4f), d.Id == SwordVisualKind.CrescentMoon ? 6 : 4, d.Color, 1f);
    }
    // Paint(0) so nothing is visible before the first Update fades it in over 0.05 s.
    s.Paint(0f);
    return s;
  }

  private void CreateThreads(int n)
  {
    for (int i = 0; i < n; ++i)
    {
      Thread thread = new Thread
      {
        U = n == 1 ? 0f : Mathf.Lerp(-0.95f, 0.95f, i / (n - 1f)) + Random.Range(-0.05f, 0.05f),
        Phase = Random.value * 10f
      };
      thread.Lr = SwordVisualResources.NewLine(transform, true, ThreadWidth);
      // Centre threads (U near 0) get 1.3× width and the outer ones near 0.7×.
      thread.Lr.widthMultiplier = Mathf.Lerp(1.3f, 0.7f, Mathf.Abs(thread.U)) * (_def.Id == SwordVisualKind.CrescentMoon ? 1.4f : 1f);
      _threads.Add(thread);
    }
  }

  /// <summary>
  /// Each helix is a fixed 28-point spiral behind the slash, from z = -length to -0.2. Update spins
  /// the parent transform, so the points are never rewritten.
  /// </summary>
  private void CreateHelices(int n)
  {
    GameObject helicesObject = new GameObject("Helices");
    helicesObject.transform.SetParent(transform, false);
    _helices = helicesObject.transform;
    _helixLines = new LineRenderer[n];
    // For range 5, the length is min(3.2, 1.75) = 1.75.
    float length = Mathf.Min(3.2f, _range * 0.35f);
    float baseRadius = _halfWidth * (_def.Id == SwordVisualKind.Supersonic ? 0.55f : 0.38f);
    for (int h = 0; h < n; ++h)
    {
      LineRenderer line = SwordVisualResources.NewLine(_helices, false, HelixWidth);
      line.positionCount = 28;
      for (int p = 0; p < 28; ++p)
      {
        float t = p / 27f;
        // The helices start evenly phased around the circle, and each winds 1.1 turns while its
        // radius grows from 35% to 100% and its height is squashed to 0.6.
        float angle = h * Mathf.PI * 2f / n + t * Mathf.PI * 2.2f;
        float radius = Mathf.Lerp(baseRadius * 0.35f, baseRadius, t);
        line.SetPosition(p, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * 0.6f, Mathf.Lerp(-length, -0.2f, t)));
      }
      _helixLines[h] = line;
    }
  }

  private void Paint(float fade)
  {
    _fade = fade;
    // The arc grows from 1× to 1.25× over the flight. A range below 1 counts as 1.
    float progress = 1f + 0.25f * Mathf.Clamp01(_traveled / Mathf.Max(1f, _range));
    float scale = _size * progress;
    if (_arc != null)
    {
      _arc.transform.localScale = new Vector3(scale, scale, 1f);
      SwordVisualResources.Paint(_arc, _def.Color, 0.69f, _def.Arc, 0.16f, 1.3f, 3.2f * fade, 0.45f);
    }
    if (_core != null)
    {
      _core.transform.localScale = new Vector3(scale * 0.97f, scale * 0.97f, 1f);
      SwordVisualResources.Paint(_core, Color.Lerp(_def.Color, Color.white, 0.75f), 0.69f, _def.Arc * 0.9f, 0.045f, 1.3f, 4f * fade, 0.45f);
    }
    if (_light != null)
      _light.intensity = 2.2f * fade;
    if (_helixLines != null)
    {
      foreach (LineRenderer h in _helixLines)
        SwordVisualResources.SetColor(h, _def.Color, 0.75f * fade * (0.85f + 0.15f * Mathf.Sin(Time.time * 20f)));
    }
  }

  private void Update()
  {
    _age += Time.deltaTime;
    if (_finished)
    {
      _tailAge += Time.deltaTime;
      Threads(false);
    }
    else
    {
      // The step is clamped so a frame never carries the slash past its range.
      float step = Mathf.Min(_speed * Time.deltaTime, _range - _traveled);
      Vector3 from = transform.position;
      Vector3 to = from + _direction * step;
      // The ray reaches 0.05 past the step, so surfaces just ahead are caught. Hits on anything
      // with a Character parent are ignored, so the slash passes through characters.
      bool obstacle = Physics.Raycast(from, _direction, out RaycastHit raycastHit, step + 0.05f, SwordVisualResources.Obstacles, QueryTriggerInteraction.Ignore) && raycastHit.collider.GetComponentInParent<Character>() == null;
      if (obstacle)
        to = raycastHit.point;
      transform.position = to;
      _traveled += Vector3.Distance(from, to);
      if (_helices != null)
        _helices.Rotate(0f, 0f, (_def.Id == SwordVisualKind.Supersonic ? 1400f : 900f) * Time.deltaTime, Space.Self);
      float fadeIn = Mathf.Clamp01(_age / 0.05f);
      // Fades out over the last 25% of range. With range 8, traveled 7 gives 1/2 = 0.5.
      float fadeOut = Mathf.Clamp01((_range - _traveled) / (_range * 0.25f));
      Paint(fadeIn * fadeOut);
      Threads(true);
      if (obstacle)
      {
        Finish(raycastHit.point);
      }
      else
      {
        // A 0.01 tolerance so float error near the end still finishes.
        if (_traveled < _range - 0.01f)
          return;
        Finish(to);
      }
    }
  }

  /// <summary>
  /// Each frame, while the slash is alive, adds one point per thread. Points older than
  /// _threadLifetime are dropped; after Finish, only the ageing runs. Every remaining point is
  /// drawn shifted sideways and up by its age, so the tail fans out.
  /// </summary>
  private void Threads(bool alive)
  {
    float time = Time.time;
    // While alive, brightness never drops below 0.8·0.3 = 0.24. After finishing, it falls to zero
    // over 0.3 s.
    float fade = alive ? 0.8f * Mathf.Max(_fade, 0.3f) : 0.8f * Mathf.Clamp01(1f - _tailAge / 0.3f);
    foreach (Thread thread in _threads)
    {
      if (alive)
      {
        float u = thread.U;
        // Outer threads (larger |U|) sit wider, further back and higher, which gives the crescent
        // shape. The sine adds a small vertical flutter.
        Vector3 point = transform.position + _side * u * _halfWidth * 1.05f - _direction * (u * u) * _halfWidth * 0.6f + Vector3.up * (Mathf.Sin(time * 17f + thread.Phase) * 0.06f + u * u * 0.1f);
        // Caps each buffer at 128 points. Positions and Times are trimmed together so their
        // indices stay paired.
        if (thread.Positions.Count == 128)
        {
          thread.Positions.RemoveAt(0);
          thread.Times.RemoveAt(0);
        }
        thread.Positions.Add(point);
        thread.Times.Add(time);
      }
      while (thread.Times.Count > 0 && time - thread.Times[0] > _threadLifetime)
      {
        thread.Times.RemoveAt(0);
        thread.Positions.RemoveAt(0);
      }
      int count = thread.Positions.Count;
      // A line needs two points. Fewer hides it.
      if (count < 2)
      {
        thread.Lr.positionCount = 0;
      }
      else
      {
        thread.Lr.positionCount = count;
        float spread = _def.Id == SwordVisualKind.CrescentMoon ? 9f : 6f;
        for (int index = 0; index < count; ++index)
        {
          float age = time - thread.Times[index];
          // Mathf.Sign returns 1 for 0, so a centre thread still drifts. For U 0.5, age 0.1 and
          // spread 6, it shifts 0.65·0.1·6 = 0.39 sideways and 0.12 up.
          Vector3 trailing = thread.Positions[index] + _side * (thread.U + 0.15f * Mathf.Sign(thread.U)) * age * spread + Vector3.up * age * 1.2f;
          thread.Lr.SetPosition(index, trailing);
        }
        SwordVisualResources.SetColor(thread.Lr, _def.Color, fade);
      }
    }
  }

  /// <summary>
  /// Does nothing once finished. Otherwise it only emits sparks and curls at the given point and
  /// does not stop the slash.
  /// </summary>
  internal void Impact(Vector3 center)
  {
    if (_finished)
      return;
    if (_sparks != null)
    {
      for (int index = 0; index < 14; ++index)
        SwordVisualResources.Emit(_sparks, center + Random.insideUnitSphere * 0.3f, _direction * 4f + Random.insideUnitSphere * 3f, 1);
    }
    SwordWindTrails.Curls(center, _direction, 3, _def.Color, 1f, 1f);
  }

  /// <summary>
  /// Ends the slash where it currently is, unless Update already finished it.
  /// </summary>
  internal void Complete()
  {
    if (!_finished)
      Finish(transform.position);
  }

  private void OnDestroy()
  {
    if (!_ownsLight)
      return;
    --_activeLights;
    _ownsLight = false;
  }

  /// <summary>
  /// Sets _finished first, so Update switches to tail mode and Impact and Complete become no-ops.
  /// The light's own GameObject is destroyed here, but the counter is released only in OnDestroy.
  /// </summary>
  private void Finish(Vector3 point)
  {
    _finished = true;
    if (_sparks != null)
    {
      for (int index = 0; index < 20; ++index)
        SwordVisualResources.Emit(_sparks, point + Random.insideUnitSphere * _halfWidth * 0.5f, Random.insideUnitSphere * 3f - _direction * 1.5f, 1);
    }
    if (SwordPresentationConfig.SlashEffects)
      SwordWindTrails.Curls(point, _direction, _def.Id == SwordVisualKind.CrescentMoon ? 6 : 4, _def.Color, 1.2f + _halfWidth * 0.5f, 1f);
    if (_arc != null)
      Destroy(_arc.gameObject);
    if (_core != null)
      Destroy(_core.gameObject);
    if (_light != null)
      Destroy(_light.gameObject);
    if (_helices != null)
      Destroy(_helices.gameObject);
    // The 0.7 s delay outlasts the 0.3 s thread fade.
    Destroy(gameObject, 0.7f);
  }

  /// <summary>
  /// Per-thread trail state. U is its lateral slot in -1..1, and Phase offsets its flutter.
  /// </summary>
  private sealed class Thread
  {
    public LineRenderer Lr = null!;
    public readonly List<Vector3> Positions = new List<Vector3>(128);
    public readonly List<float> Times = new List<float>(128);
    public float U;
    public float Phase;
  }
}
