/*
 * Implements the axe thirst drain. AxeThirstRules holds the gating order, target limits and
 * healing formula. TryExecute spends stamina and starts the cooldown, then collects up to a
 * rank-based number of hostiles within 10 m. Those farther than 4.5 m must already carry the
 * rending effect. Each collected target gets a beam broadcast and a drain hit that reapplies
 * rending, and the player is then healed by an amount that grows with target count and rank.
 * Targets and beam points wait in reused arrays between collection and execution.
 */
using System;
using System.Threading;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using static Skills;
using UnityEngine;
using WeaponBloodVisual = PRIRONOR.Weapons.Presentation.WeaponBloodVisual;

namespace PRIRONOR.Weapons.Axes;

internal static class AxeThirstRules
{
    internal const string ActionId = "axe_thirst";
    internal const int RequiredRank = 3;
    internal const float StaminaCost = 15f;
    internal const double CooldownSeconds = 0.00d;
    internal const float Range = 10f;
    internal const int MaximumTargets = 10;
    internal const float BaseHealing = 10f;
    internal const float HealingPerBleedingEnemy = 8f;
    internal const float HealingRankStep = 0.10f;
    internal const int GodHealthExcessRanks = 3;
    internal const float GodHealthShare = 0.02f;
    internal const float DrainDamage = 0.65f;
    internal const float DrainPush = 6f;
    internal const float DrainStagger = 1.2f;
    /// <summary>
    /// At rank 7 or above the limit is 10. Below that it is 3 + max(1, rank), but never under 5.
    /// Ranks up to 2 give 5, rank 3 gives 6 and rank 6 gives 9.
    /// </summary>
    internal static int MaximumTargetsOf(int masteryRank) => Math.Min(MaximumTargets,
        Math.Max(5, masteryRank >= 7
            ? MaximumTargets : 3 + Math.Max(1, masteryRank)));

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: weapon, rank, effect and
    /// finite times, cooldown, then stamina.
    /// </summary>
    internal static AxeThirstAvailability Evaluate(
        bool axeEquipped, int masteryRank, float stamina, bool bleedEffectAvailable, double now, double availableAt)
    {
        if (!axeEquipped) return AxeThirstAvailability.WrongWeapon;
        if (masteryRank < RequiredRank) return AxeThirstAvailability.NotLearned;
        if (!bleedEffectAvailable || !IsFinite(now) || !IsFinite(availableAt)) return AxeThirstAvailability.InvalidState;
        if (now < availableAt) return AxeThirstAvailability.Cooldown;
        if (!IsFinite(stamina) || stamina < StaminaCost) return AxeThirstAvailability.InsufficientStamina;
        return AxeThirstAvailability.Ready;
    }
    /// <summary>
    /// With 3 targets and 2 excess ranks, healing is (10 + 8*3) * 1.2 = 40.8. The target count is
    /// clamped to the rank's limit, and negatives become 0.
    /// </summary>
    internal static float Healing(int bleedingTargets, int masteryRank)
    {
        var count = Math.Max(0, Math.Min(MaximumTargetsOf(masteryRank), bleedingTargets));
        var rank = AxeArtRules.ExcessRank(masteryRank, RequiredRank);
        return (BaseHealing + HealingPerBleedingEnemy * count) * (1f + HealingRankStep * rank);
    }

    /// <summary>
    /// This adds a share of max health with excess rank capped at 3. At 3 excess ranks and 2
    /// targets, 0.02 * 3 / 3 * 3 = 0.06, or 6% of max health. Non-finite max health adds nothing.
    /// </summary>
    internal static float Healing(int bleedingTargets, int masteryRank, float maxHealth)
    {
        var count = Math.Max(0, Math.Min(MaximumTargetsOf(masteryRank), bleedingTargets));
        var rank = AxeArtRules.ExcessRank(masteryRank, RequiredRank,
            GodHealthExcessRanks);
        var completed = GodHealthShare * rank / GodHealthExcessRanks * (1 + count);
        return Healing(bleedingTargets, masteryRank) +
            (IsFinite(maxHealth) ? Math.Max(0f, maxHealth) : 0f) * completed;
    }
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

internal sealed class AxeThirstRuntime
{
    private const int ColliderCapacity = 128;
    private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
    private readonly SwordPlayerSession _session;
    private readonly Collider[] _colliders = new Collider[ColliderCapacity];
    private readonly System.Collections.Generic.HashSet<int> _seenTargets = new();
    /// <summary>
    /// These parallel arrays are sized to the absolute target maximum. Slot i holds a collected
    /// target and its center, which is the beam start.
    /// </summary>
    private readonly Vector3[] _beamStarts = new Vector3[AxeThirstRules.MaximumTargets];
    private readonly Character[] _bleedingTargets = new Character[AxeThirstRules.MaximumTargets];
    private double _availableAt;
    /// <summary>
    /// The counter is static, so execution ids rise across all runtimes in the process.
    /// </summary>
    private static long _nextExecutionId;

    internal AxeThirstRuntime(SwordPlayerSession session) => _session = session;
    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

    internal AxeThirstAvailability Availability
    {
        get
        {
            var player = _session.Player;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() ||
                player.IsTeleporting() || player.IsStaggering()) return AxeThirstAvailability.InvalidState;
            var weapon = player.GetCurrentWeapon();
            var axeEquipped = weapon?.m_shared?.m_skillType == SkillType.Axes;
            // When ObjectDB does not exist yet, the effect is treated as available rather than
            // blocking the talent.
            var availableEffect = ObjectDB.instance == null ||
                ObjectDB.instance.GetStatusEffect(Techniques.AirSlash.RendingEffect.Hash) != null;
            return AxeThirstRules.Evaluate(axeEquipped, _session.WeaponMastery.Rank(WeaponMasteryKind.Axes),
                WeaponTalents.Available(player), availableEffect, Time.timeAsDouble, _availableAt);
        }
    }

