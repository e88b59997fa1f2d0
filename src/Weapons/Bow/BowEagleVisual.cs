/*
 * Drives a decorative spirit eagle that appears only on clients with a display. Summon creates or
 * restarts one eagle per player, and Update moves it through three phases: orbiting above the
 * player, diving along a curve to the point given to Dive, then climbing back into the orbit. Five
 * embedded pose meshes with the same vertex count are loaded once into static caches. Each frame,
 * the instance blends those poses into its own mesh copy using flap, fold and strike weights.
 * Ending the effect zeroes the time left, which shrinks the eagle over a short fade before the
 * component disables itself and hides the body.
 */
using System.Reflection;
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Sword;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
  /// A ghost eagle circles the player while focus lasts, then dives at the shot target when the empowered arrow leaves.
  internal sealed class BowEagleVisual : MonoBehaviour
  {
    /// <summary>
    /// Alpha .32 matches SpiritOpacity, which is the tint used when the fallback sprite material is
    /// built instead.
    /// </summary>
    private static readonly Color SpiritGreen = new(.45f, 1f, .6f, .32f);
    /// <summary>
    /// The angle rates are in radians per second. The orbit angle gains .9 per second, so a full
    /// circle takes about 7 s, and a flap sine at 7 completes a beat in about .9 s.
    /// </summary>
    private const float OrbitHeight = 3.4f, OrbitRadius = 2.4f, OrbitSpeed = .9f, FlapSpeed = 7f;
    /// <summary>
    /// ClimbSeconds is the length of the return from a strike, FadeSeconds is the shrink-out after
    /// time runs out, and Size is the uniform scale of the body.
    /// </summary>
    private const float ClimbSeconds = .9f, FadeSeconds = .8f, Size = .45f, SpiritOpacity = .32f;
    /// <summary>
    /// The order must match the index constants below, because BlendPose reads the loaded arrays by
    /// those indexes.
    /// </summary>
    private static readonly string[] PoseNames = [
      "bow_eagle_glide", "bow_eagle_flap_up", "bow_eagle_flap_down", "bow_eagle_dive", "bow_eagle_strike"];
    private const int Glide = 0, FlapUp = 1, FlapDown = 2, DivePose = 3, StrikePose = 4;
    private enum Phase : int { Orbit, Dive, Climb }

    /// <summary>
    /// Vertex and normal arrays for every pose, shared by all instances and filled once by Preload.
    /// </summary>
    private static Vector3[][] _poses, _normals;
    /// <summary>
    /// The union of every pose's bounds, later set as the fixed bounds of each instance mesh.
    /// </summary>
    private static Bounds _poseBounds;
    private static Mesh _template;
    private static Material _material;

    private Player _player;
    private GameObject _body;
    private Mesh _mesh;
    private Vector3[] _work, _workNormals;
    private ParticleSystem _shards, _leaves;
    private Vector3 _heading = Vector3.forward;
    private Phase _phase;
    /// <summary>
    /// _shardDebt carries the fractional part of the trail particle count from one frame to the
    /// next.
    /// </summary>
    private float _remaining, _fade, _orbit, _flap, _phaseTime, _shardDebt;
    private Vector3 _position, _phaseFrom, _target;

    internal static void Summon(Player player, float duration)
    {
      if (!player || GUIManager.IsHeadless()) return;
      var visual = player.GetComponent<BowEagleVisual>();
      // A non-positive duration is a request to end: the time left is zeroed so Update runs the
      // fade, and no new visual is created.
      if (duration <= 0f)
      {
        if (visual) visual._remaining = 0f;
        return;
      }
      // When Preload fails it leaves the material unset, so the next summon tries to load again.
      if (!SwordPresentationConfig.SlashEffects || !Preload()) return;
      // One component per player is reused, and a repeated summon restarts it through Begin.
      if (!visual) visual = player.gameObject.AddComponent<BowEagleVisual>();
      visual.Begin(player, duration);
    }

    internal static void Dive(Player player, Vector3 target)
    {
      var visual = player ? player.GetComponent<BowEagleVisual>() : null;
      // The call is ignored unless the eagle is enabled and still has time left, so a dive can
      // never start during the fade.
      if (!visual || !visual.enabled || visual._remaining <= 0f) return;
      visual._phase = Phase.Dive;
      visual._phaseTime = 0f;
      // The dive starts from wherever the eagle is now, not from the orbit point.
      visual._phaseFrom = visual._position;
      visual._target = target;
      if (SwordPresentationConfig.AbilitySounds) SwordBowAudio.PlayEagle(visual._position, .7f);
    }

    private static bool Preload()
    {
      // The material is assigned last, so its presence marks a finished load.
      if (_material) return true;
      var assembly = typeof(BowEagleVisual).Assembly;
      var poses = new Vector3[PoseNames.Length][];
      var normals = new Vector3[PoseNames.Length][];
      for (var i = 0; i < PoseNames.Length; ++i)
      {
        var mesh = SwordEmbeddedModel.LoadGeometry(assembly, PoseNames[i]);
        if (!mesh) { Debug.LogWarning("[PRIRONOR.Weapons] Missing Guardian Eagle pose " + PoseNames[i] + "."); return false; }
        poses[i] = mesh.vertices;
        normals[i] = mesh.normals;
        // The first pose seeds the bounds, and each later pose widens them.
        _poseBounds = i == 0 ? mesh.bounds : encapsulated(_poseBounds, mesh.bounds);
        // Only the vertex count is compared with the first pose; BlendPose needs that count to
        // index every array alike.
        if (i == 0) _template = mesh;
        else if (poses[i].Length != poses[0].Length)
        {
          Debug.LogWarning("[PRIRONOR.Weapons] Guardian Eagle poses differ in topology."); return false;
        }
      }
      _poses = poses;
      _normals = normals;
      // Uses the ghost silhouette material when the shared bundle supplies it. Otherwise it falls
      // back to a translucent sprite material with the embedded palette, or plain white if that
      // texture is missing.
      if (SharedVfxBundle.Material("MT_GhostSilhouette", "mt_ghost"))
      {
        _material = SwordVisualResources.Counted(GhostSilhouette.Create(SpiritGreen));
        _material.SetFloat("_Edge", .9f);
        _material.SetFloat("_EdgePower", 2.2f);
        _material.SetFloat("_InnerGlow", .16f);
        return true;
      }
      var shader = SwordVisualResources.FindShader("Sprites/Default");
      if (!shader) return false;
      _material = SwordVisualResources.Counted(new Material(shader) { color = new(1, 1, 1, SpiritOpacity) });
      var palette = SwordEmbeddedModel.LoadTextureDirect(assembly, "bow_eagle_palette.png");
      _material.SetTexture("_MainTex", palette ? palette : Texture2D.whiteTexture);
      return true;
    }

    /// <summary>
    /// Bounds is a struct, so Encapsulate changes the local copy, which is then returned.
    /// </summary>
    private static Bounds encapsulated(Bounds value, Bounds other) { value.Encapsulate(other); return value; }

    /// <summary>
    /// Restarts the effect from the orbit phase: the time is reset, the fade is cleared, and the
    /// body is built only on first use.
    /// </summary>
    private void Begin(Player player, float duration)
    {
      _player = player;
      _remaining = duration;
      _fade = 0f;
      if (!_body) Build();
      _phase = Phase.Orbit;
      // Starts the orbit at a random angle and snaps the position there, instead of easing in from
      // an old point.
      _orbit = Random.value * Mathf.PI * 2f;
      _position = orbitPoint();
      _body.SetActive(true);
      _shards.Play();
      _leaves.Play();
      enabled = true;
      if (SwordPresentationConfig.AbilitySounds) SwordBowAudio.PlayEagle(_position, .85f);
      // An opening burst of 18 shards around a point 1.2 above the player.
      for (var i = 0; i < 18; ++i)
        SwordVisualResources.Emit(_shards, transform.position + Vector3.up * 1.2f + Random.insideUnitSphere * .4f,
          Random.insideUnitSphere * 2f + Vector3.up * 2.5f, 1);
    }

    private void Build()
    {
      _body = new("MT_GuardianEagle");
      // Never parent a visual child under the player: the animator and camera drive that transform.
      _body.transform.SetParent(null, false);
      // A private copy of the template, so per-frame deformation never changes the shared template
      // mesh.
      _mesh = Instantiate(_template);
      _mesh.MarkDynamic();
      _work = new Vector3[_poses[0].Length];
      _workNormals = new Vector3[_work.Length];
      // Deformation can travel outside the bind pose; keep a fixed, covering bound to prevent frustum popping.
      _mesh.bounds = _poseBounds;
      _body.AddComponent<MeshFilter>().sharedMesh = _mesh;
      var renderer = _body.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = _material;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      _shards = SwordBowWind.Shards(_body.transform, 200);
      _leaves = SwordBowWind.Leaves(_body.transform, 96);
    }

    /// <summary>
    /// Returns a point on a circle of radius 2.4 around the player, at height 3.4 plus a .3 bob. At
    /// an orbit angle of 0 it is the player position plus (2.4, 3.4, 0).
    /// </summary>
    private Vector3 orbitPoint()
    {
      var center = _player.transform.position;
      return center + Vector3.up * (OrbitHeight + .3f * Mathf.Sin(_orbit * 1.7f))
        + new Vector3(Mathf.Cos(_orbit), 0, Mathf.Sin(_orbit)) * OrbitRadius;
    }

    private void Update()
    {
      // Losing the player, death, teleporting, or turning slash effects off all force the fade.
      if (!_player || _player.IsDead() || _player.IsTeleporting() || !SwordPresentationConfig.SlashEffects)
        _remaining = 0f;
      var delta = Time.deltaTime;
      _remaining -= delta;
      if (_remaining <= 0f)
      {
        _fade += delta;
        // Disabling triggers OnDisable, which hides the body and stops emission.
        if (_fade >= FadeSeconds || !_player) { enabled = false; return; }
      }
      // The orbit angle keeps advancing in every phase, so the climb aims at a moving orbit point.
      _orbit += delta * OrbitSpeed;
      _phaseTime += delta;
      var before = _position;
      var dive = 0f; var strike = 0f;
      switch (_phase)
      {
        case Phase.Orbit:
          // Frame-rate independent smoothing. At 60 fps the factor 1 − e^(−6 × .0167) is about
          // .095, so the eagle closes roughly a tenth of the gap each frame.
          _position = Vector3.Lerp(_position, orbitPoint(), 1f - Mathf.Exp(-6f * delta));
          break;
        case Phase.Dive:
          // The dive lasts .55 s. Squaring the progress makes it start slow and speed up, and it
          // reaches the target when fold reaches 1.
          var fold = Mathf.Clamp01(_phaseTime / .55f);
          _position = Vector3.Lerp(_phaseFrom, _target, fold * fold);
          dive = BowEaglePoseRules.Fold(fold); strike = BowEaglePoseRules.Strike(fold);
          // Strike switches the phase to Climb, so this end step runs only once.
          if (fold >= 1f) Strike();
          break;
        case Phase.Climb:
          var recover = Mathf.Clamp01(_phaseTime / ClimbSeconds);
          // recover × (2 − recover) eases out: at half the climb time, the eagle has covered .75
          // of the way.
          _position = Vector3.Lerp(_phaseFrom, orbitPoint(), recover * (2f - recover));
          strike = BowEaglePoseRules.RecoveryStrike(recover);
          if (recover >= 1f) _phase = Phase.Orbit;
          break;
      }
      var motion = _position - before;
      // The heading only follows moves longer than about 1 mm, so an eagle that is standing still
      // keeps its last facing.
      if (motion.sqrMagnitude > .000001f)
        _heading = Vector3.Slerp(_heading, motion.normalized, 1f - Mathf.Exp(-10f * delta));
      // Near-vertical headings use the player's forward as the up vector, because LookRotation is
      // undefined when the forward and up vectors are parallel.
      var up = Mathf.Abs(_heading.y) > .95f ? _player.transform.forward : Vector3.up;
      var visualTransform = _body.transform;
      visualTransform.position = _position;
      visualTransform.rotation = Quaternion.LookRotation(_heading, up);
      // During the fade the scale drops linearly. For example, .4 s into the .8 s fade it is .45 ×
      // .5 = .225.
      var scale = Size * (_remaining > 0f ? 1f : 1f - _fade / FadeSeconds);
      visualTransform.localScale = new(scale, scale, scale);
      // Wings beat 1.6 times faster while climbing.
      _flap += delta * FlapSpeed * (_phase == Phase.Climb ? 1.6f : 1f);
      var flap = Mathf.Sin(_flap);
      // In orbit, whenever sin(orbit × 2.3) is at least .5, the flap weight is fully suppressed
      // and the wings hold the glide pose.
      var gliding = _phase == Phase.Orbit ? Mathf.Clamp01(Mathf.Sin(_orbit * 2.3f) * 2f) : 0f;
      BlendPose(flap * (1f - gliding), dive, strike);
      // The trail rate is 14 particles per second in orbit and 48 otherwise. At 60 fps in orbit
      // each frame adds about .23, so one particle leaves every four or five frames.
      _shardDebt += delta * (_phase == Phase.Orbit ? 14f : 48f);
      var shards = (int)_shardDebt;
      _shardDebt -= shards;
      for (var i = 0; i < shards; ++i)
      {
        var velocity = -_heading * .4f + Random.insideUnitSphere * .25f;
        // About 35% of trail particles are leaves. All trail particles drift back against the
        // heading.
        if (Random.value < .35f) SwordVisualResources.Emit(_leaves, _position + Random.insideUnitSphere * .3f, velocity + Vector3.up * .2f, 1);
        else SwordVisualResources.Emit(_shards, _position + Random.insideUnitSphere * .35f, velocity, 1);
      }
    }

    private void Strike()
    {
      // The climb starts from the impact point, and 24 shards burst at the target with an upward
      // push.
      _phase = Phase.Climb;
      _phaseTime = 0f;
      _phaseFrom = _position;
      for (var i = 0; i < 24; ++i)
        SwordVisualResources.Emit(_shards, _target + Random.insideUnitSphere * .3f,
          Random.insideUnitSphere * 3f + Vector3.up * 1.5f, 1);
      if (SwordPresentationConfig.AbilitySounds)
      {
        SwordVanillaFx.Spawn("sfx_sledge_hit", _target, 1f, 4f, null);
        SwordVanillaFx.Spawn("sfx_arrow_hit", _target, 1f, 4f, null);
      }
    }

    /// <summary>
    /// Uses chained interpolation: glide toward the flap-up or flap-down pose by |flap|, that
    /// result toward the dive pose by dive, then toward the strike pose by strike. With flap −.5
    /// and the other weights at 0, each vertex sits halfway between glide and flap-down. Normals
    /// are blended the same way and then renormalized.
    /// </summary>
    private void BlendPose(float flap, float dive, float strike)
    {
      var glide = _poses[Glide];
      var wings = flap >= 0f ? _poses[FlapUp] : _poses[FlapDown];
      var divePose = _poses[DivePose];
      var strikePose = _poses[StrikePose];
      var glideNormals = _normals[Glide];
      var wingNormals = flap >= 0f ? _normals[FlapUp] : _normals[FlapDown];
      var diveNormals = _normals[DivePose];
      var strikeNormals = _normals[StrikePose];
      var amount = Mathf.Abs(flap);
      for (var i = 0; i < _work.Length; ++i)
      {
        var wing = glide[i] + (wings[i] - glide[i]) * amount;
        var folded = wing + (divePose[i] - wing) * dive;
        _work[i] = folded + (strikePose[i] - folded) * strike;
        var normal = Vector3.Lerp(glideNormals[i], wingNormals[i], amount);
        normal = Vector3.Lerp(normal, diveNormals[i], dive);
        _workNormals[i] = Vector3.Lerp(normal, strikeNormals[i], strike).normalized;
      }
      _mesh.vertices = _work;
      _mesh.normals = _workNormals;
    }

    private void OnDisable()
    {
      _remaining = 0f;
      // StopEmitting lets particles already in flight finish instead of clearing them.
      if (_leaves) _leaves.Stop(false, ParticleSystemStopBehavior.StopEmitting);
      if (_shards) _shards.Stop(false, ParticleSystemStopBehavior.StopEmitting);
      if (_body) _body.SetActive(false);
    }

    private void OnDestroy()
    {
      // The body has no parent, so it is not destroyed with the player. It must be removed here
      // along with the mesh copy.
      if (_body) Destroy(_body);
      if (_mesh) Destroy(_mesh);
    }
  }
}
