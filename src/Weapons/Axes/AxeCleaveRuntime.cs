/*
 * Runs the prepared axe cleave. TryPrepare checks Availability, spends stamina and arms the art.
 * Each OnSwing by the local owner then spends one charge and hits every hostile inside a flat 80°
 * cone. When the last charge is spent, or preparation is cancelled after swings have begun, the
 * talent-adjusted 8 s cooldown starts. The collider buffer and hit set are reused across swings
 * and emptied after each one.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using static Skills;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes;

internal sealed class AxeCleaveRuntime : IDisposable
{
    internal const string ActionId = "axe_cleave";
    private const int ColliderCapacity = 128;
    private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
    private readonly SwordPlayerSession _session;
    /// <summary>
    /// This is a fixed buffer reused by every swing. If the overlap query fills it, the swing is
    /// dropped rather than applied to a possibly truncated set.
    /// </summary>
    private readonly Collider[] _colliders = new Collider[ColliderCapacity];
    /// <summary>
    /// Holds instance IDs so a Character with several overlapping colliders is hit only once per
    /// swing.
    /// </summary>
    private readonly HashSet<int> _hitTargets = new();
    /// <summary>
    /// Stored as a Time.timeAsDouble value. It stays 0 until the first cooldown, so the art is
    /// available at once.
    /// </summary>
    private double _availableAt;
    private bool _prepared;
    private bool _disposed;
    private WeaponArts.SwingCharges _swings;

    internal AxeCleaveRuntime(SwordPlayerSession session) => _session = session;
    internal bool IsPrepared => _prepared;
    /// <summary>
    /// While a swing sequence is active, the total fixed at Begin is kept, so rank or talent
    /// changes mid-sequence do not change the count.
    /// </summary>
    internal int Maximum => _swings.Active ? _swings.Total : WeaponTalents.Charges(_session.Player, SkillType.Axes,
        AxeCleaveRules.HitCount(_session.WeaponMastery.Rank(WeaponMasteryKind.Axes)));
    internal int Charges => !_prepared ? 0 : _swings.Active ? _swings.Left : Maximum;

    /// <summary>
    /// Stamina was already spent in TryPrepare. Cooldown is only charged here if the swing sequence
    /// had already started.
    /// </summary>
    internal void CancelPreparation()
    {
        _prepared = false;
        if (_swings.Active)
        {
            _swings.Clear();
            _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, SkillType.Axes, 8d);
        }
        _session.RefreshPreparationVisual();
    }
    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

    internal AxeCleaveAvailability Availability
    {
        get
        {
            var player = _session.Player;
            // These checks come before any rule check so that AxeCleaveRules.Evaluate never sees a
            // missing or dead player.
            if (_disposed || player == null || player.IsDead() || !player.IsOwner()) return AxeCleaveAvailability.InvalidState;
            var weapon = player.GetCurrentWeapon();
            return AxeCleaveRules.Evaluate(weapon?.m_shared?.m_skillType == SkillType.Axes, _session.WeaponMastery.Rank(WeaponMasteryKind.Axes),
                WeaponTalents.Available(player), Time.timeAsDouble, _availableAt, _prepared);
        }
    }

    /// <summary>
    /// Preparing costs 20 stamina scaled by talents and trains axe mastery by 2. The swings
    /// themselves cost nothing further.
    /// </summary>
    internal bool TryPrepare(out AxeCleaveAvailability result)
    {
        result = Availability;
        if (_disposed || result != AxeCleaveAvailability.Ready) return false;
        var player = _session.Player;
        player.UseStamina(WeaponTalents.Cost(player, 20f));
        _prepared = true;
        _session.RefreshPreparationVisual();
        _session.TrainWeapon(WeaponMasteryKind.Axes, 2);
        return true;
    }

    internal void OnSwing()
    {
        var player = _session.Player;
        // Only the local, owning, living player may spend charges. Swings from anyone else are
        // ignored without side effects.
        if (_disposed || !_prepared || player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()) return;
        if (player.GetCurrentWeapon()?.m_shared?.m_skillType != SkillType.Axes) return;
        // The first swing after preparation starts the sequence using the current Maximum.
        if (!_swings.Active) _swings.Begin(Maximum);
        var index = _swings.Spend();
        // The index from Spend and the total go to HitShare, so each swing in the sequence can
        // carry a different share of damage.
        ExecuteCone(player, AxeCleaveRules.HitShare(index, _swings.Total), index, _swings.Total);
        if (!_swings.Active)
        {
            _prepared = false;
            _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, SkillType.Axes, 8d);
        }
        _session.RefreshPreparationVisual();
    }

    private void ExecuteCone(Player player, float share, int index, int total)
    {
        var forward = player.transform.forward;
        forward.y = 0f;
        // Forward is flattened to the ground plane. If the player faces almost straight up or
        // down, world forward is used so normalising never divides by near zero.
        if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward; else forward.Normalize();
        var origin = player.transform.position + Vector3.up * 1.1f;
        var rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Axes);
        var adjustedRange = AxeCleaveRules.Range(rank);
        // The sphere is padded by 2 m so large characters whose collider sits beyond the cone
        // range are still found. The exact reach test below adds each target's own radius.
        var searchRadius = adjustedRange + 2f;
        var count = Physics.OverlapSphereNonAlloc(origin, searchRadius, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
        if (count >= _colliders.Length) { ClearColliders(count); return; }
        var weapon = player.GetCurrentWeapon();
        if (weapon == null) { ClearColliders(count); return; }
        MTSwordPlugin.Current?.AxeCleaveVisual?.PlayNetworked(origin, forward, adjustedRange, index, total);
        var damage = weapon.GetDamage();
        // Weapon damage is scaled once per swing. Each hit gets a Clone so targets never share one
        // damage object.
        damage.Modify(share * AxeCleaveRules.DamageMultiplier(rank,
            player.GetSkillFactor(SkillType.Axes)));
        // The cosine of 40° is about 0.766, so targets within 40° either side of facing pass, an
        // 80° cone.
        var cosine = Mathf.Cos(40f * Mathf.Deg2Rad);
        _hitTargets.Clear();
        try
        {
        for (var i = 0; i < count; i++)
        {
            // Each slot is nulled as it is read so the buffer keeps no Collider references after
            // the swing.
            var collider = _colliders[i]; _colliders[i] = null;
            var target = collider != null ? collider.GetComponentInParent<Character>() : null;
            if (!IsHostile(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;
            var delta = target.GetCenterPoint() - origin;
            var flat = new Vector3(delta.x, 0f, delta.z);
            var reach = adjustedRange + target.GetRadius();
            // Reach is range plus target radius. Range 4 and radius 0.5 give reach 4.5, which is
            // compared squared against 20.25. Targets more than 2.5 m above or below chest height
            // are skipped.
            if (flat.sqrMagnitude > reach * reach || Mathf.Abs(delta.y) > 2.5f) continue;
            // Targets within 0.5 m (squared 0.25) skip the angle test, because their direction is
            // unreliable that close.
            if (flat.sqrMagnitude > 0.25f && Vector3.Dot(flat.normalized, forward) < cosine) continue;
            // The hit carries the rending status hash, and its skill level is the bleed strength
            // from AxeArtRules.BleedLevel.
            var hit = new HitData { m_damage = damage.Clone(), m_point = target.GetCenterPoint(), m_dir = flat.sqrMagnitude > 0.01f ? flat.normalized : forward,
                m_skill = SkillType.Axes, m_pushForce = 10f, m_staggerMultiplier = 2f,
                m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash,
                m_skillLevel = AxeArtRules.BleedLevel(damage.GetTotalPhysicalDamage()) };
            hit.SetAttacker(player);
            WeaponTalents.Hit(target, hit);
            target.Damage(hit);
            // These are checked after every hit because damaging a target can run other game code.
            // Losing ownership or dying stops the remaining hits.
            if (!player.IsOwner()) break;
            if (player.IsDead()) return;
        }
        }
        finally { ClearColliders(count); _hitTargets.Clear(); }
    }

    private static bool IsHostile(Player player, Character target) =>
        target != null && target != player && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() &&
        BaseAI.IsEnemy(player, target);
    /// <summary>
    /// Walks down from the smaller of count and buffer length, so an over-large count cannot index
    /// past the array.
    /// </summary>
    private void ClearColliders(int count) { for (var i = Mathf.Min(count, _colliders.Length) - 1; i >= 0; i--) _colliders[i] = null; }

    /// <summary>
    /// Dispose is idempotent. It clears preparation and charges so Charges reports 0, and it
    /// refreshes the visual to match.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _prepared = false;
        _swings.Clear();
        _session.RefreshPreparationVisual();
        ClearColliders(_colliders.Length);
        _hitTargets.Clear();
    }
}