    internal bool TryExecute(out AxeThirstAvailability result)
    {
        result = Availability;
        if (result != AxeThirstAvailability.Ready) return false;
        var player = _session.Player;
        player.UseStamina(WeaponTalents.Cost(player, AxeThirstRules.StaminaCost));
        // The cooldown starts before any target is touched, so the use counts even when no target
        // is found.
        _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, SkillType.Axes,
            AxeThirstRules.CooldownSeconds);
        _session.TrainWeapon(WeaponMasteryKind.Axes, AxeThirstRules.RequiredRank);
        // Rank is read after training, so a rank gained from it already affects the target limit
        // and healing.
        var masteryRank = _session.WeaponMastery.Rank(WeaponMasteryKind.Axes);
        WeaponBloodVisual.Play(player, 4f);
        HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(player);
        var count = CollectBleedingTargets(player, masteryRank);
        var origin = player.transform.position + Vector3.up * 1.1f;
        var execution = NextExecutionId();
        for (var index = 0; index < count; index++)
        {
            // The beam runs from the collected center to the player's chest. It is sent even if
            // the target died after collection.
            AxeThirstVfxRpc.Broadcast(_beamStarts[index], origin, execution, index);
            var target = _bleedingTargets[index];
            if (target != null && !target.IsDead())
            {
                var weapon = player.GetCurrentWeapon();
                if (weapon != null)
                {
                    var damage = weapon.GetDamage();
                    damage.Modify(AxeThirstRules.DrainDamage);
                    var direction = _beamStarts[index] - origin;
                    direction.y = 0f;
                    var hit = new HitData { m_damage = damage, m_point = _beamStarts[index],
                        m_dir = direction.sqrMagnitude > 0.001f ? direction.normalized : player.transform.forward,
                        m_skill = SkillType.Axes, m_pushForce = AxeThirstRules.DrainPush,
                        m_staggerMultiplier = AxeThirstRules.DrainStagger,
                        m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash,
                        m_skillLevel = AxeArtRules.BleedLevel(damage.GetTotalPhysicalDamage()) };
                    hit.SetAttacker(player);
                    WeaponTalents.Hit(target, hit);
                    target.Damage(hit);
                }
            }
            // For targets this client owns, the rending effect is also added directly, in addition
            // to the hit's status hash.
            if (target != null && target.IsOwner() && !target.IsDead())
                target.GetSEMan()?.AddStatusEffect(Techniques.AirSlash.RendingEffect.Hash, true, 0, 0f, -1);
            // The slot is cleared so the array keeps no Character reference between uses.
            _bleedingTargets[index] = null;
        }
        Presentation.SwordFamilyPresentation.Send(player, "axe_thirst",
            player.transform.position, player.transform.forward, 1f, 0);
        // Healing uses the collected count, including targets that died before their hit.
        player.Heal(AxeThirstRules.Healing(count, masteryRank, player.GetMaxHealth()), true);
        return true;
    }

    private int CollectBleedingTargets(Player player, int rank)
    {
        var origin = player.transform.position;
        var searchRadius = AxeThirstRules.Range + 2f;
        // The sphere is centered 1 m above the feet with a radius of 12. The distance tests below
        // measure from the feet position.
        var count = Physics.OverlapSphereNonAlloc(origin + Vector3.up, searchRadius, _colliders,
            CharacterMask, QueryTriggerInteraction.Ignore);
        _seenTargets.Clear();
        var collected = 0;
        try
        {
            var available = Mathf.Min(count, _colliders.Length);
            // Scanning stops once the rank's target limit is reached, even if more colliders
            // remain.
            for (var index = 0; index < available && collected < AxeThirstRules.MaximumTargetsOf(rank); index++)
            {
                var collider = _colliders[index]; _colliders[index] = null;
                var target = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (!IsBleedingHostile(player, target) || !_seenTargets.Add(target.GetInstanceID())) continue;
                var center = target.GetCenterPoint();
                if ((center - origin).sqrMagnitude > AxeThirstRules.Range * AxeThirstRules.Range) continue;
                var status = target.GetSEMan();
                // Within 4.5 m any hostile qualifies. Between 4.5 and 10 m a target counts only if
                // it already has the rending effect.
                if ((center - origin).sqrMagnitude > 4.5f * 4.5f &&
                    (status == null || !status.HaveStatusEffect(
                        Techniques.AirSlash.RendingEffect.Hash))) continue;
                _bleedingTargets[collected] = target;
                _beamStarts[collected] = center;
                collected++;
            }
            // The finally block still runs after this return, emptying the buffer and the seen
            // set.
            return collected;
        }
        finally
        {
            ClearColliders(count);
            _seenTargets.Clear();
        }
    }

    private static bool IsBleedingHostile(Player player, Character target)
    {
        return target != null && target != player && !target.IsDead() && !target.IsPlayer() &&
            !target.IsTamed() && BaseAI.IsEnemy(player, target);
    }

    /// <summary>
    /// Ids stay positive. On overflow the counter restarts at 1.
    /// </summary>
    private long NextExecutionId()
    {
        var next = Interlocked.Increment(ref _nextExecutionId);
        if (next > 0L) return next;
        Interlocked.Exchange(ref _nextExecutionId, 1L);
        return 1L;
    }
    private void ClearColliders(int count)
    {
        for (var index = Mathf.Min(count, _colliders.Length) - 1; index >= 0; index--) _colliders[index] = null;
    }
}
