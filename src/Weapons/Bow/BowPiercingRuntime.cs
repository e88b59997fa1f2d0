/*
 * Runs the fan ability for the local player. TryPrepare spends stamina, starts the cooldown and
 * marks the ability prepared. The Setup patch then routes the next bow projectile that player sets
 * up to OnProjectileSetup, which clears the preparation and hits each hostile character in a cone
 * in front of the release point. Hits are built directly from weapon and ammo damage. One collider
 * buffer and one target set are reused across releases and emptied after each one.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PRIRONOR.Weapons.Bow
{
  internal sealed class BowPiercingRuntime : IDisposable
  {
    internal const string ActionId = "bow_piercing";
    private const int ColliderCapacity = 128;
    private const float BroadPhaseRadius = 6f;
    internal static readonly int HitMarker = "PRIRONOR.Sword.BowPiercing".GetStableHashCode();
    private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
    private static readonly int ObstacleMask = LayerMask.GetMask(
      "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private readonly SwordPlayerSession _session;
    private readonly Collider[] _colliders = new Collider[ColliderCapacity];
    private readonly HashSet<int> _hitTargets = new();
    private double _availableAt;
    private bool _prepared, _disposed;

    internal BowPiercingRuntime(SwordPlayerSession session) { _session = session; }

    internal BowPiercingAvailability Availability
    {
      get
      {
        var player = _session.Player;
        // Player-side checks come first, and any failure reports InvalidState before the rules are
        // consulted.
        if (_disposed || !canUseBow(player)) return BowPiercingAvailability.InvalidState;
        return BowPiercingRules.Evaluate(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows),
          WeaponTalents.Available(player), Time.timeAsDouble, _availableAt, _prepared);
      }
    }

    internal bool IsPrepared { get { return _prepared; } }
    internal double CooldownTotal
    {
      get { return WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Bows,
        BowPiercingRules.Cooldown(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows))); }
    }
    internal float CooldownRemaining { get { return Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble)); } }
    internal void CancelPreparation() { _prepared = false; _session.RefreshPreparationVisual(); }

    internal bool TryPrepare(out BowPiercingAvailability result)
    {
      result = Availability;
      if (_disposed || result != BowPiercingAvailability.Ready) return false;
      var player = _session.Player;
      player.UseStamina(WeaponTalents.Cost(player, BowPiercingRules.StaminaCost));
      // The cooldown starts when the ability is prepared, not when the arrow is released.
      _availableAt = Time.timeAsDouble + CooldownTotal;
      _prepared = true;
      _session.RefreshPreparationVisual();
      _session.TrainWeapon(WeaponMasteryKind.Bows, 2);
      return true;
    }

    internal void OnProjectileSetup(Projectile projectile, Character owner, Vector3 velocity,
      HitData projectileHit, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
    {
      var player = _session.Player;
      if (_disposed || !_prepared || !projectile || !player || owner != player
        || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
        || weapon?.m_shared?.m_skillType != Skills.SkillType.Bows) return;
      // The preparation is cleared before the fan runs, so a projectile created during the fan
      // cannot trigger a second fan.
      _prepared = false;
      _session.RefreshPreparationVisual();
      executeFan(player, projectile.transform.position, velocity, weapon, ammo);
    }

    private void executeFan(Player player, Vector3 origin, Vector3 velocity,
      ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
    {
      // The aim follows the projectile velocity, then the look direction, then the body's forward
      // if both of those are near zero.
      var direction = velocity.sqrMagnitude > .001f
        ? velocity.normalized : player.GetLookDir();
      if (direction.sqrMagnitude < .001f) direction = player.transform.forward;
      Presentation.SwordFamilyPresentation.TryPresent(player, ActionId, direction);
      var count = Physics.OverlapSphereNonAlloc(origin, 18f, _colliders, CharacterMask,
        QueryTriggerInteraction.Ignore);
      if (count >= _colliders.Length)
      {
        // Never execute from an incomplete broad phase: clear the shared buffer and forfeit this release.
        clearColliders(count);
        return;
      }
      // Damage is weapon plus ammo damage, scaled by bow skill, then by .4 × the rank multiplier ×
      // draw tension. Tension compares the release speed with the weapon's projectile speed.
      var base_data = weapon.GetDamage();
      addDamage(ref base_data, ammo);
      base_data.Modify(BowShotRules.SkillScale(player.GetSkillFactor(Skills.SkillType.Bows)));
      base_data.Modify(BowPiercingRules.DamageMultiplier
        * BowPiercingRules.RankMultiplier(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows))
        * BowPiercingRules.TensionMultiplier(velocity.magnitude, readMaximumSpeed(weapon)));
      _hitTargets.Clear();
      try
      {
        for (var i = 0; i < count; ++i)
        {
          var collider = _colliders[i];
          _colliders[i] = null;
          var target = collider ? collider.GetComponentInParent<Character>() : null;
          // A character with several colliders is hit only once, keyed by its instance id.
          if (!isHostile(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;
          var center = target.GetCenterPoint();
          var delta = center - origin;
          var along = Vector3.Dot(delta, direction);
          var perpendicular = (delta - direction * along).magnitude;
          // Targets outside the cone, or with an obstacle between the release point and their
          // center, are skipped.
          if (!BowPiercingRules.InFan(along, perpendicular, target.GetRadius())
            || Physics.Linecast(origin, center, ObstacleMask, QueryTriggerInteraction.Ignore)) continue;
          var hit = new HitData
          {
            m_damage = base_data.Clone(), m_point = center, m_dir = delta.normalized,
            m_skill = Skills.SkillType.Bows, m_ranged = true,
            m_pushForce = BowPiercingRules.PushForce * BowPiercingRules.RankMultiplier(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows)),
            m_staggerMultiplier = BowPiercingRules.StaggerMultiplier, m_statusEffectHash = HitMarker
          };
          hit.SetAttacker(player);
          WeaponTalents.Hit(target, hit, false);
          target.Damage(hit);
          // Stops if the player died from a hit reaction, and abandons the remaining targets if
          // ownership moved; the finally block still clears the buffers.
          if (player.IsDead()) break;
          if (!player.IsOwner()) return;
        }
      }
      finally
      {
        // Character handlers can reenter combat; empty every buffer slot itself before returning.
        clearColliders(count);
        _hitTargets.Clear();
      }
    }

    private static float readMaximumSpeed(ItemDrop.ItemData weapon)
    {
      // Falls back to 60 when the weapon has no attack data, and never returns less than .01.
      return Mathf.Max(.01f, weapon?.m_shared?.m_attack?.m_projectileVel ?? 60f);
    }

    private static void addDamage(ref HitData.DamageTypes damage, ItemDrop.ItemData ammo)
    {
      // Without ammo, only the weapon's own damage is used.
      if (ammo is null) return;
      var a = ammo.GetDamage();
      damage.m_damage += a.m_damage; damage.m_blunt += a.m_blunt; damage.m_slash += a.m_slash;
      damage.m_pierce += a.m_pierce; damage.m_chop += a.m_chop; damage.m_pickaxe += a.m_pickaxe;
      damage.m_fire += a.m_fire; damage.m_frost += a.m_frost; damage.m_lightning += a.m_lightning;
      damage.m_poison += a.m_poison; damage.m_spirit += a.m_spirit;
    }

    private static bool isHostile(Player player, Character target)
    {
      // Players, tamed creatures, dead characters and the shooter are never hit.
      return target && target != player && !target.IsDead() && !target.IsPlayer()
        && !target.IsTamed() && BaseAI.IsEnemy(player, target);
    }

    private static bool canUseBow(Player player)
    {
      return player && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead()
        && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming()
        && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows;
    }

    private void clearColliders(int count)
    {
      // Clamped because count can equal the buffer length when the buffer was full.
      var safe = Mathf.Min(count, _colliders.Length);
      for (var i = 0; i < safe; ++i) _colliders[i] = null;
    }

    public void Dispose()
    {
      // Repeat calls do nothing.
      if (_disposed) return;
      _disposed = true;
      _prepared = false;
      _session.RefreshPreparationVisual();
      clearColliders(_colliders.Length);
      _hitTargets.Clear();
    }
  }
}
