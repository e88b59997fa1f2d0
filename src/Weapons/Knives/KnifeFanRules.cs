/*
 * Holds the rules for the knife fan throw and the per-player state that applies them.
 * KnifeFanRules is pure: it checks availability in a fixed order and derives cost, damage scaling,
 * range, target slots and the timed follow-up budget. KnifeFanRuntime applies these rules to the
 * session's player. TryExecute checks availability, spends stamina, starts the cooldown only for
 * an opening throw, trains mastery, and builds and launches a KnifeFanVolley from the player's
 * aim. FinishLoad resets the throw counter and starts a full cooldown.
 */
using System;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives;

internal static class KnifeFanRules
{
    internal const string ActionId = "knife_fan";
    internal const int RequiredRank = 2;
    internal const float StaminaCost = 22f, FollowUpStaminaCost = 8f;
    internal const double CooldownSeconds = 12d;
    internal const int BladeCount = 5;
    /// <summary>
    /// 12 throws of 5 blades gives 60 daggers. A C# constant may refer to a constant declared
    /// later.
    /// </summary>
    internal const int TimedTotalDaggers = TimedThrows * BladeCount;
    internal const int TimedThrows = 12;
    internal const float ProjectileSpeed = 30f, MaximumFlightSeconds = 2f, BaseRange = 20f, HalfAngleDegrees = 25f;
    internal const float BaseDamageMultiplier = 0.6f, Knockback = 5f;

    internal static bool TimedBudgetSpent(int throws) => throws >= TimedThrows;
    /// <summary>
    /// Negative counts are treated as 0. After 3 throws, 60 - 15 leaves 45; at 12 or more throws
    /// the result floors at 0.
    /// </summary>
    internal static int TimedDaggersLeft(int throws) => Math.Max(0, TimedTotalDaggers - Math.Max(0, throws) * BladeCount);
    internal static float Cost(bool followUp) => followUp ? FollowUpStaminaCost : StaminaCost;

    internal static KnifeFanAvailability Evaluate(bool knifeEquipped, int rank, float stamina, double now, double availableAt) =>
        Evaluate(knifeEquipped, rank, stamina, now, availableAt, false);

    /// <summary>
    /// Checks run in priority order: wrong weapon, non-finite or negative inputs, rank below 2,
    /// cooldown (skipped for follow-ups), then stamina against 22, or 8 for a follow-up.
    /// </summary>
    internal static KnifeFanAvailability Evaluate(bool knifeEquipped, int rank, float stamina, double now, double availableAt, bool followUp)
    {
        if (!knifeEquipped) return KnifeFanAvailability.WrongWeapon;
        if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) || now < 0d || availableAt < 0d || rank < 0) return KnifeFanAvailability.InvalidState;
        if (rank < RequiredRank) return KnifeFanAvailability.NotLearned;
        if (!followUp && now < availableAt) return KnifeFanAvailability.Cooldown;
        return stamina < Cost(followUp) ? KnifeFanAvailability.InsufficientStamina : KnifeFanAvailability.Ready;
    }

    /// <summary>
    /// Counts ranks past the required rank after MasteryLadderRules.LegacyRank maps the rank,
    /// clamped to 0..5. This count drives the damage scaling.
    /// </summary>
    internal static int ExcessRank(int rank) => Math.Max(0, Math.Min(5, MasteryLadderRules.LegacyRank(rank,
        RequiredRank) - RequiredRank));
    /// <summary>
    /// Returns BaseRange, 20, for every rank.
    /// </summary>
    internal static float Range(int rank) => BaseRange;
    internal static float DamageMultiplier(int rank, float skillFactor) =>
        WeaponArtPowerRules.Scale(BaseDamageMultiplier, ExcessRank(rank), skillFactor);

    /// <summary>
    /// Compares squared distances to avoid a square root; 20 units squared is 400.
    /// </summary>
    internal static bool WithinRange(float squaredDistance) =>
        Finite(squaredDistance) && squaredDistance >= 0f && squaredDistance <= BaseRange * BaseRange;

    /// <summary>
    /// Spreads blades round-robin over at most 5 targets. With 2 enemies, blades 0..4 get slots 0,
    /// 1, 0, 1, 0. No enemies, or a negative blade, yields -1.
    /// </summary>
    internal static int TargetSlot(int blade, int enemies) => blade >= 0 && enemies > 0 ? blade % Math.Min(BladeCount, enemies) : -1;
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

internal sealed class KnifeFanRuntime
{
    private readonly Kernel.SwordPlayerSession _session;
    private double _availableAt;
    private int _throws;

    internal KnifeFanRuntime(Kernel.SwordPlayerSession session) => _session = session;

    internal bool TimedBudgetSpent => KnifeFanRules.TimedBudgetSpent(_throws);
    internal int TimedDaggersLeft => KnifeFanRules.TimedDaggersLeft(_throws);

    internal void FinishLoad()
    {
        _throws = 0;
        // Loading starts a full cooldown from the current time, adjusted by the knife talents.
        _availableAt = UnityEngine.Time.timeAsDouble + Talents.WeaponTalents.Cooldown(_session.Player,
            Skills.SkillType.Knives, KnifeFanRules.CooldownSeconds);
    }

    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - UnityEngine.Time.timeAsDouble));
    internal KnifeFanAvailability Availability => AvailabilityFor(false);

    private KnifeFanAvailability AvailabilityFor(bool followUp)
    {
        var player = _session.Player;
        // Only the local player may throw, and only while owned, alive, not teleporting and not
        // staggering.
        if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || player.IsStaggering()) return KnifeFanAvailability.InvalidState;
        return KnifeFanRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Knives,
            _session.WeaponMastery.Rank(WeaponMasteryKind.Knives), Talents.WeaponTalents.Available(player), UnityEngine.Time.timeAsDouble, _availableAt, followUp);
    }

    internal bool TryExecute(out KnifeFanAvailability result, bool followUp = false)
    {
        result = AvailabilityFor(followUp);
        if (result != KnifeFanAvailability.Ready) return false;
        var player = _session.Player; var weapon = player.GetCurrentWeapon();
        player.UseStamina(Talents.WeaponTalents.Cost(player, KnifeFanRules.Cost(followUp)));
        // Follow-ups leave the cooldown alone. An opening throw sets the counter to 1 and each
        // follow-up adds one, so TimedBudgetSpent becomes true after 12 throws in total.
        if (!followUp) _availableAt = UnityEngine.Time.timeAsDouble + Talents.WeaponTalents.Cooldown(_session.Player,
            Skills.SkillType.Knives, KnifeFanRules.CooldownSeconds);
        _throws = followUp ? _throws + 1 : 1;
        _session.TrainWeapon(WeaponMasteryKind.Knives, 3);
        var rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Knives);
        // Throws start 1.35 units above the player's position and 0.25 to the right. An aim of
        // nearly zero length falls back to the body's forward direction.
        var origin = player.transform.position + Vector3.up * 1.35f + player.transform.right * 0.25f;
        var aim = player.GetAimDir(origin);
        aim = aim.sqrMagnitude > 0.001f ? aim.normalized : player.transform.forward;
        var damage = weapon.GetDamage();
        damage.Modify(KnifeFanRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Knives)));
        var volley = new KnifeFanVolley(player, origin, aim, damage);
        var prefab = weapon.m_dropPrefab;
        // The hash of the weapon's drop prefab is passed to the thrown dagger visuals. Without a
        // prefab, the hash of KnifeFlint is used.
        var hash = prefab != null ? prefab.name.GetStableHashCode() : "KnifeFlint".GetStableHashCode();
        volley.Launch(hash);
        return true;
    }
}
