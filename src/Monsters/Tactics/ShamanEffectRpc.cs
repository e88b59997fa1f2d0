/*
 * Applies shaman powers to a creature on the peer that owns it, and rebuilds their effects from
 * replicated ZDO values on every peer. Send runs on the caster's owner: it reads the power kind
 * and aim point that the cast wrote into the caster's ZDO, then either calls Receive locally or
 * sends the RPC to the target's owner. Receive rechecks the caster, the timing window, duplicates,
 * range and line of sight before it writes end ticks into the target's ZDO. Restore then shows
 * ward visuals and, on the owner, re-adds status effects; OwnerChanged queues a Restore when
 * ownership moves.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Presentation;
using UnityEngine;
namespace PRIRONOR.Monsters.Tactics
{
    /// <summary>Owner-validated effect application. Every peer restores the ward visuals from replicated state.</summary>
    internal sealed class ShamanEffectRpc : MonoBehaviour
    {
        /// <summary>
        /// Awake registers this name and Send invokes it, so both sides must use the same name.
        /// </summary>
        const string Rpc = "MT_Monsters_ShamanEffect_v1";
        /// <summary>
        /// ZDO keys on the target. The end and ready values are MiniBossPowerMotor.Clock ticks, and
        /// BarkLeft is the ward capacity still left.
        /// </summary>
        internal const string BarkEnd = "PRIRONOR.Monsters.BarkEnd", BarkLeft="PRIRONOR.Monsters.BarkLeft", RootEnd="PRIRONOR.Monsters.RootEnd", RootReady="PRIRONOR.Monsters.RootReady";
        /// <summary>
        /// Maps a creature's ZDO to its live component so OwnerChanged can find it; OnDisable
        /// removes the entry.
        /// </summary>
        static readonly Dictionary<ZDO, ShamanEffectRpc> Bound = new Dictionary<ZDO, ShamanEffectRpc>();
        static readonly int Walls = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        /// <summary>
        /// Ring of the last 32 accepted casts, stored as caster id and start tick, which Receive
        /// uses to drop repeats. The 33rd acceptance overwrites the oldest slot.
        /// </summary>
        readonly ZDOID[] _sources = new ZDOID[32];
        readonly long[] _receipts = new long[32];
        int _receiptCursor; Character _self; ZNetView _view; ZDO _data;
        internal static void Attach(Character target)
        { if (target != null && target.GetComponent<ShamanEffectRpc>() == null) target.gameObject.AddComponent<ShamanEffectRpc>(); }
        void Awake()
        {
            // With no valid view, the component never registers the RPC and _data stays null.
            _self = GetComponent<Character>(); _view = GetComponent<ZNetView>(); if (_view == null || !_view.IsValid()) return;
            _view.Register<ZDOID, long, int, Vector3>(Rpc, Receive); _data = _view.GetZDO(); Bound[_data] = this; Restore();
        }
        /// <summary>
        /// Rebinds here because OnDisable removed the map entry.
        /// </summary>
        void OnEnable() { if (_view != null && _view.IsValid()) { _data = _view.GetZDO(); Bound[_data] = this; } Restore(); }
        void OnDisable() { CancelInvoke("Restore"); if (_data != null) Bound.Remove(_data); }
        void OnDestroy() { OnDisable(); }
        void Restore()
        {
            if (_self == null || _self.IsDead() || _view == null || !_view.IsValid()) return;
            ZDO data = _view.GetZDO(); long clock = MiniBossPowerMotor.Clock;
			if (data.GetLong(BarkEnd, 0L) > clock || data.GetLong(RootEnd, 0L) > clock)
				ShamanWardView.Refresh(_self);
            // Only the owner re-adds status effects, timed from the ticks left in the ZDO.
            if (_view.IsOwner()) ShamanStatusEffects.Restore(_self, data, clock);
        }
        internal static bool BarkActive(Character target)
        {
            ZNetView view = target.GetComponent<ZNetView>(); return view != null && view.IsValid() && view.GetZDO().GetLong(BarkEnd, 0L) > MiniBossPowerMotor.Clock && view.GetZDO().GetFloat(BarkLeft, 0f) > 0f;
        }
        /// <summary>
        /// Does nothing unless this peer owns the caster. The kind and point come from the caster's
        /// ZDO, not from the arguments.
        /// </summary>
        internal static void Send(Character target, Character caster, long started)
        {
            ShamanEffectRpc rpc = target.GetComponent<ShamanEffectRpc>(); ZNetView from = caster.GetComponent<ZNetView>();
            if (rpc == null || rpc._view == null || !rpc._view.IsValid() || from == null || !from.IsValid() || !from.IsOwner()) return;
            ZDO data = from.GetZDO(); int kind = data.GetInt(ShamanPowerMotor.KindKey);
            Vector3 point = data.GetVec3(ShamanPowerMotor.PointKey, caster.transform.position);
            // When the same peer owns the target, this skips the network and passes the caster's
            // owner as sender, so Receive's ownership check still applies.
            if (rpc._view.IsOwner()) rpc.Receive(from.GetZDO().GetOwner(), caster.GetZDOID(), started, kind, point);
            else rpc._view.InvokeRPC(Rpc, caster.GetZDOID(), started, kind, point);
        }
        void Receive(long sender, ZDOID casterId, long started, int kind, Vector3 point)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _self == null || _self.IsDead() || ZNetScene.instance == null) return;
            if (float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.z)) return;
            GameObject caster = ZNetScene.instance.FindInstance(casterId); Character source = caster != null ? caster.GetComponent<Character>() : null; ZNetView sourceView = caster != null ? caster.GetComponent<ZNetView>() : null;
            // The sender must own the caster's ZDO, and the caster must be a living, untamed
            // shaman prefab.
            if (source == null || source.IsDead() || source.IsTamed() || sourceView == null || !sourceView.IsValid() || sourceView.GetZDO().GetOwner() != sender || !ShamanPowerRules.IsShaman(Utils.GetPrefabName(caster))) return;
            ShamanPower power = (ShamanPower)kind; long clock = MiniBossPowerMotor.Clock;
            // Example: a bark started at tick s is accepted only from s plus 0.65 s to s plus 2.65
            // s, measured in ticks.
            if (!ShamanPowerRules.CanReceive(clock, started, power)) return;
            // Ignores a cast from the same caster whose start is no later than one already
            // recorded.
            for (int i = 0; i < _sources.Length; ++i) if (_sources[i] == casterId && _receipts[i] >= started) return;
            // 256 is 16 m squared. Any hit on the Walls layers between the two centers blocks the
            // effect.
            if ((source.transform.position - _self.transform.position).sqrMagnitude > 256f || Physics.Linecast(source.GetCenterPoint(), _self.GetCenterPoint(), Walls, QueryTriggerInteraction.Ignore)) return;
            ZDO data = _view.GetZDO();
            if (power == ShamanPower.Bark)
            {
                // The ward goes only to an untamed non-player of the caster's faction. Its center
                // must be within 2 m (4 squared) of the aim point, and it must have no active
                // ward.
                if (_self.IsPlayer() || _self.IsTamed() || _self.m_faction != source.m_faction || (_self.GetCenterPoint() - point).sqrMagnitude > 4f || BarkActive(_self)) return;
                // Example: 10 s becomes 100,000,000 ticks past now.
                data.Set(BarkLeft, ShamanPowerRules.BarkCapacity); data.Set(BarkEnd, clock + (long)(ShamanPowerRules.BarkSeconds * TimeSpan.TicksPerSecond));
            }
            else
            {
                Vector3 relative = _self.transform.position - point;
                // Roots need an enemy of the caster that is grounded, not dodge-invincible, inside
                // the root cylinder and past RootReady.
                if (!BaseAI.IsEnemy(source, _self) || _self.IsDodgeInvincible() || !_self.IsOnGround() || !ShamanPowerRules.InRoots(relative.x * relative.x + relative.z * relative.z, relative.y) || clock < data.GetLong(RootReady, 0L)) return;
                // Setting RootReady 8 s ahead means that after 2 s of roots, the target stays free
                // for 6 s before roots can land again.
                data.Set(RootEnd, clock + (long)(ShamanPowerRules.RootSeconds * TimeSpan.TicksPerSecond)); data.Set(RootReady, clock + 8L * TimeSpan.TicksPerSecond);
            }
            // Only accepted effects take a receipt slot.
            _sources[_receiptCursor] = casterId; _receipts[_receiptCursor] = started; _receiptCursor = (_receiptCursor + 1) % _sources.Length;
            Restore();
        }
        /// <summary>
        /// Defers Restore through Invoke, and skips this if one is already queued.
        /// </summary>
        internal static void OwnerChanged(ZDO data)
        { ShamanEffectRpc rpc; if (data != null && Bound.TryGetValue(data, out rpc) && rpc != null && rpc.isActiveAndEnabled && !rpc.IsInvoking("Restore")) rpc.Invoke("Restore", 0f); }
    }
}
