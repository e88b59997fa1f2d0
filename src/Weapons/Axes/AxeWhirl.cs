/*
 * Decides whether the axe whirl may run and, when it may, spends stamina, sets the next allowed
 * time, trains axe mastery and strikes each hostile character in a full circle around the player
 * once. AxeWhirlRules holds the constants and a pure check on plain numbers, and AxeWhirlRuntime
 * puts the live player checks in front of it. TryExecute reads Availability first, so nothing is
 * charged unless it reports Ready. The effect goes through AxeWhirlVfxRpc, which draws at once on
 * this peer and routes feet, range and pulse to the others. The Game.Start patch registers the
 * handler, and receivers skip their own copy and any range outside the allowed bounds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using static Skills;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes;

/// <summary>
/// Holds no game state, so availability can be judged from plain values. Range and damage grow with
/// mastery through the shared axe rules, keyed on the required rank.
/// </summary>
internal static class AxeWhirlRules
{
    internal const string ActionId = "axe_whirl";
    internal const int RequiredRank = 2;
    internal const float StaminaCost = 28f;
    internal const double CooldownSeconds = 0d;
    internal const float BaseRange = 3.5f;
    internal const float BaseDamageMultiplier = 1.2f;
    internal const float Knockback = 15f;
    internal const float Stagger = 1.5f;

    /// <summary>
    /// Check order sets the reported reason: weapon, rank, state, cooldown, then stamina.
    /// </summary>
    internal static AxeWhirlAvailability Evaluate(bool axeEquipped, int masteryRank, float stamina, double now, double availableAt)
    {
        if (!axeEquipped) return AxeWhirlAvailability.WrongWeapon;
        if (masteryRank < RequiredRank) return AxeWhirlAvailability.NotLearned;
        // A NaN time would make every later comparison false and hide a cooldown, so non-finite
        // times are caught before the cooldown test.
        if (!IsFinite(now) || !IsFinite(availableAt)) return AxeWhirlAvailability.InvalidState;
        if (now < availableAt) return AxeWhirlAvailability.Cooldown;
        // At 27.9 stamina against the cost of 28 the result is InsufficientStamina. A NaN or
        // infinite stamina gives the same reason, not InvalidState.
        if (!IsFinite(stamina) || stamina < StaminaCost) return AxeWhirlAvailability.InsufficientStamina;
        return AxeWhirlAvailability.Ready;
    }

    internal static float Range(int masteryRank) => AxeArtRules.Range(BaseRange, masteryRank, RequiredRank);
    internal static float DamageMultiplier(int masteryRank, float skillFactor) =>
        AxeArtRules.Damage(BaseDamageMultiplier, masteryRank, RequiredRank, skillFactor);

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
/// One full turn of the axe: every hostile within reach around the player is struck once and
/// starts bleeding.
/// </summary>
internal sealed class AxeWhirlRuntime : IDisposable
{
    private readonly SwordPlayerSession _session;
    /// <summary>
    /// Holds the instance ids struck during one TryExecute. It is cleared before and after the
    /// loop, so a character listed twice in the query is hit once and no ids carry over between
    /// uses.
    /// </summary>
    private readonly HashSet<int> _hitTargets = new();
    private double _availableAt;
    private bool _disposed;

    internal AxeWhirlRuntime(SwordPlayerSession session) => _session = session;
    /// <summary>
    /// A next-use time already in the past gives zero here, not a negative remainder.
    /// </summary>
    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

    internal AxeWhirlAvailability Availability
    {
        get
        {
            var player = _session.Player;
            // Only the local, owning, living player who is neither teleporting nor staggering may
            // whirl. Any other state, and any call after Dispose, reports InvalidState before the
            // rule checks run.
            if (_disposed || player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() ||
                player.IsTeleporting() || player.IsStaggering()) return AxeWhirlAvailability.InvalidState;
            return AxeWhirlRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType == SkillType.Axes,
                _session.WeaponMastery.Rank(WeaponMasteryKind.Axes), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt);
        }
    }

    internal bool TryExecute(out AxeWhirlAvailability result)
    {
        result = Availability;
        if (result != AxeWhirlAvailability.Ready) return false;
        var player = _session.Player;
        // Stamina and the next-use time are spent before any target is tested, so they are used up
        // even when nothing is in reach.
        player.UseStamina(WeaponTalents.Cost(player, AxeWhirlRules.StaminaCost));
        _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(player, SkillType.Axes, AxeWhirlRules.CooldownSeconds);
        // Training comes before the rank is read. If it raises the rank, this same whirl already
        // uses the new range and damage.
        _session.TrainWeapon(WeaponMasteryKind.Axes, AxeWhirlRules.RequiredRank);
        var rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Axes);
        var range = AxeWhirlRules.Range(rank);
        var feet = player.transform.position;
        HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(player);
        AxeWhirlVfxRpc.Broadcast(feet, range, 0);
        // Damage is read once from the held weapon and scaled once. Each hit gets its own clone,
        // so changes made to one target's hit do not carry into the next.
        var damage = player.GetCurrentWeapon().GetDamage();
        damage.Modify(AxeWhirlRules.DamageMultiplier(rank, player.GetSkillFactor(SkillType.Axes)));
        // Distances are measured from 1.1 m above the feet. With the ±2.5 m height limit, a
        // target's centre counts from 1.4 m below the feet up to 3.6 m above them.
        var center = feet + Vector3.up * 1.1f;
        List<Character> all = SwordQuery.All;
        _hitTargets.Clear();
        for (var i = 0; i < all.Count; i++)
        {
            var target = all[i];
            if (!WeaponArtExecution.Hostile(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;
            var delta = target.GetCenterPoint() - center;
            var flat = new Vector3(delta.x, 0f, delta.z);
            // The target's radius is added so that the body's edge counts. With range 3.5 and
            // radius 0.5, a flat distance up to 4 hits, compared as squares (16) so no square root
            // is needed.
            var reach = range + target.GetRadius();
            // The turn covers the full circle; height is capped at 2.5 m as for the cleave.
            if (flat.sqrMagnitude > reach * reach || Mathf.Abs(delta.y) > 2.5f) continue;
            // A target almost at the centre (flat distance under 0.1 m) is pushed along the
            // player's facing, because normalizing a near-zero vector gives no usable direction.
            // The bleed level comes from the scaled physical damage.
            var hit = new HitData { m_damage = damage.Clone(), m_point = target.GetCenterPoint(),
                m_dir = flat.sqrMagnitude > 0.01f ? flat.normalized : player.transform.forward,
                m_skill = SkillType.Axes, m_pushForce = AxeWhirlRules.Knockback, m_staggerMultiplier = AxeWhirlRules.Stagger,
                m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash,
                m_skillLevel = AxeArtRules.BleedLevel(damage.GetTotalPhysicalDamage()) };
            hit.SetAttacker(player);
            WeaponTalents.Hit(target, hit);
            target.Damage(hit);
            // The sweep stops as soon as the player loses ownership or dies during the loop, and
            // any remaining targets go unhit.
            if (!player.IsOwner() || player.IsDead()) break;
        }
        _hitTargets.Clear();
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
        _hitTargets.Clear();
    }
}

internal static class AxeWhirlVfxRpc
{
    /// <summary>
    /// This is the routed RPC key. Sender and receiver must agree on it and on the Vector3, float,
    /// int argument order.
    /// </summary>
    private const string RpcName = "MT_Sword_AxeWhirlVfx_v1";
    /// <summary>
    /// Remembers the router that holds the handler. Registration then happens once per router and
    /// again whenever a new router instance replaces it.
    /// </summary>
    private static ZRoutedRpc _registeredRouter;

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || ReferenceEquals(router, _registeredRouter)) return;
        router.Register<Vector3, float, int>(RpcName, OnVfx);
        _registeredRouter = router;
    }

    /// <summary>
    /// Plays at once on this peer and sends the same turn to every other one.
    /// </summary>
    internal static void Broadcast(Vector3 feet, float range, int pulse)
    {
        // The local copy plays even when no router exists, as in offline play. The RPC is sent
        // only when one does.
        MTSwordPlugin.Current?.AxeWhirlVisual?.Show(feet, range, pulse);
        if (ZRoutedRpc.instance == null) return;
        // Registering here as well covers a router created after Game.Start. A second call for the
        // same router returns at once.
        Register();
        SwordProfiler.CountRpc();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, feet, range, pulse);
    }

    private static void OnVfx(long sender, Vector3 feet, float range, int pulse)
    {
        // The sender already played its own copy; ranges outside (0, 20] are dropped.
        if (ZNet.instance != null && sender == ZNet.GetUID()) return;
        if (range <= 0f || range > 20f) return;
        MTSwordPlugin.Current?.AxeWhirlVisual?.Show(feet, range, pulse);
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class AxeWhirlVfxRegistrationPatch
{
    /// <summary>
    /// Runs after Game.Start so the handler is in place once the game session begins.
    /// </summary>
    private static void Postfix() => AxeWhirlVfxRpc.Register();
}

internal sealed class AxeWhirlVisual : MonoBehaviour
{
    /// <summary>
    /// Respects the slash-effects setting. The pulse value is passed through to the look unchanged.
    /// </summary>
    internal void Show(Vector3 feet, float range, int pulse)
    {
        if (!SwordPresentationConfig.SlashEffects) return;
        WeaponArtLooks.AxeWhirl(feet, range, pulse);
    }

    internal void Hide() => StopAllCoroutines();
}
