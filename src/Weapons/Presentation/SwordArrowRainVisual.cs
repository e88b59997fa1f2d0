/*
 * Plays a rain of arrows over a ground circle: LineRenderer arrows drop onto random points inside
 * it, each with a trail and leaves and sparks on landing, while a green boundary ring fades in and
 * out. Begin builds every arrow and its timing up front and schedules the object's own
 * destruction, then Update advances one age clock that drives flight, landing, fading, leaves and
 * sounds. SwordBowAudio is a separate static pool of 3D sources for an eagle call, built by
 * Initialize and torn down by Dispose.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
  internal sealed class SwordArrowRainVisual : MonoBehaviour
  {
    private static readonly AnimationCurve ArrowProfile = new AnimationCurve(
      new Keyframe(0f, 0.05f), new Keyframe(0.12f, 0.7f), new Keyframe(0.25f, 0.22f),
      new Keyframe(0.7f, 0.22f), new Keyframe(0.86f, 1f), new Keyframe(1f, 0f));
    private const float Fall = 0.38f;
    private const float Remain = 0.45f;
    private const float ArrowLength = 1.8f;
    private const int ArrowPoints = 9;
    private const int RingPoints = 48;
    private Vector3[] _starts;
    private Vector3[] _ends;
    private float[] _release;
    private bool[] _landed;
    private LineRenderer[] _arrows;
    private LineRenderer[] _trails;
    private LineRenderer _boundary;
    private ParticleSystem _leaves;
    private ParticleSystem _impacts;
    private float _age;
    private float _duration;
    private float _nextWhoosh;
    private float _nextHit;
    private float _leafDebt;
    private Vector3 _center;
    private float _radius;
    private Color _accent;

    public void Begin(Vector3 center, float radius, int count, float duration,
      Color element)
    {
      _center = center;
      _radius = radius;
      _duration = duration;
      _accent = new Color(0.6f, 1f, 0.68f, 0.9f);
      // The count is clamped to 12 to 96 arrows whatever the caller passes.
      count = Mathf.Clamp(count, 12, 96);
      _starts = new Vector3[count];
      _ends = new Vector3[count];
      _release = new float[count];
      _landed = new bool[count];
      _arrows = new LineRenderer[count];
      _trails = new LineRenderer[count];
      for (int i = 0; i < count; i++)
      {
        // Landing spots are uniform in the disc and snapped to the ground; starts sit 12 units
        // higher with a horizontal offset up to 2.2, so arrows fall steeply with a slight slant.
        Vector2 planar = Random.insideUnitCircle * radius;
        Vector3 ground = center + new Vector3(planar.x, 0f, planar.y);
        _ends[i] = Ground(ground);
        Vector2 tilt = Random.insideUnitCircle * 2.2f;
        _starts[i] = _ends[i] + new Vector3(tilt.x, 12f, tilt.y);
        float volley = Mathf.Max(0.01f, duration - Fall);
        // Releases are staggered over duration minus the fall time so the last arrow lands before
        // duration ends; with duration 2 and 20 arrows the volley is 1.62, and arrow 19 releases
        // by (19 + 0.8) × 1.62 / 20 ≈ 1.60, landing by 1.98.
        _release[i] = (i + Random.Range(0f, 0.8f)) * volley / count;
        _arrows[i] = SwordVisualResources.NewLine(
          transform, true, ArrowProfile);
        _arrows[i].widthMultiplier = 0.2f;
        _arrows[i].positionCount = ArrowPoints;
        _arrows[i].enabled = false;
        _trails[i] = SwordVisualResources.NewLine(
          transform, true, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        _trails[i].widthMultiplier = 0.11f;
        _trails[i].positionCount = 2;
        _trails[i].enabled = false;
      }
      _boundary = SwordVisualResources.NewLine(
        transform, true, AnimationCurve.Constant(0f, 1f, 1f));
      _boundary.positionCount = RingPoints;
      _boundary.loop = true;
      _boundary.widthMultiplier = 0.045f;
      for (int i = 0; i < RingPoints; i++)
      {
        float angle = i * Mathf.PI * 2f / RingPoints;
        _boundary.SetPosition(i,
          Ground(center + new Vector3(
            Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius) + Vector3.up * 0.06f);
      }
      _leaves = SwordBowWind.Leaves(transform, 180);
      _impacts = SwordVisualResources.Particles(transform, SwordBowWind.Light,
        0.25f, 0.07f, 120, 0.2f);
      // Lifetime is duration plus the fade window plus another 2.2 seconds.
      Destroy(gameObject, duration + Remain + 2.2f);
    }

    private void Update()
    {
      if (_arrows == null)
      {
        return;
      }
      float delta = Time.deltaTime;
      _age += delta;
      // Whoosh sounds and rim leaves stop 0.1 seconds past duration; arrows, trails and the
      // boundary keep updating after that.
      bool live = _age <= _duration + 0.1f;
      if (live && SwordPresentationConfig.AbilitySounds && _age >= _nextWhoosh)
      {
        _nextWhoosh = _age + 0.4f;
        SwordVanillaFx.Spawn("sfx_arrow_whoosh", _center + Vector3.up * 4f,
          0.7f, 2f);
      }
      for (int i = 0; i < _arrows.Length; i++)
      {
        float flight = _age - _release[i];
        if (flight < 0f)
        {
          continue;
        }
        Vector3 direction = (_ends[i] - _starts[i]).normalized;
        if (flight < Fall)
        {
          Vector3 tip = Vector3.Lerp(_starts[i], _ends[i], flight / Fall);
          SetArrow(_arrows[i], tip, direction, ArrowLength, 0.95f);
          LineRenderer trail = _trails[i];
          trail.enabled = true;
          // The trail spans 3 units behind the tip and is transparent at its tail end.
          trail.SetPosition(0, tip - direction * 3f);
          trail.SetPosition(1, tip);
          Color start = SwordBowWind.Green;
          start.a = 0f;
          trail.startColor = start;
          start.a = Remain;
          trail.endColor = start;
        }
        else
        {
          _trails[i].enabled = false;
          if (!_landed[i])
          {
            _landed[i] = true;
            Impact(_ends[i]);
          }
          // A landed arrow stays lodged 0.1 past the ground point at half length and fades over
          // Remain; 0.6 seconds after release, fade is 1 − 0.22 / 0.45 ≈ 0.51, drawn at alpha ≈
          // 0.36.
          float fade = 1f - (flight - Fall) / Remain;
          if (fade <= 0f)
          {
            _arrows[i].enabled = false;
            continue;
          }
          SetArrow(_arrows[i], _ends[i] + direction * 0.1f, direction,
            0.9f, fade * 0.7f);
        }
      }
      if (live)
      {
        // The debt carries fractions so leaves average 24 per second at any frame rate; at 60 fps
        // each frame adds 0.4, so one leaf comes every two or three frames.
        _leafDebt += delta * 24f;
        int spawn = (int)_leafDebt;
        _leafDebt -= spawn;
        for (int i = 0; i < spawn; i++)
        {
          float angle = Random.Range(0f, Mathf.PI * 2f);
          Vector3 outward = new Vector3(
            Mathf.Cos(angle), 0f, Mathf.Sin(angle));
          SwordVisualResources.Emit(_leaves, _center + outward * _radius +
            Vector3.up * 0.3f, new Vector3(
              -outward.z, 0.5f, outward.x) * 1.5f, 1);
        }
      }
      // The boundary fades in over the first 0.15 seconds and out over the Remain window ending at
      // duration + Remain; with duration 2 at age 2.2 its alpha is 0.35 × 0.56 ≈ 0.19.
      float intensity = Mathf.Clamp01(_age / 0.15f);
      Color boundary = SwordBowWind.Green;
      boundary.a = 0.35f * intensity *
        Mathf.Clamp01((_duration + Remain - _age) / Remain);
      _boundary.startColor = _boundary.endColor = boundary;
    }

    /// <summary>
    /// Point 0 is the tail, length behind the tip, and the last point is the tip, so the width
    /// profile and the color gradient run tail to tip.
    /// </summary>
    private void SetArrow(LineRenderer arrow, Vector3 tip, Vector3 direction,
      float length, float alpha)
    {
      arrow.enabled = true;
      for (int i = 0; i < ArrowPoints; i++)
      {
        float back = length * (1f - i / (float)(ArrowPoints - 1));
        arrow.SetPosition(i, tip - direction * back);
      }
      Color start = SwordBowWind.Green;
      start.a = alpha;
      Color end = _accent;
      end.a = alpha;
      arrow.startColor = start;
      arrow.endColor = end;
    }

    private void Impact(Vector3 point)
    {
      for (int i = 0; i < 5; i++)
      {
        SwordVisualResources.Emit(_leaves, point + Vector3.up * 0.12f,
          Random.insideUnitSphere * 1.5f + Vector3.up, 1);
        SwordVisualResources.Emit(_impacts, point,
          Random.insideUnitSphere * 1.8f + Vector3.up * 1.4f, 1);
      }
      // Particles spawn for every landing, but the hit sound plays at most once per 0.15 seconds.
      if (_age < _nextHit || !SwordPresentationConfig.AbilitySounds)
      {
        return;
      }
      _nextHit = _age + 0.15f;
      SwordVanillaFx.Spawn("sfx_arrow_hit", point, 0.8f, 2f);
    }

    /// <summary>
    /// Casts down from 12 units above over 24 units, so surfaces up to 12 above or below the point
    /// are found; on a miss the point is kept unchanged.
    /// </summary>
    private static Vector3 Ground(Vector3 point)
    {
      if (Physics.Raycast(point + Vector3.up * 12f, Vector3.down, out RaycastHit hit,
        24f, SwordVisualResources.Obstacles))
      {
        return hit.point;
      }
      return point;
    }
  }

  internal static class SwordBowAudio
  {
    /// <summary>
    /// One shared clip and eight voices serve every caller; a non-null _voices marks the pool as
    /// built.
    /// </summary>
    private static AudioClip _eagleClip;
    private static AudioSource[] _voices;

    internal static void Initialize(Transform parent)
    {
      // Skipped on headless instances and when already built, so repeated calls create no extra
      // voices.
      if (Jotunn.Managers.GUIManager.IsHeadless() || _voices != null)
      {
        return;
      }
      _eagleClip = WeaponAudioSample.LoadWavFromResource(
        "Audio/powershot_eagle.wav", "MT_PowershotEagle");
      _voices = new AudioSource[8];
      for (int i = 0; i < _voices.Length; i++)
      {
        GameObject voice = new GameObject("BowAudioVoice");
        voice.transform.SetParent(parent, false);
        AudioSource source = voice.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 3f;
        source.maxDistance = 85f;
        source.dopplerLevel = 0f;
        source.priority = 85;
        _voices[i] = source;
      }
    }

    internal static void PlayEagle(Vector3 position, float volume = 0.95f)
    {
      if (!SwordPresentationConfig.AbilitySounds || _voices == null || _eagleClip == null)
      {
        return;
      }
      // Takes the first idle voice; if all eight are playing, the call plays nothing.
      for (int i = 0; i < _voices.Length; i++)
      {
        AudioSource source = _voices[i];
        if (source == null || source.isPlaying)
        {
          continue;
        }
        source.transform.position = position;
        source.clip = _eagleClip;
        source.volume = volume * Mathf.Clamp01(AudioMan.GetSFXVolume());
        source.pitch = Random.Range(0.97f, 1.03f);
        source.Play();
        return;
      }
    }

    /// <summary>
    /// Destroys the voices and the clip and clears both fields, so Initialize can build the pool
    /// again.
    /// </summary>
    internal static void Dispose()
    {
      if (_voices != null)
      {
        for (int i = 0; i < _voices.Length; i++)
        {
          if (_voices[i] != null)
          {
            Object.Destroy(_voices[i].gameObject);
          }
        }
      }
      _voices = null;
      if (_eagleClip != null)
      {
        Object.Destroy(_eagleClip);
      }
      _eagleClip = null;
    }
  }
}
