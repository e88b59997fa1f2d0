/*
 * Activates bow focus for the local player. TryExecute checks Availability and adds the focus
 * status effect. Only if the effect is added does it spend stamina, set the talent-adjusted
 * duration and cooldown, train bow mastery and broadcast the aura. The cooldown is counted from
 * activation, so it runs alongside the effect. Dispose ends the animation speed and removes the
 * effect from a player this client owns.
 */
using System;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;
namespace PRIRONOR.Weapons.Bow;
internal sealed class BowFocusRuntime : IDisposable
{
    internal const string ActionId = "bow_focus";
    private readonly SwordPlayerSession _session;
    /// <summary>
    /// Time.timeAsDouble at which focus may be used again; it starts at 0, so focus is ready at
    /// once.
    /// </summary>
    private double _availableAt;
    private bool _disposed;
    internal BowFocusRuntime(SwordPlayerSession session) => _session = session;
    internal BowRetreatAvailability Availability
    {
        get
        {
            Player player = _session.Player;
            if (_disposed || !CanUseBow(player)) return BowRetreatAvailability.InvalidState;
            return BowFocusRules.Evaluate(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt);
        }
    }
    /// <summary>
    /// The rank-scaled 40 s base, adjusted by the bow talents through WeaponTalents.Cooldown.
    /// </summary>
    internal double CooldownTotal => WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Bows, BowFocusRules.Cooldown(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows)));
    internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

    internal bool TryExecute(out BowRetreatAvailability result)
    {
        result = Availability;
        if (_disposed || result != BowRetreatAvailability.Ready) return false;
        Player player = _session.Player;
        StatusEffect applied = player.GetSEMan()?.AddStatusEffect(BowFocusEffect.Hash, true);
        // The effect is added before stamina is spent, so a refused effect costs no stamina and
        // starts no cooldown.
        if (applied == null) { result = BowRetreatAvailability.InvalidState; return false; }
        player.UseStamina(WeaponTalents.Cost(player, BowFocusRules.StaminaCost));
        WeaponTalents.StatusDuration(player, BowFocusEffect.Hash, BowFocusRules.DurationSeconds);
        _availableAt = Time.timeAsDouble + CooldownTotal;
        _session.TrainWeapon(WeaponMasteryKind.Bows, 2);
        // The aura is broadcast with the same talent-adjusted duration that was applied to the
        // status effect.
        BowFocusVfxRpc.Broadcast(player, WeaponTalents.Duration(player, BowFocusRules.DurationSeconds));
        return true;
    }
    private static bool CanUseBow(Player player) => player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming() && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows;
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Player player = _session.Player;
        BowFocusAnimationSpeed.End(player);
        if (player != null && player.IsOwner()) player.GetSEMan()?.RemoveStatusEffect(BowFocusEffect.Hash, false);
    }
}
