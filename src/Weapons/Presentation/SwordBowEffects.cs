/*
 * Spawns short-lived bow and sword visuals: line traces, spiral cuts, shockwave bursts, particle
 * impacts, arrow rain, smoke, leaf and shard particles, and a pooled travelling cut wave. Most
 * entry points return early when SlashEffects is off, build a new GameObject with components, and
 * schedule its destruction. SwordBowVisuals is also the fading component: Trace puts two
 * LineRenderers on a new object, and Update ages it and calls Paint with squared progress.
 * SwordCutWaveVisual keeps a static pool of eight inactive objects. Preload must fill the pool
 * before Launch can hand one out, and Generation tells a caller whether its handle has since been
 * reused.
 */
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation;

internal class SwordBowVisuals : MonoBehaviour
{
  /// <summary>
  /// Draws a straight trace from `from` to `to`. Curls are added at the target only when the points
  /// are more than 0.1 units apart (squared length above .01), which keeps normalized away from a
  /// zero vector.
  /// </summary>
  public static void Piercing(Vector3 from, Vector3 to, Color c)
  {
    if (!SwordPresentationConfig.SlashEffects) return;
    Trace(from, to, c, .05f, .18f, .45f);
    var d = to - from;
    if (d.sqrMagnitude > .01f) SwordWindTrails.Curls(to, d.normalized, 4, c, 1, 1);
  }

  // The halo line is bent into a spiral wound around the straight core trace.
  public static void SpiralCut(Vector3 from, Vector3 to, Color c)
  {
    if (!SwordPresentationConfig.SlashEffects) return;
    // Segments shorter than 0.1 draw nothing; g is the length and d becomes the unit direction
    // after the divide.
    var d = to - from; var g = d.magnitude; if (g < .1f) return;
    d /= g;
    var obj = Trace(from, to, c, .07f, .09f, .5f); var v = obj.GetComponent<SwordBowVisuals>();
    // side is horizontal and perpendicular to d. For a vertical shot the cross with up is near
    // zero, so world right is used instead; lift then completes a frame around d.
    var side = Vector3.Cross(Vector3.up, d);
    if (side.sqrMagnitude < .01f) side = Vector3.right;
    side.Normalize();
    var lift = Vector3.Cross(d, side);
    // Sample count grows 12 per unit and is clamped to 24..240; turns are at least 2. Example: g =
    // 10 gives 120 points and about 7.14 turns, while g = 1 still gets 24 points and 2 turns.
    int points = Mathf.Clamp((int)(g * 12), 24, 240);
    float turns = Mathf.Max(2, g / 1.4f);
    v._halo.positionCount = points;
    for (int i = 0; i < points; i++)
    {
      float t = i / (points - 1f);
      float angle = t * turns * Mathf.PI * 2;
      // The spiral radius widens from .12 to .38 over the first quarter of the path, then stays at
      // .38.
      float radius = Mathf.Lerp(.12f, .38f, Mathf.Min(1, t * 4));
      v._halo.SetPosition(i, from + d * (g * t) + (side * Mathf.Cos(angle) + lift * Mathf.Sin(angle)) * radius);
    }
    v._halo.widthMultiplier = v._haloWidth;
    v.Paint(0);
  }

  /// <summary>
  /// Draws no trace. It spawns the eagle, two rings at and ahead of `from`, two larger, paler rings
  /// behind it, a camera shake when a camera exists, and the eagle sound.
  /// </summary>
  public static void GodArrow(Vector3 from, Vector3 to, Color c)
  {
    if (!SwordPresentationConfig.SlashEffects) return;
    var d = to - from; var g = d.magnitude; if (g < .1f) return;
    d /= g;
    SwordPowershotEagle.Spawn(from, to);
    SwordRingVisual.Shockwave(from, d, c, 2.5f);
    SwordRingVisual.Shockwave(from + d * 1.2f, d, Color.Lerp(c, Color.white, .5f), 1.8f);
    var inicio = from - d * .35f;
    SwordRingVisual.Shockwave(inicio, d, new Color(.45f, 1, .6f, .8f), 3.6f);
    SwordRingVisual.Shockwave(inicio - d * .5f, d, new Color(.75f, 1, .8f, .6f), 4.8f);
    GameCamera.instance?.AddShake(from, 28, 1.2f, false);
    SwordBowAudio.PlayEagle(from, .95f);
  }

