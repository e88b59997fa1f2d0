/*
 * Runs a timed eagle companion for the local bow user. TryExecute checks Availability, takes one
 * damage snapshot from the current bow and ammo, spends stamina, starts the cooldown, broadcasts
 * the summon and starts Execute as a coroutine on the plugin host. Execute wakes every quarter
 * second. After each dive interval it picks the nearest visible hostile in range, broadcasts a
 * dive, waits the dive time and strikes that target if it is still near the dive point. _execution
 * also serves as the "active" flag that makes Evaluate refuse a second cast, and Dispose stops the
 * coroutine and broadcasts a zero-length summon.
 */
using System;
using System.Collections;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;
namespace PRIRONOR.Weapons.Bow;
internal sealed class BowEagleRuntime : IDisposable
{
    internal const string ActionId = "bow_eagle";
    /// <summary>
    /// Written into each strike's m_statusEffectHash; because it is hashed from a fixed string,
    /// every client computes the same value.
    /// </summary>
    internal static readonly int HitMarker = StringExtensionMethods.GetStableHashCode("PRIRONOR.Sword.BowEagle");
    /// <summary>
    /// OverlapSphereNonAlloc fills at most this many slots, so characters in range beyond the 64th
    /// are never considered as targets.
    /// </summary>
    private const int ColliderCapacity = 64;
    private const float ScanSeconds = 0.25f;
    /// <summary>
    /// CharacterMask limits the target search, and ObstacleMask is what the line-of-sight linecast
    /// treats as blocking.
    /// </summary>
    private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
    private static readonly int ObstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    /// <summary>
    /// Cached yield instructions, so the loop does not allocate a new WaitForSeconds on every pass.
    /// </summary>
    private static readonly WaitForSeconds Scan = new WaitForSeconds(ScanSeconds);
    private static readonly WaitForSeconds Dive = new WaitForSeconds(BowEagleRules.DiveSeconds);
    private readonly SwordPlayerSession _session;
    private readonly Collider[] _colliders = new Collider[ColliderCapacity];
    private MTSwordPlugin _host;
    private Coroutine _execution;
    /// <summary>
    /// Time.timeAsDouble at which the eagle may be cast again; it starts at 0, so the eagle is
    /// ready at once.
    /// </summary>
    private double _availableAt;
    private bool _disposed;
    internal BowEagleRuntime(SwordPlayerSession session) => _session = session;
    internal BowRetreatAvailability Availability
    {
        get
        {
            Player player = _session.Player;
            if (_disposed || !CanUseBow(player)) return BowRetreatAvailability.InvalidState;
            // A running coroutine is passed as active, so during an eagle this reports
            // InvalidState rather than Ready.
            return BowEagleRules.Evaluate(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt, _execution != null);
        }
    }
    internal double CooldownTotal => WeaponTalentTimingRules.Recovery(BowEagleRules.Cooldown(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows)), WeaponTalentProvider.Instance.ForTree(_session.Player, "weapon.bows").Cooldown, BowEagleRules.DurationSeconds);
    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));
    internal bool TryExecute(out BowRetreatAvailability result)
    {
        result = Availability;
        if (_disposed || result != BowRetreatAvailability.Ready) return false;
        // The host is kept so that Dispose can stop the coroutine on the same MonoBehaviour that
        // started it.
        _host = MTSwordPlugin.Current;
        if (_host == null) { result = BowRetreatAvailability.InvalidState; return false; }
        Player player = _session.Player;
        int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
        // Damage is fixed at cast time, so swapping weapon or ammo later does not change what the
        // strikes deal.
        HitData.DamageTypes damage = BuildDamage(player, rank);
        player.UseStamina(WeaponTalents.Cost(player, BowEagleRules.StaminaCost));
        // The cooldown is counted from the cast, not from when the eagle ends.
        _availableAt = Time.timeAsDouble + CooldownTotal;
        _session.TrainWeapon(WeaponMasteryKind.Bows, 2);
        BowEagleVfxRpc.BroadcastSummon(player, BowEagleRules.DurationSeconds);
        _execution = _host.StartCoroutine(Execute(player, damage));
        return true;
    }
    /// <summary>
    /// The finally block clears _execution when the duration runs out or a yield break exits, and
    /// that lets Availability leave InvalidState.
    /// </summary>
    private IEnumerator Execute(Player player, HitData.DamageTypes damage)
    {
        try
        {
            double endAt = Time.timeAsDouble + BowEagleRules.DurationSeconds;
            // The first dive comes no sooner than 1.5 s after the summon.
            double nextDive = Time.timeAsDouble + 1.5d;
            while (Time.timeAsDouble < endAt)
            {
                yield return Scan;
                if (!CanContinue(player)) yield break;
                // Scans before nextDive only check CanContinue; after a scan with no target the
                // next scan tries again, because nextDive is left unchanged.
                if (Time.timeAsDouble < nextDive) continue;
                Character target = FindTarget(player);
                if (target == null) continue;
                // The next interval is set before the dive wait, so the wait counts toward the gap
                // between dives.
                nextDive = Time.timeAsDouble + SaintChoiceEffects.EagleInterval(BowEagleRules.DiveIntervalSeconds);
                // The point is captured when the dive starts; Strike later compares the target's
                // new centre with it.
                Vector3 point = target.GetCenterPoint();
                BowEagleVfxRpc.BroadcastDive(player, point);
                yield return Dive;
                if (!CanContinue(player)) yield break;
                Strike(player, target, point, damage);
            }
        }
        finally { _execution = null; }
    }
    /// <summary>
    /// Chooses the closest hostile within Range whose centre has a clear line from a point 3 m
    /// above the player's feet; it returns null when no candidate qualifies.
    /// </summary>
    private Character FindTarget(Player player)
    {
        Vector3 origin = player.transform.position;
        Vector3 eye = origin + Vector3.up * 3f;
        int count = Physics.OverlapSphereNonAlloc(origin, BowEagleRules.Range, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
        Character best = null;
        float bestDistance = float.MaxValue;
        // count cannot exceed the buffer length; this guard keeps the loop inside the array either
        // way.
        int capacity = Mathf.Min(count, _colliders.Length);
        for (int index = 0; index < capacity; index++)
        {
            Collider collider = _colliders[index];
            // Each slot is cleared once read, so the shared buffer keeps no collider references
            // between scans.
            _colliders[index] = null;
            Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
            if (!IsHostile(player, target)) continue;
            Vector3 center = target.GetCenterPoint();
            float distance = (center - origin).sqrMagnitude;
            // The cheap distance test runs first, so the linecast is only cast for candidates that
            // would beat the current best.
            if (distance >= bestDistance || Physics.Linecast(eye, center, ObstacleMask, QueryTriggerInteraction.Ignore)) continue;
            best = target;
            bestDistance = distance;
        }
        return best;
    }
    private static void Strike(Player player, Character target, Vector3 point, HitData.DamageTypes damage)
    {
        // Hostility is checked again because the target may have died or been tamed during the
        // dive wait.
        if (!IsHostile(player, target)) return;
        Vector3 center = target.GetCenterPoint();
        // The strike misses if the target moved more than 3.5 m from the dive point (compared
        // squared: 12.25).
        if ((center - point).sqrMagnitude > BowEagleRules.HitTolerance * BowEagleRules.HitTolerance) return;
        // Aims from 2 m above the dive point toward the target; when that vector is nearly zero,
        // straight down is used instead.
        Vector3 direction = center - (point + Vector3.up * 2f);
        HitData hit = new HitData
        {
            m_damage = damage.Clone(), m_point = center, m_dir = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.down,
            m_skill = Skills.SkillType.Bows, m_ranged = true, m_pushForce = BowEagleRules.PushForce,
            m_staggerMultiplier = BowEagleRules.StaggerMultiplier, m_statusEffectHash = HitMarker
        };
        hit.SetAttacker(player);
        WeaponTalents.Hit(target, hit);
        target.Damage(hit);
    }
    /// <summary>
    /// Adds every damage type of the loaded ammo to the weapon's damage, then scales the total by
    /// the base 1.20 times the rank and skill multipliers. With no weapon it starts from an
    /// all-zero struct.
    /// </summary>
    private static HitData.DamageTypes BuildDamage(Player player, int rank)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        HitData.DamageTypes damage = weapon?.GetDamage() ?? default;
        ItemDrop.ItemData ammo = player.GetAmmoItem();
        if (ammo != null)
        {
            HitData.DamageTypes extra = ammo.GetDamage();
            damage.m_damage += extra.m_damage;
            damage.m_blunt += extra.m_blunt;
            damage.m_slash += extra.m_slash;
            damage.m_pierce += extra.m_pierce;
            damage.m_chop += extra.m_chop;
            damage.m_pickaxe += extra.m_pickaxe;
            damage.m_fire += extra.m_fire;
            damage.m_frost += extra.m_frost;
            damage.m_lightning += extra.m_lightning;
            damage.m_poison += extra.m_poison;
            damage.m_spirit += extra.m_spirit;
        }
        damage.Modify(BowEagleRules.DamageMultiplier * BowEagleRules.RankMultiplier(rank) * BowEagleRules.SkillMultiplier(player.GetSkillFactor(Skills.SkillType.Bows)));
        return damage;
    }
    private static bool CanUseBow(Player player) => player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming() && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows;
    /// <summary>
    /// Unlike CanUseBow, this does not check stagger, swimming or the equipped weapon, so a running
    /// eagle survives those.
    /// </summary>
    private static bool CanContinue(Player player) => player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting();
    /// <summary>
    /// Players, tamed creatures, dead characters and the caster are never targets, whatever
    /// BaseAI.IsEnemy says.
    /// </summary>
    private static bool IsHostile(Player player, Character target) => target != null && target != player && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && BaseAI.IsEnemy(player, target);
    /// <summary>
    /// Repeat calls do nothing. A running eagle is stopped directly and its visual cleared with a
    /// zero-duration summon.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_execution != null)
        {
            if (_host != null) _host.StopCoroutine(_execution);
            _execution = null;
            BowEagleVfxRpc.BroadcastSummon(_session.Player, 0f);
        }
        for (int index = 0; index < _colliders.Length; index++) _colliders[index] = null;
    }
}
