/*
 * Client side of a held gravity grasp on another character, coordinated by messages with the peer
 * that owns the target. Begin picks the nearest character along the camera ray and sends Reserve.
 * A Reserved reply charges 35 mana as an entry cost plus up to 0.25 seconds of hold at 12 mana per
 * second, then sends Commit. An Active reply starts Holding. While holding, Tick lets the mouse
 * wheel change the hold distance and tops up prepaid time every 0.1 seconds with a Credit. Each
 * reply reports the seconds served and pushes a 2-second timeout forward. Rejected or Closed
 * replies refund the unserved time. The static Pending map, keyed by generation, routes replies to
 * their caster until Close removes the entry.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Resources;
using PRIRONOR.Foundation.Public.Input;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity;

internal sealed class GravityGraspCaster
{
    private enum Phase { Reserving, Committing, Holding, Closing, Closed }
    private static readonly Dictionary<long, GravityGraspCaster> Pending = new();
    /// <summary>
    /// A shared buffer of 64 hits. If it fills, hits may have been dropped, so Begin gives up
    /// rather than choose from an incomplete set.
    /// </summary>
    private static readonly RaycastHit[] Selection = new RaycastHit[64];
    private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle", "character", "character_net");
    private static long _serial;
    private readonly Player _player;
    private readonly Character _target;
    private readonly IManaResource _mana;
    private readonly int _rank;
    private readonly long _generation, _targetOwner;
    private readonly IDisposable _wheel;
    private readonly string _targetName;
    private Phase _phase;
    /// <summary>
    /// Seconds are prepaid (_paidSeconds) and reported as used (_served) by the owner. _next is the
    /// time of the next credit, and _deadline is the reply timeout. _labelDistance starts at -1 so
    /// the first UpdateLabel always builds the label.
    /// </summary>
    private float _distance = 6f, _paidSeconds, _served, _next, _deadline, _labelDistance = -1f;
    private bool _entryPaid, _practiced;
    private string _label;
    internal string Label => _label;
    internal bool Active => _phase is Phase.Reserving or Phase.Committing or Phase.Holding;
    internal bool Holding => _phase == Phase.Holding;
    internal float Distance => _distance;

    private GravityGraspCaster(Player player, Character target, IManaResource mana, int rank)
    {
        _player = player; _target = target; _mana = mana; _rank = rank;
        // Network time ticks plus an incrementing serial, so two grasps started on the same tick
        // still get distinct keys.
        _generation = (ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks) + ++_serial;
        // The owner is captured once. Reply ignores messages from any other sender.
        _targetOwner = target.GetComponent<ZNetView>().GetZDO().GetOwner();
        _targetName = global::Localization.instance != null ? global::Localization.instance.Localize(target.GetHoverName()) : target.GetHoverName();
        UpdateLabel();
        _deadline = Time.time + 2f;
        // The wheel claim at priority 80 only takes effect while Holding. It is disposed in both
        // Stop and Close.
        _wheel = MouseWheelClaims.Register(80, () => Holding);
        Pending.Add(_generation, this);
    }

    internal static GravityGraspCaster Begin(Player player, IManaResource mana, int rank)
    {
        // Needs 35 mana, the entry cost, and rank 3 or higher, but no mana is taken until the
        // owner replies Reserved.
        if (player == null || mana == null || mana.CurrentMana < 35f || rank < 3) return null;
        var eye = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
        // The range is extended by the eye-to-body distance, so a third-person camera offset does
        // not shorten the reach.
        int count = Physics.RaycastNonAlloc(eye.position, eye.forward, Selection, GravityGraspRules.Range(rank) + Vector3.Distance(eye.position, player.GetCenterPoint()), Mask, QueryTriggerInteraction.Ignore);
        if (count >= Selection.Length) return null;
        Character best = null; float bestDistance = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var hit = Selection[i];
            var character = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            // A nearer non-character hit sets best to null. Geometry in front of a character
            // therefore blocks it from being selected.
            if (character == player || hit.distance >= bestDistance) continue;
            bestDistance = hit.distance; best = character;
        }
        if (!GravityGraspAuthority.Eligible(player, best, rank)) return null;
        var caster = new GravityGraspCaster(player, best, mana, rank);
        caster.Send(GravityGraspOperation.Reserve);
        return caster;
    }

    /// <summary>
    /// Returns false once the grasp has ended. Only Holding does the distance, label and credit
    /// work.
    /// </summary>
    internal bool Tick()
    {
        if (!Active) return false;
        if (_player == null || _target == null || _player.IsDead() || _target.IsDead() || _player.IsTeleporting() || _player.IsStaggering() || !GravityGraspAuthority.Eligible(_player, _target, _rank) || Time.time > _deadline)
        { Stop(); return false; }
        if (_phase != Phase.Holding) return true;
        if (!MouseWheelClaims.IsClaimedAbove(80)) _distance = GravityGraspRules.Distance(_distance, Input.mouseScrollDelta.y, _rank);
        UpdateLabel();
        if (Time.time < _next) return true;
        _next = Time.time + .1f;
        float unserved = _paidSeconds - _served;
        // Tops up to 0.25 seconds ahead of served time, limited by the mana available. For
        // example, with 0.1 seconds unserved it buys 0.15 seconds for 1.8 mana.
        float add = Mathf.Min(Mathf.Max(0f, .25f - unserved), _mana.CurrentMana / 12f);
        if (add > .0001f && _mana.TryConsume(add * 12f)) _paidSeconds += add;
        // If no prepaid time remains, the grasp stops rather than send a credit.
        if (_paidSeconds - _served <= .0001f) { Stop(); return false; }
        Send(GravityGraspOperation.Credit);
        return true;
    }

    private void Send(GravityGraspOperation operation)
    {
        GravityGraspAuthority.Send(_player, _target, operation, _generation, _rank,
            _player != null ? (GameCamera.instance != null ? GameCamera.instance.transform.forward : _player.GetLookDir()) : Vector3.forward,
            _distance, _paidSeconds);
    }

    internal static void Reply(long sender, ZDOID target, long generation, GravityGraspReply reply, float served)
    {
        // Drops the reply unless it matches a pending generation, the same target and its recorded
        // owner, and carries a finite served value. That value must not fall below the last report
        // and must not exceed paid time plus 0.001.
        if (!Pending.TryGetValue(generation, out var caster) || caster._target == null || caster._target.GetZDOID() != target || sender != caster._targetOwner || !GravityGraspRules.Finite(served) || served < caster._served || served > caster._paidSeconds + .001f) return;
        caster.Receive(reply, served);
    }

    private void Receive(GravityGraspReply reply, float served)
    {
        // Any accepted reply counts as a sign of life and extends the 2-second deadline.
        float delta = served - _served; _served = served; _deadline = Time.time + 2f;
        if (_entryPaid && delta > 0f && _player == Player.m_localPlayer)
        {
            // Experience is 12 per newly served second, recorded only after the entry cost is paid
            // and only for the local player.
            MagicProgressionRuntime.RecordReserveExperience(_player, delta * 12f);
            if (!_practiced && MagicSpellCatalog.TryGet("presa_gravitatoria", out var grasp)) { _practiced = true; MagicProgressionRuntime.RecordUsefulCast(_player, grasp); }
        }
        if (reply == GravityGraspReply.Rejected || reply == GravityGraspReply.Closed)
        {
            if (_phase is Phase.Closed) return;
            // Unserved prepaid time is refunded at 12 mana per second. For example, with 1.0
            // seconds paid and 0.7 served, the refund is 3.6 mana.
            float refund = Mathf.Max(0f, _paidSeconds - served) * 12f;
            // The 35 entry cost comes back only when the owner rejects during Committing.
            if (reply == GravityGraspReply.Rejected && _entryPaid && _phase == Phase.Committing) refund += 35f;
            if (_player == Player.m_localPlayer) _mana.Restore(refund);
            Close(); return;
        }
        if (_phase is Phase.Closing or Phase.Closed) return;
        if (reply == GravityGraspReply.Reserved && _phase == Phase.Reserving)
        {
            if (!_mana.TryConsume(35f)) { Stop(); return; }
            _entryPaid = true; _phase = Phase.Committing;
            float initial = Mathf.Min(.25f, _mana.CurrentMana / 12f);
            // If the first slice of time cannot be paid, the entry cost is restored before
            // stopping.
            if (initial <= 0f || !_mana.TryConsume(initial * 12f)) { _mana.Restore(35f); _entryPaid = false; Stop(); return; }
            _paidSeconds = initial;
            Send(GravityGraspOperation.Commit);
        }
        else if (reply == GravityGraspReply.Active && _phase == Phase.Committing)
        {
            _phase = Phase.Holding;
            if (MagicSpellCatalog.TryGet("presa_gravitatoria", out var grasp)) { CastFocus.Wear(_player, grasp); MagicProgressionRuntime.RecordReserveExperience(_player, 35f); }
        }
    }

    internal void Stop()
    {
        if (!Active) return;
        _phase = Phase.Closing; _wheel.Dispose(); Send(GravityGraspOperation.Stop);
        // Close runs after 2 seconds whether or not the owner answers, which releases the Pending
        // entry. A Closed or Rejected reply in the meantime refunds and closes sooner.
        MagicScheduler.After(2f, Close);
    }
    private void Close() { _phase = Phase.Closed; _wheel.Dispose(); Pending.Remove(_generation); }
    private void UpdateLabel()
    {
        // The label is rebuilt only when the distance changes, which avoids formatting it again on
        // every tick.
        if (_labelDistance == _distance) return;
        _labelDistance = _distance;
        _label = _targetName + "\n" + Tr.Format("gravity_grasp_live", _distance);
    }
}