  /// <summary>
  /// The launch sounds depend only on AbilitySounds, so they play even when slash effects are off
  /// or there are no impacts.
  /// </summary>
  public static void PowershotImpacts(Vector3 from, Vector3 to, Vector3[] impacts, int count, Color c)
  {
    if (SwordPresentationConfig.AbilitySounds)
    {
      SwordVanillaFx.SpawnFirst(from, null, "sfx_bow_fire", "sfx_arrow_whoosh");
      SwordVanillaFx.SpawnFirst(from, null, "sfx_arrow_whoosh", "sfx_dodge");
      SwordVanillaFx.SpawnFirst(from, null, "sfx_deathsquito_alerted", "sfx_dodge");
    }
    if (!SwordPresentationConfig.SlashEffects || impacts == null || count <= 0) return;
    var d = (to - from).sqrMagnitude > .01f ? (to - from).normalized : Vector3.forward;
    // Emitting stops at the shorter of count and the array length, so an overstated count never
    // indexes past the array.
    int real = Mathf.Min(count, impacts.Length);
    var go = new GameObject("MT_PowershotImpactos");
    // Capacity is 18 per impact, matching the 18 particles emitted for each one below.
    var ps = SwordVisualResources.Particles(go.transform, c, .5f, .12f, 18 * real, .6f);
    for (int i = 0; i < real; i++)
    {
      // Each particle moves along the shot direction at 4, plus a random spread of up to 3.5.
      for (int j = 0; j < 18; j++) SwordVisualResources.Emit(ps, impacts[i], d * 4 + Random.insideUnitSphere * 3.5f);
      if (SwordPresentationConfig.AbilitySounds) SwordVanillaFx.Spawn("sfx_arrow_hit", impacts[i]);
    }
    Destroy(go, 2);
  }

  public static void Rain(Vector3 center, float radius, int arrows, float duration, Color c)
  {
    if (!SwordPresentationConfig.SlashEffects || arrows <= 0) return;
    var go = new GameObject("MT_LluviaFlechas") { transform = { position = center } };
    // Arrow count scales with duration beyond 1.8 seconds and is capped at 96. Example: 20 arrows
    // over 5.4 s gives 60, while any duration up to 1.8 s keeps 20.
    int count = Mathf.Min(Mathf.RoundToInt(arrows * Mathf.Max(1, duration / 1.8f)), 96);
    go.AddComponent<SwordArrowRainVisual>().Begin(center, radius, count, duration, c);
  }

  public static void Smoke(Vector3 center, float radius, float seconds)
  {
    ColoredSmoke(center, radius, seconds, new Color(.55f, .55f, .6f, .8f));
  }

  public static void ColoredSmoke(Vector3 center, float radius, float seconds, Color color)
  {
    if (!SwordPresentationConfig.SlashEffects) return;
    var go = new GameObject("MT_Humo") { transform = { position = center } };
    // Radius is clamped to .3–8 and duration to .2–10 before the cloud starts.
    go.AddComponent<SwordSmokeCloudVisual>().Begin(center, Mathf.Clamp(radius, .3f, 8), Mathf.Clamp(seconds, .2f, 10), color);
  }

  /// <summary>
  /// Builds a halo line and a core line on one object. The core is added last, and the object is
  /// destroyed one second after its fade ends.
  /// </summary>
  private static GameObject Trace(Vector3 from, Vector3 to, Color c, float core, float halo, float lifetime)
  {
    var go = new GameObject("MT_TrazoArco");
    var visual = go.AddComponent<SwordBowVisuals>();
    visual._halo = Line(go.transform, from, to, halo);
    visual._core = Line(go.transform, from, to, core);
    visual._color = c; visual._coreWidth = core; visual._haloWidth = halo; visual._lifetime = lifetime;
    visual.Paint(0);
    Destroy(go, lifetime + 1);
    return go;
  }
  private static LineRenderer Line(Transform parent, Vector3 a, Vector3 b, float width)
  {
    var line = SwordVisualResources.NewLine(parent, true, AnimationCurve.Constant(0, 1, 1));
    line.positionCount = 2; line.SetPosition(0, a); line.SetPosition(1, b); line.widthMultiplier = width;
    return line;
  }
  /// <summary>
  /// k runs from 0 to 1. The halo widens to 1.4x with alpha .35·(1−k), and the core narrows to half
  /// width, whitened 60%, with alpha 1−k. At k = .5 the halo is 1.2x at alpha .175 and the core is
  /// .75x at alpha .5.
  /// </summary>
  private void Paint(float k)
  {
    float a = 1 - k;
    if (_halo) { _halo.widthMultiplier = _haloWidth * (1 + .4f * k); _halo.startColor = _halo.endColor = new Color(_color.r, _color.g, _color.b, .35f * a); }
    if (_core) { _core.widthMultiplier = _coreWidth * (1 - .5f * k); var w = Color.Lerp(_color, Color.white, .6f); _core.startColor = _core.endColor = new Color(w.r, w.g, w.b, a); }
  }
  /// <summary>
  /// A lifetime of zero marks a finished trace, so later frames do nothing. Squaring t makes the
  /// fade start slowly, and at t = 1 both lines are hidden until the scheduled Destroy.
  /// </summary>
  private void Update()
  {
    if (_lifetime <= 0) return;
    _age += Time.deltaTime;
    float t = Mathf.Clamp01(_age / _lifetime);
    Paint(t * t);
    if (t >= 1) { if (_halo) _halo.enabled = false; if (_core) _core.enabled = false; _lifetime = 0; }
  }
  private LineRenderer _core, _halo; private Color _color; private float _coreWidth, _haloWidth, _lifetime, _age;
}

