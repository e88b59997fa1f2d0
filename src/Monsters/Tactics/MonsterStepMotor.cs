/*
 * Runs a timed elite step for one monster: after a short telegraph it dashes sideways away from an
 * attacking target or straight toward a distant one, then recovers. Tick drives the phases Idle,
 * Warning, Moving and Recovering using Time.time deadlines, and Safe checks the path before
 * starting and again before moving. The cooldown is stored on the object's ZDO and compared
 * against MiniBossPowerMotor.Clock. Cancel resets to Idle and ends movement only when a step is
 * underway.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.MiniBosses;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics;

internal sealed class MonsterStepMotor(
  MonsterTacticsBinding binding, ZNetView view, string prefab) {
  private const string ReadyKey = "PRIRONOR.Monsters.StepReady";
  /// <summary>
  /// Layers that block the sphere cast and that the ground probes may land on.
  /// </summary>
  private static readonly int Solid = LayerMask.GetMask(
    "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
  private enum Phase {
    Idle,
    Warning,
    Moving,
    Recovering
  }

  private readonly MonsterTacticsBinding _binding = binding;
  private readonly ZNetView _view = view;
  private readonly string _prefab = prefab;
  private Phase _phase;
  /// <summary>
  /// Time.time at which the current phase ends.
  /// </summary>
  private float _until;
  /// <summary>
  /// Time.time before which an idle Tick skips evaluation, limiting checks to one per half second.
  /// </summary>
  private float _check;
  /// <summary>
  /// Chosen at the start of Warning and reused when movement begins.
  /// </summary>
  private Vector3 _direction;
  private Character? _target;

  internal bool Busy => _phase != Phase.Idle;

  /// <summary>
  /// Returns true while a step is underway or has just been started, and false when nothing
  /// happened or the step was cancelled.
  /// </summary>
  internal bool Tick(Character target) {
    var actor = _binding.Character;
    // Any failed condition cancels, so a step in progress ends as well.
    if (!_binding.HasAuthority || !MonstersConfig.SpeciesAbilities
      || !MonstersConfig.EliteStep || !NpcCombatStep.Available
      || target == null || target.IsDead() || actor.IsDead()
      || actor.IsTamed() && !_binding.Ally || actor.InAttack()
      || actor.InDodge() || actor.IsStaggering() || actor.IsSwimming()
      || !actor.IsOnGround() || !actor.CanMove()) {
      Cancel();
      return false;
    }
    var now = Time.time;
    if (_phase != Phase.Idle) {
      // Switching targets mid-step aborts the step.
      if (_target != target) {
        Cancel();
        return false;
      }
      // Called on every active tick so the AI's own movement does not compete with the step.
      _binding.Ai.StopMoving();
      if (now < _until) return true;
      if (_phase == Phase.Warning) {
        // The path is checked again because the world can change during the warning.
        if (!Safe(actor, _direction)
          || !NpcCombatStep.Begin(actor, _direction, MonsterStepRules.Duration)) {
          Cancel();
          return false;
        }
        _phase = Phase.Moving;
        _until = now + MonsterStepRules.Duration;
      }
      else if (_phase == Phase.Moving) {
        NpcCombatStep.End(actor);
        _phase = Phase.Recovering;
        _until = now + MonsterStepRules.Recovery;
      }
      else {
        _phase = Phase.Idle;
        _target = null;
      }
      return true;
    }
    if (now < _check) return false;
    _check = now + 0.5f;
    var tick = MiniBossPowerMotor.Clock;
    var memory = _view.GetZDO();
    // A non-positive clock or an unexpired stored cooldown blocks the step.
    if (tick <= 0 || tick < memory.GetLong(ReadyKey)
      || !_binding.Ai.CanSeeTarget(target)) return false;
    var elite = MiniBoss.Of(actor);
    var playerLevel = MiniBoss.PlayerLevelNear(actor.transform.position);
    if (!MonsterStepRules.Eligible(
      _prefab, actor.GetLevel(), elite != null ? elite.Rank : 0, playerLevel)) return false;
    var to = target.transform.position - actor.transform.position;
    to.y = 0;
    var distance = to.magnitude;
    // When the target is attacking within 4.5, the cross product gives a horizontal perpendicular
    // and a random sign picks the side; otherwise the monster closes in only from 8 to 16 away.
    var commit = target.InAttack() && distance < 4.5f;
    if (!commit && !MonsterStepRules.CanClose(distance)) return false;
    _direction = commit
      ? Vector3.Cross(Vector3.up, to.normalized)
      : to.normalized;
    if (commit && Random.value < 0.5f) _direction = -_direction;
    if (!Safe(actor, _direction)) return false;
    _target = target;
    _phase = Phase.Warning;
    _until = now + 0.5f;
    // The cooldown is written when the warning starts, so a later Cancel still spends it.
    memory.Set(ReadyKey,
      tick + (long)(MonsterStepRules.Cooldown(playerLevel) * 1E7f));
    _binding.Ai.StopMoving();
    MonsterFields.LookAt(_binding.Ai,
      actor.transform.position + _direction * 10f);
    // The alerted effect acts as the visible warning.
    _binding.Ai.m_alertedEffects.Create(
      actor.GetCenterPoint(), actor.transform.rotation);
    return true;
  }

  /// <summary>
  /// A sphere cast at body height must be clear for the full step distance, and five probes spaced
  /// Distance/5 apart (0.896, 1.792, up to 4.48) must each find flat ground within 1 of the start
  /// height and above water; outside interiors the ground also needs a heightmap and no lava.
  /// </summary>
  private static bool Safe(Character actor, Vector3 direction) {
    // Rejects a zero direction, which occurs when the target stands on the monster's position.
    if (direction.sqrMagnitude < 0.5f) return false;
    var from = actor.transform.position;
    var radius = Mathf.Max(0.25f, actor.GetRadius());
    if (Physics.SphereCast(from + Vector3.up * (radius + 0.2f), radius,
      direction, out _, MonsterStepRules.Distance, Solid,
      QueryTriggerInteraction.Ignore))
      return false;
    if (ZoneSystem.instance == null) return false;
    for (var i = 1; i <= 5; i++) {
      if (!Physics.Raycast(from + direction * (MonsterStepRules.Distance
        * i / 5f) + Vector3.up * 1.5f, Vector3.down,
        out var hit, 3f, Solid, QueryTriggerInteraction.Ignore)
        || hit.normal.y < 0.7f
        || Mathf.Abs(hit.point.y - from.y) > 1f
        || hit.point.y <= ZoneSystem.instance.m_waterLevel + 0.2f) return false;
      if (Character.InInterior(hit.point)) continue;
      var ground = Heightmap.FindHeightmap(hit.point);
      if (ground == null || ground.IsLava(hit.point, 0.01f)) return false;
    }
    return true;
  }

  internal void Cancel() {
    // End is called only after Begin has succeeded.
    if (_phase == Phase.Moving) NpcCombatStep.End(_binding.Character);
    _phase = Phase.Idle;
    _target = null;
  }
}
