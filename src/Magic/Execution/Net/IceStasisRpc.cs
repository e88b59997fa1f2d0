/*
 * Runs three networked spell effects, each applied by the peer that owns the affected object, with
 * senders checked against ZDO ownership. Ice stasis sends a nonce-tagged request from the local
 * caster to the target's owner, which freezes the target, stores the end time in the target's ZDO,
 * broadcasts a visual and replies so the caster refunds or records progress. Mud and fire zones
 * are replicated to all peers through one routed RPC, and a fire hit inside a zone makes the
 * caster's owner broadcast a throttled smoke cloud. Transfusion sends damage pulses to the
 * target's owner, which applies native damage, measures health lost and returns a receipt the
 * caster turns into healing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Casting; using PRIRONOR.Magic.Definitions; using PRIRONOR.Magic.Execution.Spells; using PRIRONOR.Magic.Execution.SupportParity; using PRIRONOR.Magic.Execution.Vfx; using PRIRONOR.Magic.Execution.WorldParity; using PRIRONOR.Magic.Kernel; using PRIRONOR.Magic.Presentation.Vfx; using PRIRONOR.Magic.Progression; using PRIRONOR.Magic.Resources; using PRIRONOR.Magic.UI; using UnityEngine;
namespace PRIRONOR.Magic.Execution.Net;

/// <summary>
/// Lives on both caster and target objects: Send uses the target's component to deliver the request
/// and the caster's component to run the expiry coroutine and receive the reply.
/// </summary>
internal sealed class IceStasisRpc : MonoBehaviour
{
    private const string RequestRpc = "MT_Magic_IceStasisRequest_v1", ReplyRpc = "MT_Magic_IceStasisReply_v1", VisualRpc = "MT_Magic_IceStasisVisual_v1";
    /// <summary>
    /// Each nonce is the larger of the previous nonce plus one and the current UTC ticks, so nonces
    /// keep rising and a fresh session starts above earlier values; Receive rejects any nonce not
    /// above the last one seen from that caster.
    /// </summary>
    private static long _sequence;
    /// <summary>
    /// Pending requests keyed by nonce, capped at 8 by Send and removed by Reply, Expire or the
    /// caster's OnDestroy.
    /// </summary>
    private static readonly Dictionary<long, Pending> Requests = new Dictionary<long, Pending>();
    private static readonly int Walls = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
    /// <summary>
    /// _seen maps each caster to the highest nonce this target accepted, capped at 64 distinct
    /// casters.
    /// </summary>
    private Character _target; private ZNetView _view; private readonly Dictionary<ZDOID, long> _seen = new Dictionary<ZDOID, long>();
    /// <summary>
    /// Re-applies a stasis already stored in the ZDO, so an object loading mid-stasis shows it
    /// frozen.
    /// </summary>
    private void Awake() { _target = GetComponent<Character>(); _view = GetComponent<ZNetView>(); if (_view == null || !_view.IsValid()) return; _view.Register<ZDOID, long, int>(RequestRpc, Receive); _view.Register<long, bool>(ReplyRpc, Reply); _view.Register<long>(VisualRpc, Visual); var end = IceStasisState.ReadEnd(_view.GetZDO()); if (IceStasisRules.AcceptWindow(IceStasisState.Now, end)) IceStasisState.Begin(_target, end); }
    private void OnEnable() { if (_view == null || !_view.IsValid()) return; var end = IceStasisState.ReadEnd(_view.GetZDO()); if (IceStasisRules.AcceptWindow(IceStasisState.Now, end)) IceStasisState.Begin(_target, end); }
    /// <summary>
    /// Checked by the caster before sending and again by the target's owner with the rank the
    /// caster sent; range is compared squared, and rank must be 3 to 6.
    /// </summary>
    internal static bool Eligible(Player caster, Character target, int rank) => caster != null && target != null && caster.isActiveAndEnabled && target.isActiveAndEnabled && !caster.IsDead() && !caster.IsTeleporting() && !caster.IsStaggering() && !target.IsDead() && !target.IsPlayer() && !target.IsBoss() && !target.IsTamed() && rank >= 3 && rank <= 6 && SupportSpellTargets.IsEnemy(caster, target) && target.GetHeight() <= 4f && target.GetRadius() <= 2f && target.GetComponent<Rigidbody>() != null && !IceStasisState.Holds(target) && target.GetComponent<GravityGraspAuthority>()?.Reserved != true && target.GetComponent<GravityMotion>()?.IsActive != true && target.GetDamageModifiers(null).GetModifier(HitData.DamageType.Frost) != HitData.DamageModifier.Immune && (target.GetCenterPoint() - caster.GetCenterPoint()).sqrMagnitude <= IceStasisRules.Range(rank) * IceStasisRules.Range(rank) && !Physics.Linecast(caster.GetCenterPoint(), target.GetCenterPoint(), Walls, QueryTriggerInteraction.Ignore);
    /// <summary>
    /// Only the local player acting as its own owner may send. Pending stores the target's owner at
    /// send time so Reply can check who answered, plus the cost to refund: 60 times ManaCostFactor,
    /// with a factor of 0 or less treated as 1 (factor 0.5 gives 30).
    /// </summary>
    internal static bool Send(Player caster, Character target, MagicCastContext context) { if (caster == null || caster != Player.m_localPlayer || !caster.IsOwner() || !Eligible(caster, target, context.SchoolRank) || Requests.Count >= 8) return false; var view = target.GetComponent<IceStasisRpc>(); var ctrl = MTMagicPlugin.Current?.CastCtrl; var local = caster.GetComponent<IceStasisRpc>(); if (view?._view == null || !view._view.IsValid() || ctrl == null || local == null || !local.isActiveAndEnabled) return false; var nonce = _sequence = Math.Max(_sequence + 1, DateTime.UtcNow.Ticks); Requests.Add(nonce, new Pending { Owner = view._view.GetZDO().GetOwner(), Caster = caster, Mana = ctrl.Mana, Cost = 60f * (context.ManaCostFactor > 0 ? context.ManaCostFactor : 1f) }); view._view.InvokeRPC(RequestRpc, caster.GetZDOID(), nonce, context.SchoolRank); local.StartCoroutine(Expire(nonce)); return true; }
    /// <summary>
    /// After 10 real seconds without a reply the request is dropped with a failure message; no mana
    /// is restored on this path.
    /// </summary>
    private static IEnumerator Expire(long nonce) { yield return new WaitForSecondsRealtime(10f); if (Requests.TryGetValue(nonce, out var pending)) { Requests.Remove(nonce); if (pending.Caster != null && MagicSpellCatalog.TryGet("estasis_hielo", out var spell)) MagicAimIndicator.Failure(pending.Caster, spell, "ice_stasis_unconfirmed"); } }
    /// <summary>
    /// Only the target's owner acts, and the sender must own the caster's ZDO. The nonce is
    /// recorded before eligibility is checked, so a rejected nonce cannot be retried. The stamped
    /// end time is written to the ZDO, applied locally and broadcast so every peer starts the same
    /// stasis.
    /// </summary>
    private void Receive(long sender, ZDOID casterId, long nonce, int rank) { if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNetScene.instance == null) return; var instance = ZNetScene.instance.FindInstance(casterId); var caster = instance != null ? instance.GetComponent<Player>() : null; var view = instance != null ? instance.GetComponent<ZNetView>() : null; if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender || nonce <= 0) return; if (_seen.TryGetValue(casterId, out var seen) && nonce <= seen) return; if (!_seen.ContainsKey(casterId) && _seen.Count >= 64) { Respond(view, nonce, false); return; } _seen[casterId] = nonce; if (!Eligible(caster, _target, rank)) { Respond(view, nonce, false); return; } var end = IceStasisRules.EndTime(IceStasisState.Stamp(IceStasisState.Now + 30.0)); _view.GetZDO().Set(IceStasisState.EndKey, IceStasisState.Stamp(end)); IceStasisState.Begin(_target, end); _view.InvokeRPC(ZNetView.Everybody, VisualRpc, IceStasisState.Stamp(end)); Respond(view, nonce, true); }
    /// <summary>
    /// Replies to whichever peer currently owns the caster's ZDO.
    /// </summary>
    private static void Respond(ZNetView caster, long nonce, bool accepted) => caster.InvokeRPC(caster.GetZDO().GetOwner(), ReplyRpc, nonce, accepted);
    /// <summary>
    /// Handled on the caster's own component. A reply counts only if it comes from the peer that
    /// owned the target when the request was sent; otherwise the request is left for Expire.
    /// Rejection refunds the stored cost.
    /// </summary>
    private void Reply(long sender, long nonce, bool accepted) { if (_target != Player.m_localPlayer || !_view.IsOwner() || !Requests.TryGetValue(nonce, out var pending) || pending.Owner != sender || pending.Caster != _target) return; Requests.Remove(nonce); if (!accepted) { pending.Mana.Restore(pending.Cost); if (MagicSpellCatalog.TryGet("estasis_hielo", out var spell)) MagicAimIndicator.Failure(pending.Caster, spell, "magic_error_no_effect"); } else if (MagicSpellCatalog.TryGet("estasis_hielo", out var useful)) MagicProgressionRuntime.RecordUsefulCast(pending.Caster, useful); }
    /// <summary>
    /// A visual is trusted only from the current owner of this target's ZDO and only inside the
    /// accept window.
    /// </summary>
    private void Visual(long sender, long timestamp) { var end = IceStasisRules.EndTime(timestamp); if (_view != null && _view.IsValid() && _view.GetZDO().GetOwner() == sender && IceStasisRules.AcceptWindow(IceStasisState.Now, end)) IceStasisState.Begin(_target, end); }
    /// <summary>
    /// Removes every pending request by this player, one per pass, because removing while
    /// enumerating a dictionary throws; 0 marks "none found", which works because nonces are
    /// positive.
    /// </summary>
    private void OnDestroy() { if (_target is not Player) return; while (true) { long found = 0; foreach (var entry in Requests) if (entry.Value.Caster == _target) { found = entry.Key; break; } if (found == 0) break; Requests.Remove(found); } }
    private sealed class Pending { internal long Owner; internal float Cost; internal IManaResource Mana; internal Player Caster; }
}

/// <summary>
/// Keeps one list of mud zones on every peer; fire landing in a zone turns into smoke broadcast by
/// the zone owner's peer.
/// </summary>
internal static class MudFireInteractionRpc
{
    private const string Endpoint = "MT_Magic_MudFire_v1";
    private enum Operation { Add, Remove, Fire, Smoke }
    /// <summary>
    /// A zone is keyed by caster and Generation; NextTrigger throttles ignition on the owner's peer
    /// and NextReceipt throttles smoke on every peer.
    /// </summary>
    private sealed class Zone { internal ZDOID Caster; internal long Generation; internal Vector3 Center; internal float Radius, Until, NextTrigger, NextReceipt; }
    private static readonly List<Zone> Zones = new List<Zone>(16);
    /// <summary>
    /// _router remembers which routed RPC instance the handler was registered on.
    /// </summary>
    private static ZRoutedRpc _router; private static long _generation;

    internal static void Initialize()
    {
        // Registers again when ZRoutedRpc.instance changes, clearing zones and combat smoke left
        // from the previous instance.
        if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
        _router = ZRoutedRpc.instance; Zones.Clear(); SteamCloudZones.ClearCombat(); _router.Register<ZPackage>(Endpoint, Receive);
    }
    /// <summary>
    /// Toxic zones use radius 8 for 18 s, others radius 5 for 12 s; Handle accepts only these two
    /// pairs. The returned generation is what Remove needs.
    /// </summary>
    internal static long Add(Player caster, Vector3 center, bool toxic) { Initialize(); long id = ++_generation; Dispatch(Operation.Add, caster.GetZDOID(), id, center, toxic ? 8f : 5f, toxic ? 18f : 12f); return id; }
    internal static void Remove(ZDOID caster, long generation) => Dispatch(Operation.Remove, caster, generation, Vector3.zero);
    internal static void Fire(Character caster, Vector3 point)
    {
        if (caster == null || !caster.IsOwner() || caster.IsDead()) return; Initialize(); Prune();
        // Sends at most one Fire, and only if the point lies inside a zone this peer knows about.
        for (int i = 0; i < Zones.Count; i++) if ((Zones[i].Center - point).sqrMagnitude <= Zones[i].Radius * Zones[i].Radius) { Dispatch(Operation.Fire, caster.GetZDOID(), 0, point); return; }
    }
    private static void Dispatch(Operation operation, ZDOID caster, long generation, Vector3 point, float radius = 0, float duration = 0)
    {
        Initialize(); if (_router == null || ZDOMan.instance == null) return;
        var packet = new ZPackage(); packet.Write((int)operation); packet.Write(caster); packet.Write(generation); packet.Write(point); packet.Write(radius); packet.Write(duration);
        // Applies the operation locally under this peer's session id, then broadcasts to all
        // peers; Receive drops packets carrying its own session id, so the local copy is not
        // applied twice.
        Handle(ZDOMan.GetSessionID(), operation, caster, generation, point, radius, duration);
        _router.InvokeRoutedRPC(0, Endpoint, packet);
    }
    private static void Receive(long sender, ZPackage packet)
    {
        // Packets over 128 bytes are dropped.
        if (packet == null || packet.Size() > 128 || ZDOMan.instance != null && sender == ZDOMan.GetSessionID()) return;
        // A truncated or malformed packet throws while reading and is ignored.
        try { Handle(sender, (Operation)packet.ReadInt(), packet.ReadZDOID(), packet.ReadLong(), packet.ReadVector3(), packet.ReadSingle(), packet.ReadSingle()); } catch (Exception) { }
    }
    private static void Handle(long sender, Operation operation, ZDOID casterId, long generation, Vector3 point, float radius, float duration)
    {
        if (ZNetScene.instance == null || !Finite(point.x) || !Finite(point.y) || !Finite(point.z) || !Finite(radius) || !Finite(duration)) return;
        var owner = ZNetScene.instance.FindInstance(casterId); var caster = owner != null ? owner.GetComponent<Character>() : null; var view = owner != null ? owner.GetComponent<ZNetView>() : null;
        // The sender must own the caster's ZDO; for a local dispatch this holds when this peer
        // owns the caster.
        if (caster == null || view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
        Prune();
        if (operation == Operation.Fire)
        {
            // Fire must land within 100 m of a living caster (10000 is 100 squared).
            if (caster.IsDead() || (point - caster.transform.position).sqrMagnitude > 10000f) return;
            Ignite(point); return;
        }
        // Only player casters can add, remove or smoke zones.
        if (caster is not Player) return;
        var zone = Find(casterId, generation);
        // A new zone needs a positive generation not already listed, fewer than 64 zones, a valid
        // radius and duration pair and a center within 40 m of the caster.
        if (operation == Operation.Add) { if (!caster.IsDead() && generation > 0 && zone == null && Zones.Count < 64 && (radius == 5f || radius == 8f) && duration == (radius == 8f ? 18f : 12f) && (point - caster.transform.position).sqrMagnitude <= 40f * 40f) Zones.Add(new Zone { Caster = casterId, Generation = generation, Center = point, Radius = radius, Until = Time.time + duration }); }
        else if (operation == Operation.Remove) { if (zone != null) Zones.Remove(zone); }
        else if (operation == Operation.Smoke && zone != null && Time.time >= zone.NextReceipt && (point - zone.Center).sqrMagnitude <= zone.Radius * zone.Radius)
        { zone.NextReceipt = Time.time + 6f; SteamCloudZones.AddCombat(point, 3f, 4f, casterId); if (!ElementalVfxRpc.Headless) MagicParticles.Spawn(point + Vector3.up * 0.8f, new MagicParticles.Config { ColorA = new Color(.45f, .42f, .34f, .45f), ColorB = new Color(.62f, .59f, .50f, .25f), Radius = 3f, SizeMin = 1.5f, SizeMax = 2.8f, LifeMin = 2f, LifeMax = 4f, Duration = .1f, Burst = 28, SpeedMin = .1f, SpeedMax = .4f, Additive = false, Max = 32 }); }
    }
    /// <summary>
    /// Runs on every peer receiving Fire, but only the peer owning a zone's caster dispatches
    /// Smoke, so each zone yields one broadcast.
    /// </summary>
    private static void Ignite(Vector3 point)
    {
        for (int i = 0; i < Zones.Count; i++)
        {
            var zone = Zones[i]; var instance = ZNetScene.instance.FindInstance(zone.Caster); var view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsOwner() || !MagicInteractionRules.CanIgnite(Time.time, zone.Until, zone.NextTrigger, (point - zone.Center).sqrMagnitude, zone.Radius)) continue;
            zone.NextTrigger = Time.time + 6f; Dispatch(Operation.Smoke, zone.Caster, zone.Generation, point);
        }
    }
    private static Zone Find(ZDOID caster, long generation) { for (int i = 0; i < Zones.Count; i++) if (Zones[i].Caster == caster && Zones[i].Generation == generation) return Zones[i]; return null; }
    /// <summary>
    /// Expiry uses each peer's local Time.time, counted from when that peer added the zone.
    /// </summary>
    private static void Prune() { for (int i = Zones.Count - 1; i >= 0; i--) if (Time.time >= Zones[i].Until) Zones.RemoveAt(i); }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
/// A component on both caster and target: pulses go to the target's owner, which damages and
/// answers with a receipt that heals the caster.
/// </summary>
internal sealed class TransfusionDamageRpc : MonoBehaviour
{
    internal const string PulseRpc = "MT_Magic_TransfusionPulse_v1", ReceiptRpc = "MT_Magic_TransfusionReceipt_v1";
    /// <summary>
    /// Calls Character's private RPC_Damage directly so the pulse runs through the native damage
    /// path on the owner.
    /// </summary>
    private static readonly Action<Character, long, HitData> NativeDamage = AccessTools.MethodDelegate<Action<Character, long, HitData>>(AccessTools.Method(typeof(Character), "RPC_Damage"));
    /// <summary>
    /// Hits currently being applied; SetResolvedHealth adds the health each one removes.
    /// </summary>
    private static readonly Dictionary<HitData, float> TrackedHits = new Dictionary<HitData, float>();
    private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private struct Pending { internal ZDOID Target; internal long Owner; internal float Sent; }
    private sealed class Incoming { internal long Token; internal int Pulse; internal float Next; internal float Seen; internal ZDOID Caster; }
    /// <summary>
    /// _expires is network time in milliseconds after which pulses from this channel are refused.
    /// </summary>
    private Character _body; private ZNetView _view; private long _token, _expires;
    private static long _issuedToken;
    private float _power; private bool _active, _acceptReceipts;
    private SpellEffectRegistry.PracticeOnce _practice;
    private readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();
    private readonly Dictionary<long, Incoming> _incoming = new Dictionary<long, Incoming>();
    private readonly List<long> _expiredSenders = new List<long>();

    private void Awake() { _body = GetComponent<Character>(); _view = GetComponent<ZNetView>(); if (_view == null || !_view.IsValid()) return; _view.Register<ZPackage>(PulseRpc, ReceivePulse); _view.Register<ZPackage>(ReceiptRpc, ReceiveReceipt); }
    internal static TransfusionDamageRpc Endpoint(Character body) => body == null ? null : body.GetComponent<TransfusionDamageRpc>() ?? body.gameObject.AddComponent<TransfusionDamageRpc>();
    /// <summary>
    /// Starts a new channel: a fresh token, expiry 6 s ahead (network time 100.0 s gives 106000)
    /// and an empty pending set.
    /// </summary>
    internal long Begin(float power, MagicSpellDefinition spell) { _issuedToken = Math.Max(_issuedToken + 1, DateTime.UtcNow.Ticks); _token = _issuedToken; _expires = ZNet.instance != null ? (long)((ZNet.instance.GetTimeSeconds() + 6.0) * 1000.0) : 0L; _practice = new SpellEffectRegistry.PracticeOnce(_body as Player, spell); _power = power; _active = true; _acceptReceipts = true; _pending.Clear(); return _token; }
    /// <summary>
    /// A stale token is ignored. A completed end still accepts receipts for pulses in flight; an
    /// aborted one drops them.
    /// </summary>
    internal void End(long token, bool completed) { if (_token != token) return; _active = false; if (!completed) { _acceptReceipts = false; _pending.Clear(); } }
    internal bool Send(Character target, long token, int pulse)
    {
        // Each pulse number can be pending only once per channel.
        if (!_active || token != _token || !Eligible(_body as Player, target, 15f) || _pending.ContainsKey(pulse)) return false;
        var view = Endpoint(target); if (view == null || view._view == null || !view._view.IsValid()) return false;
        // The target's owner is recorded so ReceiveReceipt can check who answered.
        _pending[pulse] = new Pending { Target = target.GetZDOID(), Owner = target.GetOwner(), Sent = Time.time };
        var p = new ZPackage(); p.Write(_body.GetZDOID()); p.Write(token); p.Write(pulse); p.Write(_power); p.Write(_expires);
        // When this peer owns the target, the package is rewound and handled directly instead of
        // sent.
        if (view._view.IsOwner()) { p.SetPos(0); view.ReceivePulse(_body.GetOwner(), p); } else view._view.InvokeRPC(PulseRpc, p); return true;
    }
    private void ReceivePulse(long sender, ZPackage packet)
    {
        // The fixed sizes 36 and 28 match the fields written by Send and by the receipt below.
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNetScene.instance == null || ZNet.instance == null || packet == null || packet.Size() != 36) return;
        var casterId = packet.ReadZDOID(); long token = packet.ReadLong(); int pulse = packet.ReadInt(); float power = packet.ReadSingle(); double expires = packet.ReadLong() / 1000.0 - ZNet.instance.GetTimeSeconds();
        // The pulse is refused once the channel expired or when its expiry is more than 6.1 s
        // ahead.
        if (expires <= 0.0 || expires > 6.1) return;
        var instance = ZNetScene.instance.FindInstance(casterId); var caster = instance != null ? instance.GetComponent<Player>() : null;
        // The target's owner re-checks that the sender owns the caster, that the caster is
        // eligible and that it has line of sight.
        if (caster == null || caster.GetOwner() != sender || !Eligible(caster, _body, 15f) || !Visible(caster, _body)) return;
        if (!LifeTransferRules.FinitePositive(power) || power > LifeTransferRules.MaximumDrainPower + 0.001f || pulse < 1 || pulse > 4 || token <= 0) return;
        PurgeIncoming();
        // Pulse ordering state is kept per sending peer.
        if (!_incoming.TryGetValue(sender, out var incoming)) { incoming = new Incoming(); _incoming.Add(sender, incoming); }
        if (!LifeTransferRules.AcceptPulse(incoming.Token, incoming.Pulse, incoming.Next, token, pulse, Time.time)) return;
        incoming.Token = token;
        incoming.Pulse = pulse;
        // Passed to AcceptPulse as the earliest time for this sender's next pulse.
        incoming.Next = Time.time + .8f;
        incoming.Seen = Time.time;
        incoming.Caster = casterId;
        // Blunt damage is 24 times power; power 1.5 deals 36 before armor and resistances.
        var hit = new HitData(); hit.m_damage.m_blunt = 24f * power; hit.m_point = _body.GetCenterPoint(); hit.m_dir = (_body.transform.position - caster.transform.position).normalized; hit.m_dodgeable = true; hit.m_blockable = true; hit.m_skill = Skills.SkillType.BloodMagic; hit.SetAttacker(caster);
        PRIRONOR.Foundation.Public.Combat.BasicAttackClassification.MarkDerived(hit, token + pulse);
        TrackedHits.Add(hit, 0f);
        float lost;
        // The finally block removes the entry even if native damage throws.
        try { NativeDamage.Invoke(_body, sender, hit); lost = TrackedHits[hit]; }
        finally { TrackedHits.Remove(hit); }
        var receipt = new ZPackage(); receipt.Write(token); receipt.Write(pulse); receipt.Write(_body.GetZDOID()); receipt.Write(lost);
        var responder = Endpoint(caster); if (responder == null || responder._view == null || !responder._view.IsValid()) return;
        // The receipt goes to the sender, or straight to the caster's component when this peer
        // also owns it.
        if (responder._view.IsOwner()) { receipt.SetPos(0); responder.ReceiveReceipt(_view.GetZDO().GetOwner(), receipt); } else responder._view.InvokeRPC(sender, ReceiptRpc, receipt);
    }
    private void ReceiveReceipt(long sender, ZPackage packet)
    {
        // Receipts stop after an aborted End or OnDisable.
        if (!_acceptReceipts || _body == null || _body.IsDead() || _body.IsTeleporting() || !_view.IsOwner() || packet == null || packet.Size() != 28) return;
        long token = packet.ReadLong(); int pulse = packet.ReadInt(); var target = packet.ReadZDOID(); float lost = packet.ReadSingle();
        // A receipt must match the current token, a pending pulse with the same target and owner,
        // arrive within 2 s and carry a finite non-negative loss.
        if (token != _token || !_pending.TryGetValue(pulse, out var entry) || entry.Target != target || entry.Owner != sender || Time.time - entry.Sent > 2f || lost < 0f || float.IsNaN(lost) || float.IsInfinity(lost)) return;
        _pending.Remove(pulse);
        _practice?.Hit(lost > 0f);
        // Healing is computed from health lost, power and the caster's missing health.
        float healed = LifeTransferRules.Healing(lost, _power, _body.GetMaxHealth() - _body.GetHealth());
        if (healed <= 0f) return;
        _body.Heal(healed, true);
        LifeTetherView.Pulse(_body, true);
        MagicFx.Visual("vfx_Potion_health_medium", _body.GetCenterPoint(), .5f);
    }
    internal static bool Eligible(Player caster, Character target, float range)
    {
        // The caster needs a magic focus; distance is measured between transform positions.
        if (caster == null || target == null || caster == target || !MagicActionProvider.HasMagicFocus(caster) || caster.IsDead() || caster.IsTeleporting() || caster.IsStaggering() || caster.IsSwimming() || target.IsDead() || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(caster, target)) return false;
        return (caster.transform.position - target.transform.position).sqrMagnitude <= range * range;
    }
    internal static bool Visible(Player caster, Character target) => caster != null && target != null && !Physics.Linecast(caster.GetEyePoint(), target.GetCenterPoint(), SightMask, QueryTriggerInteraction.Ignore);
    /// <summary>
    /// Entries idle for 60 s or more are dropped only if their caster is gone or now owned by
    /// another peer; keys are collected first because a dictionary cannot change while enumerated.
    /// </summary>
    private void PurgeIncoming()
    {
        _expiredSenders.Clear();
        foreach (var entry in _incoming)
        {
            if (Time.time - entry.Value.Seen < 60f) continue;
            var instance = ZNetScene.instance.FindInstance(entry.Value.Caster); var caster = instance != null ? instance.GetComponent<Character>() : null;
            if (caster == null || caster.GetOwner() != entry.Key) _expiredSenders.Add(entry.Key);
        }
        for (int i = 0; i < _expiredSenders.Count; i++) _incoming.Remove(_expiredSenders[i]);
    }

    internal static void SetResolvedHealth(Character body, float health, HitData hit)
    {
        float before = Mathf.Max(0f, body.GetHealth());
        body.SetHealth(health);
        // Negative health counts as zero, so a drop from 50 to -10 adds 50.
        if (hit != null && TrackedHits.ContainsKey(hit)) TrackedHits[hit] += Mathf.Max(0f, before - Mathf.Max(0f, body.GetHealth()));
    }
    private void OnDisable() { _active = false; _acceptReceipts = false; _pending.Clear(); _incoming.Clear(); }
}