/// <summary>
/// Builds leaf and glass-shard particle systems and emits leaf gusts along a segment.
/// </summary>
internal static class SwordBowWind
{
  /// <summary>
  /// Leaves get a random colour between these two greens.
  /// </summary>
  internal static readonly Color Green = new(.32f, .88f, .38f, .85f), Light = new(.85f, .96f, .43f, .9f);
  internal static ParticleSystem Leaves(Transform parent, int capacity = 96)
  {
    var ps = SwordVisualResources.Particles(parent, Color.white, 1.8f, .25f, capacity, .08f);
    var m = ps.main; m.startSize = new ParticleSystem.MinMaxCurve(.14f, .28f);
    m.startColor = new ParticleSystem.MinMaxGradient(Green, Light); m.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
    var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-6, 6);
    var noise = ps.noise; noise.enabled = true; noise.strength = .5f; noise.frequency = .8f;
    var r = ps.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = SwordVisualResources.Leaf; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    return ps;
  }
  internal static ParticleSystem Shards(Transform parent, int capacity = 128)
  {
    var ps = SwordVisualResources.Particles(parent, Color.white, 2.2f, .3f, capacity, -.02f);
    var m = ps.main; m.startSize = new ParticleSystem.MinMaxCurve(.18f, .4f);
    m.startColor = new ParticleSystem.MinMaxGradient(new Color(.55f, 1, .75f, .45f), new Color(.9f, 1, .95f, .55f));
    m.startRotation = new ParticleSystem.MinMaxCurve(-.08f, .08f);
    var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-.15f, .15f);
    // Drag of 3 slows shards soon after they are emitted.
    var drag = ps.limitVelocityOverLifetime; drag.enabled = true; drag.drag = 3;
    var r = ps.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = SwordVisualResources.Shard; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    return ps;
  }
  internal static void Trail(Vector3 from, Vector3 to, int count = 32)
  {
    if (!SwordPresentationConfig.SlashEffects || GUIManager.IsHeadless()) return;
    // Capacity is clamped to 8–96, while the loop below emits exactly count leaves.
    var go = new GameObject("MT_BowLeafWind"); var ps = Leaves(go.transform, Mathf.Clamp(count, 8, 96));
    var d = to - from; var right = Vector3.Cross(d.normalized, Vector3.up);
    for (int i = 0; i < count; i++)
    {
      // Emitters sit at the centres of count equal slices; for example, count 4 gives t = .125,
      // .375, .625 and .875.
      float t = (i + .5f) / count;
      var start = Vector3.Lerp(from, to, t) + Random.insideUnitSphere * .35f;
      var v = d.normalized * Random.Range(.5f, 2) + right * Random.Range(-1f, 1f) + Vector3.up * .4f;
      SwordVisualResources.Emit(ps, start, v);
    }
    Object.Destroy(go, 2.2f);
  }
  /// <summary>
  /// Burst is a 16-leaf trail 0.8 units long along world x, centred on the point.
  /// </summary>
  internal static void Burst(Vector3 point) => Trail(point - Vector3.right * .4f, point + Vector3.right * .4f, 16);
}

internal sealed class SwordCutWaveVisual : MonoBehaviour
{
  private static SwordCutWaveVisual[] _pool;
  private SwordNativeWaveShape _shape;
  private MeshRenderer _blade;
  private Humanoid _actor;
  private Vector3 _start, _direction;
  private Color _color;
  private float _range, _speed, _width, _traveled, _age;
  private bool _flying, _captured, _retried;
  private readonly MaterialPropertyBlock _tint = new();
  /// <summary>
  /// Launch increments Generation each time, so a caller holding an older number gets false from
  /// Matches once the slot is reused.
  /// </summary>
  internal int Generation { get; private set; }
  internal bool Active { get; private set; }

