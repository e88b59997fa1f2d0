/*
 * Runs the player's fletching action. TryExecute starts a three-second channel as a coroutine on
 * the plugin, or cancels one that is already running. Each frame, the channel advances its state
 * with whether the player can continue and reports progress to the reticle bar. On completion, it
 * first tries to convert wood in the player's own inventory. Failing that, it picks the nearest
 * allowed container within 10 units that can convert and asks that container's owner by RPC. The
 * local cooldown is armed on success, or as soon as the request is sent.
 */
using System;
using System.Collections;
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;
internal sealed class BowFletchingRuntime : IDisposable
{
    private readonly SwordPlayerSession _session;
    private readonly BowFletchingChannel _state = new BowFletchingChannel(BowFletchingRules.ChannelSeconds);
    private float _availableAt;
    private Coroutine _channel;
    /// <summary>
    /// The weapon held when the channel starts. Switching weapons ends the channel through
    /// CanContinue.
    /// </summary>
    private ItemDrop.ItemData _weapon;

    internal bool IsChanneling => _state.Active;
    internal float Progress => _state.Progress(Time.timeAsDouble);
    internal BowFletchingRuntime(SwordPlayerSession session) { _session = session; }
    internal float CooldownTotal => (float)BowMasteryRules.Cooldown(0d, _session.WeaponMastery.Rank(WeaponMasteryKind.Bows), 0d);
    internal float Remaining => Mathf.Max(0f, _availableAt - Time.time);
    /// <summary>
    /// Ready repeats TryExecute's rank and cooldown checks, and also requires that no channel is
    /// running.
    /// </summary>
    internal bool Ready => !IsChanneling && Remaining <= 0f && _session.WeaponMastery.Rank(WeaponMasteryKind.Bows) >= 1;

    internal bool TryExecute(out string reason)
    {
        reason = "bow_fletching_unavailable";
        // Calling again while channeling cancels the channel and still reports success, so the
        // action works as a toggle.
        if (IsChanneling)
        {
            Dispose();
            return true;
        }
        Player player = _session.Player;
        if (_session.WeaponMastery.Rank(WeaponMasteryKind.Bows) < 1)
        {
            reason = "bow_fletching_locked";
            return false;
        }
        if (Remaining > 0f)
        {
            reason = "bow_fletching_cooldown";
            return false;
        }
        if (player == null || !player.IsOwner() || player.IsDead() || player.IsTeleporting())
        {
            return false;
        }
        if (MTSwordPlugin.Current == null || player.InAttack() || player.IsStaggering())
        {
            return false;
        }
        // The state begins before the coroutine starts, so IsChanneling is already true when this
        // method returns.
        _state.Begin(Time.timeAsDouble);
        _weapon = player.GetCurrentWeapon();
        _channel = MTSwordPlugin.Current.StartCoroutine(Channel());
        return true;
    }

    public void Dispose()
    {
        if (_channel != null && MTSwordPlugin.Current != null)
        {
            MTSwordPlugin.Current.StopCoroutine(_channel);
        }
        _channel = null;
        _state.Cancel();
    }

    /// <summary>
    /// Stricter than the start checks: swimming also ends the channel, as do death, teleporting,
    /// staggering, attacking, switching weapons or losing ownership.
    /// </summary>
    private bool CanContinue(Player player) => player != null && player.IsOwner() && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming() && !player.InAttack() && player.GetCurrentWeapon() == _weapon;

    private IEnumerator Channel()
    {
        // The first wait skips the frame in which the action was triggered.
        yield return null;
        bool completed = false;
        while (_state.Active)
        {
            // completed keeps Advance's result from the final pass, the one on which the state
            // stopped being active.
            completed = _state.Advance(Time.timeAsDouble, CanContinue(_session.Player));
            if (_state.Active)
            {
                ChannelReticleBar.Report(Progress, ChannelReticleBar.Wind);
                yield return null;
            }
        }
        _channel = null;
        // An interrupted channel shows nothing. Only a completed channel that then fails shows its
        // reason.
        if (completed && !Complete(out string reason))
        {
            _session.Player.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Weapons.Localization.Tr.Get(reason));
        }
    }

    private bool Complete(out string reason)
    {
        reason = "bow_fletching_unavailable";
        Player player = _session.Player;
        // Rank is read again here, so a rank change during the channel decides the arrow count.
        int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
        if (BowFletchingInventory.TryConvert(player.GetInventory(), rank))
        {
            _availableAt = Time.time + CooldownTotal;
            int count = BowFletchingRules.ArrowCount(rank);
            BowFletchingVisual.Show(player.transform.position + Vector3.up, count);
            player.Message(MessageHud.MessageType.TopLeft, string.Format(PRIRONOR.Weapons.Localization.Tr.Get("bow_fletching_inventory_done"), count));
            return true;
        }

        Container best = null;
        // Starting at 100 limits the search to 10 units, squared. Each accepted container lowers
        // the bound, so the nearest qualifying container wins.
        float bestSq = 100f;
        // Wards are gathered once and shared by every access check in the loop.
        PrivateArea[] wards = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
        foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            float distanceSq = (container.transform.position - player.transform.position).sqrMagnitude;
            // The cheap distance test runs first, so the inventory and access checks run only for
            // containers within the current bound.
            if (distanceSq > bestSq || !BowFletchingInventory.CanConvert(container.GetInventory(), rank) || !BowFletchingAccess.Allowed(container, player.GetPlayerID(), wards))
            {
                continue;
            }
            best = container;
            bestSq = distanceSq;
        }
        if (best == null)
        {
            // The player's own inventory decides which message is shown: lack of space if it holds
            // wood, otherwise lack of wood.
            reason = BowFletchingInventory.HasWood(player.GetInventory()) ? "bow_fletching_space" : "bow_fletching_wood";
            return false;
        }
        ZNetView view = best.GetComponent<ZNetView>();
        // A valid live target arms cooldown even if the operator is predicted away.
        if (view == null || !view.IsValid())
        {
            return false;
        }
        // The chest's owner does the conversion. The outcome comes back through the chest
        // component's result RPC.
        view.InvokeRPC("MT_Sword_Fletching_v2", player.GetZDOID(), rank);
        _availableAt = Time.time + CooldownTotal;
        return true;
    }
}
