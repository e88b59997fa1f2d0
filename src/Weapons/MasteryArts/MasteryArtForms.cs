/*
 * Implements mastery weapon arts as WeaponArtForm subclasses, each with an Execute coroutine that
 * runs one art from the WeaponArtExecution it is given. Most forms send a MasteryArtVfxRpc for
 * visuals, then deal damage through MasteryArtHits or e.HitWith, or write timed state into
 * e.Session. Channelled forms wait frame by frame or between pulses and stop as soon as e.ValidNow
 * turns false. MasteryArtForms.Closest is a shared target finder used by the spear wall.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.MasteryArts;

internal static class MasteryArtForms {
  /// <summary>
  /// Returns the hostile character from SwordQuery.All whose transform is nearest to point within
  /// range, or null if none qualifies. It compares squared distances, so no square root is taken.
  /// </summary>
  internal static Character Closest(WeaponArtExecution e, Vector3 point, float range) {
    Character target = null;
    float distance = range * range;
    List<Character> enemies = SwordQuery.All;
    for (int index = 0; index < enemies.Count; index++) {
      Character enemy = enemies[index];
      if (!WeaponArtExecution.Hostile(e.Player, enemy)) {
        continue;
      }
      float delta = (enemy.transform.position - point).sqrMagnitude;
      // The search starts at range squared and uses a strict less-than, so an enemy exactly at
      // range is not picked. On equal distances the earlier list entry is kept.
      if (delta < distance) {
        distance = delta;
        target = enemy;
      }
    }
    return target;
  }
}

internal sealed class SplitterForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, e.Chest + Vector3.up * 1.2f, e.Chest + e.Forward * e.Range);
    MasteryArtHits.Cone(e, e.Chest, e.Forward, e.Range, e.Def.Width, 1f, true, MasteryArtHits.Status("PRIRONOR.Weapons.Breached"));
    // Sets an absolute expiry on the Time.timeAsDouble clock instead of a duration, so the session
    // only has to compare against the current time.
    e.Session.GuardBreakUntil = Time.timeAsDouble + e.EffectDuration;
    yield break;
  }
}

internal sealed class VenomForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    Character target = e.Target(e.Forward);
    if (target == null) {
      yield break;
    }
    // The session hands out the stack count for this target, and both the poison amount and the
    // beam width below grow with it.
    int stacks = e.Session.MasteryArts.NextVenomStack(target);
    float poison = MasteryArtRules.VenomPoison(e.Damage.GetTotalPhysicalDamage(), stacks);
    // The beam width grows by 0.3 per stack, so two stacks give 0.6 + 0.6 = 1.2.
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, e.Chest, target.GetCenterPoint(), 0.6f + 0.3f * stacks);
    e.HitWith(target, target.GetCenterPoint(), WeaponArtExecution.Flat(target.transform.position - e.Position, e.Forward), 0.5f, poison: poison);
  }
}

internal sealed class SnareForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    // The snare is placed where the forward ray ends after WeaponArtExecution.Ground, and the
    // curls effect uses the same point, so the visual and the snare match.
    Vector3 point = WeaponArtExecution.Ground(e.End(e.Chest, e.Forward, e.Range));
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, e.Chest, point);
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Curls, point, point, e.Def.Width);
    e.Session.MasteryArts.PlaceSnare(point, e.EffectDuration);
    yield break;
  }
}

internal sealed class HunterMarkForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    Character target = e.Target(e.Forward);
    if (target == null) {
      yield break;
    }
    e.Session.MasteryArts.Mark(target, e.EffectDuration);
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, e.Chest, target.GetCenterPoint());
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Curls, target.GetCenterPoint(), target.GetCenterPoint());
  }
}

internal sealed class StormSkyForm : WeaponArtForm {
  private static readonly WaitForSeconds Wave = new(MasteryArtRules.StormWaveInterval);
  internal override IEnumerator Execute(WeaponArtExecution e) {
    Vector3 center = WeaponArtExecution.Ground(e.End(e.Chest, e.Forward, e.Range));
    Vector3 anchor = e.Player.transform.position;
    // Squaring the tolerance lets it be compared with sqrMagnitude. With 0.5 the squared limit is
    // 0.25.
    float tolerance = MasteryArtRules.StormMoveTolerance * MasteryArtRules.StormMoveTolerance;
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Curls, center, center, e.Def.Width);
    float release = Time.time + MasteryArtRules.StormChannelSeconds;
    // Channel phase: if the player moves farther than the tolerance from where they stood at the
    // start, the coroutine ends before any pulse, so the art deals no damage.
    while (e.ValidNow && Time.time < release) {
      if ((e.Player.transform.position - anchor).sqrMagnitude > tolerance) {
        yield break;
      }
      yield return null;
    }
    for (int i = 0; i < e.Def.Pulses && e.ValidNow; i++) {
      MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Rain, center, center, e.Def.Width);
      MasteryArtHits.Radius(e, center, e.Def.Width, 1f);
      // No wait follows the last pulse. With Pulses = 3 there are two waits of StormWaveInterval
      // between three hits.
      if (i + 1 < e.Def.Pulses) {
        yield return Wave;
      }
    }
  }
}

internal sealed class IronBellForm : WeaponArtForm {
  /// <summary>
  /// Capture forces the range to 10, which matches the hard-coded 10 in VisibleInRange and the ring
  /// size sent below.
  /// </summary>
  internal override void Capture(WeaponArtExecution e) => e.Range = 10f;
  internal override IEnumerator Execute(WeaponArtExecution e) {
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Ring, e.Position, e.Position + e.Forward, e.Range);
    // The first pass only counts the targets that qualify, because
    // ClubGravityRules.CrowdMultiplier needs the total before any hit is dealt. The second pass
    // then hits every target with that same factor.
    int count = 0;
    List<Character> all = SwordQuery.All;
    for (int index = 0; index < all.Count; index++) {
      if (VisibleInRange(e, all[index])) {
        count++;
      }
    }
    float factor = ClubGravityRules.CrowdMultiplier(count);
    for (int index = 0; index < all.Count; index++) {
      Character enemy = all[index];
      if (!VisibleInRange(e, enemy)) {
        continue;
      }
      Vector3 direction = WeaponArtExecution.Flat(enemy.transform.position - e.Position, e.Forward);
      e.HitWith(enemy, enemy.GetCenterPoint(), direction, factor, status: ClubDazedEffect.Hash, level: 4f);
    }
    GameCamera.instance?.AddShake(e.Position, 12f, 0.5f, false);
    yield break;
  }
  /// <summary>
  /// A target qualifies if it is hostile, its horizontal distance is within 10 plus its radius, its
  /// height differs by at most 2.5, and no obstacle lies on the line from the player's chest to its
  /// center point.
  /// </summary>
  private static bool VisibleInRange(WeaponArtExecution execution, Character enemy) {
    if (!WeaponArtExecution.Hostile(execution.Player, enemy)) {
      return false;
    }
    Vector3 offset = enemy.transform.position - execution.Position;
    float range = 10f + enemy.GetRadius();
    return offset.x * offset.x + offset.z * offset.z <= range * range &&
      Mathf.Abs(offset.y) <= 2.5f &&
      !Physics.Linecast(execution.Chest, enemy.GetCenterPoint(), WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore);
  }
}

internal sealed class DustForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Fan, e.Chest, e.Chest + e.Forward, e.Range);
    MasteryArtHits.Cone(e, e.Chest, e.Forward, e.Range, e.Def.Width, 1f, false,
      MasteryArtHits.Status("PRIRONOR.Weapons.Interdicted"));
    yield break;
  }
}

internal sealed class SpearWallForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Ring, e.Position, e.Position + e.Forward, e.Range);
    // Ends on expiry, when the execution becomes invalid, or once the player starts an attack. It
    // strikes at most one enemy, the nearest one, and then ends.
    e.Window(e.EffectDuration);
    float end = Time.time + e.EffectDuration;
    while (e.ValidNow && Time.time < end && !e.Player.InAttack()) {
      Character enemy = MasteryArtForms.Closest(e, e.Player.transform.position, e.Range);
      if (enemy != null) {
        // Chest and search origin come from the player's current position, because the player may
        // move while the wall waits.
        Vector3 chest = e.Player.transform.position + Vector3.up * 1.1f;
        MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, chest, enemy.GetCenterPoint());
        MeleeArtEcho.Send(e.Player);
        e.HitWith(enemy, enemy.GetCenterPoint(), WeaponArtExecution.Flat(enemy.transform.position - e.Position, e.Forward));
        yield break;
      }
      yield return null;
    }
  }
}

internal sealed class SpearTideForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    e.Session.MasteryArts.Open(MasteryWindow.SpearTide, e.EffectDuration);
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Wave, e.Chest + e.Forward * 0.6f, e.Chest + e.Forward * 2f, 1.2f);
    yield break;
  }
}

internal sealed class SpearHorizonForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Curls, e.Chest, e.Chest + e.Forward, 1.5f);
    e.Window(MasteryArtRules.HorizonChargeSeconds);
    float release = Time.time + MasteryArtRules.HorizonChargeSeconds;
    while (e.ValidNow && Time.time < release) {
      yield return null;
    }
    // The charge loop also exits when the execution turns invalid, so this check stops the strike
    // from firing in that case.
    if (!e.ValidNow) {
      yield break;
    }
    // Aims along the player's facing at release time rather than the captured forward, so turning
    // during the charge changes the line. e.Forward is the fallback passed to Flat.
    Vector3 facing = WeaponArtExecution.Flat(e.Player.transform.forward, e.Forward);
    Vector3 from = e.Player.transform.position + Vector3.up * 1.1f;
    Vector3 to = e.End(from, facing, e.Range);
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, from, to);
    MeleeArtEcho.Send(e.Player);
    MasteryArtHits.Line(e, from, to, e.Def.Width, 1f);
    e.Session.OpenCounterWindow(e.EffectDuration);
    e.Session.MasteryArts.Open(MasteryWindow.SpearHorizon, e.EffectDuration);
    GameCamera.instance?.AddShake(from, 10f, 0.4f, false);
  }
}

internal sealed class ContainForm : WeaponArtForm {
  private static readonly WaitForSeconds Delay = new(0.4f);
  internal override IEnumerator Execute(WeaponArtExecution e) {
    for (int i = 0; i < e.Def.Pulses && e.ValidNow; i++) {
      // Recomputed each pulse so the spin follows the player. Projectiles are broken one unit
      // beyond the hit range.
      Vector3 chest = e.Player.transform.position + Vector3.up * 1.1f;
      MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Spin, chest, chest + e.Forward, e.Range);
      WeaponArtProjectileInterception.Break(e.Player, chest, e.Range + 1f, e.Def.Color);
      MasteryArtHits.Radius(e, e.Player.transform.position, e.Range, 1f);
      // The delay also follows the last pulse, so the coroutine ends one delay after the final
      // hit.
      yield return Delay;
    }
  }
}

internal sealed class UndertowForm : WeaponArtForm {
  internal override IEnumerator Execute(WeaponArtExecution e) {
    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Fan, e.Chest, e.Chest + e.Forward, e.Range);
    MasteryArtHits.Cone(e, e.Chest, e.Forward, e.Range, e.Def.Width, 1f, false,
      MasteryArtHits.Status("PRIRONOR.Weapons.Tripped"));
    yield break;
  }
}

internal sealed class EyeOfStormForm : WeaponArtForm {
  private static readonly WaitForSeconds Delay = new(MasteryArtRules.EyePulseSeconds);
  internal override IEnumerator Execute(WeaponArtExecution e) {
    Vector3 anchor = e.Player.transform.position;
    float tolerance = MasteryArtRules.EyeMoveTolerance;
    for (int i = 0; i < e.Def.Pulses && e.ValidNow; i++) {
      // Leaving the anchor by more than the tolerance ends the remaining pulses. Pulses that
      // already landed stay applied.
      if ((e.Player.transform.position - anchor).sqrMagnitude > tolerance) {
        yield break;
      }
      // The ring visual is sent only on even pulses (0, 2, 4, …), while damage and the status hit
      // on every pulse.
      if (i % 2 == 0) {
        MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Ring, anchor, anchor + e.Forward, e.Range);
      }
      MasteryArtHits.Radius(e, anchor, e.Range, 1f, MasteryArtHits.Status("PRIRONOR.Weapons.HuntingPin"));
      yield return Delay;
    }
  }
}

internal sealed class WindowForm : WeaponArtForm {
  /// <summary>
  /// Chosen when the form is constructed, so one class serves several mastery windows and picks its
  /// extras by comparing against this value.
  /// </summary>
  private readonly MasteryWindow _window;
  internal WindowForm(MasteryWindow window) => _window = window;
  internal override IEnumerator Execute(WeaponArtExecution e) {
    e.Session.MasteryArts.Open(_window, e.EffectDuration);
    if (_window == MasteryWindow.Fury) {
      // If the player has no SEMan or the effect is not added, effect is null and the duration
      // override is skipped. The shell and blood visuals still play.
      StatusEffect effect = e.Player.GetSEMan()?.AddStatusEffect(MasteryFuryEffect.Hash, true);
      if (effect != null) {
        effect.m_ttl = e.EffectDuration;
      }
      FuryShellVisual.AttachTimed(e.Player, ShellStyle.Fury, e.EffectDuration);
      WeaponBloodVisual.Play(e.Player, e.EffectDuration);
    } else if (_window == MasteryWindow.BloodChain) {
      WeaponBloodVisual.Play(e.Player, e.EffectDuration);
    }
    Vector3 chest = e.Player.GetCenterPoint();
    // ShadowStep uses the smoke look and every other window uses curls.
    MasteryArtVfxRpc.Send(e.Def.Id, _window == MasteryWindow.ShadowStep ? MasteryLook.Smoke : MasteryLook.Curls, chest, chest + e.Forward, 1.2f);
    yield break;
  }
}