  internal static void Preload(Transform parent)
  {
    // Headless builds never make a pool, so Launch then always returns null.
    if (_pool != null || GUIManager.IsHeadless()) return;
    _pool = new SwordCutWaveVisual[8];
    for (int i = 0; i < _pool.Length; i++)
    {
      var go = new GameObject("MT_TravellingSwordCut"); go.transform.SetParent(parent, false);
      var visual = go.AddComponent<SwordCutWaveVisual>(); visual._shape = new();
      go.AddComponent<MeshFilter>().sharedMesh = visual._shape.Mesh;
      visual._blade = go.AddComponent<MeshRenderer>();
      visual._blade.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      visual._blade.receiveShadows = false;
      _pool[i] = visual; go.SetActive(false);
    }
  }
  internal static void DisposePool()
  {
    if (_pool == null) return;
    for (int i = 0; i < _pool.Length; i++) if (_pool[i] != null) Destroy(_pool[i].gameObject);
    // Clearing the reference lets a later Preload rebuild the pool.
    _pool = null;
  }

  internal static SwordCutWaveVisual Launch(Humanoid actor, string id, Vector3 start, Vector3 direction, float range, float speed, float width)
  {
    if (_pool == null || !SwordPresentationConfig.SlashEffects || actor == null) return null;
    SwordCutWaveVisual visual = null;
    // Takes the first inactive slot; when all eight are flying, no wave is shown.
    for (int i = 0; i < _pool.Length; i++) if (!_pool[i].Active) { visual = _pool[i]; break; }
    if (visual == null) return null;
    visual.Generation++;
    visual._actor = actor; visual._start = start; visual._direction = direction.normalized;
    visual._color = SwordVisualDefinition.For(id, width, speed).Color;
    visual._range = range; visual._speed = speed; visual._width = width;
    visual._traveled = visual._age = 0; visual._retried = false;
    // The fallback shape is set first. Capture may then replace it with one taken from the actor,
    // and its result decides whether Update retries.
    visual._shape.Fallback(width, id == "crescent_moon");
    visual._captured = visual._shape.Capture(actor, visual._direction, width);
    visual._blade.sharedMaterial = visual._shape.Material;
    visual.transform.SetPositionAndRotation(start, Quaternion.LookRotation(visual._direction, Vector3.up));
    visual.Active = visual._flying = true; visual.gameObject.SetActive(true); visual.Paint();
    return visual;
  }
  internal bool Matches(int generation) => Active && Generation == generation;
  internal void Complete() => Hide();
  internal void Hide() { Active = _flying = false; gameObject.SetActive(false); }
  private void Update()
  {
    // The wave is hidden when the actor is gone, dead or inactive, or when effects are switched
    // off mid-flight.
    if (!_flying || _actor == null || _actor.IsDead() || !_actor.gameObject.activeInHierarchy || !SwordPresentationConfig.SlashEffects) { Hide(); return; }
    _age += Time.deltaTime;
    // If the first capture failed, one retry is made 0.08 s after launch, and the material is
    // refreshed to match.
    if (!_captured && !_retried && _age >= .08f)
    {
      _retried = true; _captured = _shape.Capture(_actor, _direction, _width);
      _blade.sharedMaterial = _shape.Material;
    }
    // The step is capped so the wave never passes its range. The raycast covers just that step
    // from the current position, and any obstacle hit ends the wave.
    float step = Mathf.Min(_speed * Time.deltaTime, _range - _traveled);
    if (Physics.Raycast(_start + _direction * _traveled, _direction, out _, step, SwordVisualResources.Obstacles, QueryTriggerInteraction.Ignore)) { Hide(); return; }
    _traveled += step;
    if (_traveled >= _range - .001f) { Hide(); return; }
    transform.position = _start + _direction * _traveled; Paint();
  }
  private void Paint()
  {
    // Alpha fades in over .045 s and fades out over the last 20% of the range, never less than 1
    // unit. Example: range 10 and 9 travelled gives 1/2 = .5.
    var c = _color; c.a = Mathf.Clamp01(_age / .045f) * Mathf.Clamp01((_range - _traveled) / Mathf.Max(1, _range * .2f));
    // Setting both colour names lets the tint apply to a shader that reads either one.
    _tint.Clear(); _tint.SetColor("_Color", c); _tint.SetColor("_TintColor", c); _blade.SetPropertyBlock(_tint);
  }
  /// <summary>
  /// Frees the shape when the object is destroyed, for example by DisposePool.
  /// </summary>
  private void OnDestroy() { if (_shape != null) _shape.Dispose(); }
}
