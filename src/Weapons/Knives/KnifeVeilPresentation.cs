/*
 * Keeps a timed concealment veil on characters, storing each one's record in its ZDO under string
 * keys that only the ZDO owner writes. A player's status effect starts the record through
 * KnifeVeilNetwork.Begin, and KnifeVeilGroup.Cast sends it by RPC to nearby followers or the
 * ridden mount, whose owners check it with KnifeVeilGroupRules before Apply writes it. Cancel
 * records a cancelled generation on the caster and sends tombstones, and Remaining on every peer
 * rereads the caster's cast and cancel keys, so a stale copy reads as zero. A routed RPC and ZDO
 * patches make peers Refresh, and the remaining patches silence, hide and empower veiled
 * characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives;

/// <summary>
/// Apply, remove and present validated veil records. All mutable presence state lives on the
/// object's persistent ZDO; a peer simulates only the expiry of a value it already accepted.
/// </summary>
internal sealed class KnifeVeilActor : MonoBehaviour
{
    /// <summary>
    /// Unity null checks apply, so a destroyed body or one with no registered actor yields null.
    /// </summary>
    internal static KnifeVeilActor Of(Character? body)
        => body != null && Actors.TryGetValue(body, out var value) ? value : null;

    /// <summary>
    /// Until and Generation hold network time in milliseconds, since Begin derives them from
    /// GetTimeSeconds times 1000. CastKey and CastUntilKey hold the caster's last shared record,
    /// and CancelledKey holds the highest cancelled cast generation.
    /// </summary>
    internal const string UntilKey = "MT.Weapons.KnifeVeil.Until";
    internal const string OriginKey = "MT.Weapons.KnifeVeil.Origin";
    internal const string GenerationKey = "MT.Weapons.KnifeVeil.Generation";
    internal const string KindKey = "MT.Weapons.KnifeVeil.Kind";
    internal const string LeaderKey = "MT.Weapons.KnifeVeil.Leader";
    internal const string CastKey = "MT.Weapons.KnifeVeil.CastGeneration";
    internal const string CastUntilKey = "MT.Weapons.KnifeVeil.CastUntil";
    internal const string CancelledKey = "MT.Weapons.KnifeVeil.Cancelled";
    /// <summary>
    /// Actors serves Of. Records lets the ZDO patches find the actor to refresh. OnDisable removes
    /// an entry only while it still points at this instance.
    /// </summary>
    private static readonly Dictionary<Character, KnifeVeilActor> Actors = [];
    private static readonly Dictionary<ZDO, KnifeVeilActor> Records = [];
    internal Character Body = null!;
    internal ZNetView View = null!;
    internal ZDO? Data;
    internal ZDOID Origin;
    internal long Generation;
    internal long Until;
    internal long Leader;
    internal int Kind;
    /// <summary>
    /// ZDOIDs of the characters sent the last cast, so that Cancel can send them tombstones.
    /// </summary>
    internal readonly List<ZDOID> Recipients = [];
    private Tameable? _tame;
    /// <summary>
    /// Set while RestoreEffect adds the status effect, making any Refresh reached during that call
    /// return without re-entering it.
    /// </summary>
    private bool _restoring;
    private bool _registered;
    private bool _stopped;
    private bool _damageSubscribed;
    /// <summary>
    /// The Until value last passed to the visual, so Present reattaches only when Until changes.
    /// </summary>
    private long _presentedUntil;

    /// <summary>
    /// Called from the Character Awake postfix. The ContainsKey check stops a second component on
    /// the same body.
    /// </summary>
    internal static void Attach(Character body)
    {
        if (body != null && !Actors.ContainsKey(body)) body.gameObject.AddComponent<KnifeVeilActor>();
    }

    private void Awake()
    {
        Body = GetComponent<Character>();
        View = GetComponent<ZNetView>();
        _tame = GetComponent<Tameable>();
        // Read once here. If the view is not valid yet, Data stays null and the actor never
        // registers a record or refreshes.
        Data = View != null && View.IsValid() ? View.GetZDO() : null;
        if (Body != null)
        {
            Actors[Body] = this;
            KnifeVeilPerception.Register(Body);
        }

        if (Data != null)
        {
            Records[Data] = this;
            RegisterEndpoint();
        }
    }

    private void Start() => Refresh(true);

    private void OnEnable()
    {
        _stopped = false;
        if (Body != null)
        {
            Actors[Body] = this;
            KnifeVeilPerception.Register(Body);
            // OnEnable can run after a disable, so the flag keeps a single damage handler.
            if (!_damageSubscribed)
            {
                Body.m_onDamaged += ConfirmedDamage;
                _damageSubscribed = true;
            }
        }

        if (Data != null)
        {
            Records[Data] = this;
            RegisterEndpoint();
            Refresh();
        }
    }

    private void RegisterEndpoint()
    {
        // Registers at most once per enable; OnDisable resets the flag after unregistering.
        if (_registered || View == null || !View.IsValid()) return;
        View.Register<ZPackage>(KnifeVeilGroup.RequestRpc, Receive);
        _registered = true;
    }

    private void OnDisable()
    {
        // OnDestroy calls OnDisable, so this makes the second pass a no-op until OnEnable clears
        // the flag.
        if (_stopped) return;
        _stopped = true;
        if (_registered && View != null)
        {
            View.Unregister(KnifeVeilGroup.RequestRpc);
            _registered = false;
        }

        // Only the owner may write the ZDO. A caster cancels its shared cast, and any owned veil
        // is cleared.
        if (View != null && View.IsValid() && View.IsOwner())
        {
            if (Body is Player caster) KnifeVeilGroup.Cancel(caster);
            Clear(Origin, Generation);
        }

        PhantomVeilVisual.Release(Body);
        if (_damageSubscribed && Body != null)
        {
            Body.m_onDamaged -= ConfirmedDamage;
            _damageSubscribed = false;
        }

        // Another component may have replaced this mapping, so it is removed only when it still
        // names this instance.
        if (Body is not null && Actors.TryGetValue(Body, out var actor) && actor == this)
        {
            Actors.Remove(Body);
            KnifeVeilPerception.Remove(Body);
        }
        if (Data is not null && Records.TryGetValue(Data, out var record) && record == this) Records.Remove(Data);
    }

    private void ConfirmedDamage(float damage, Character attacker)
    {
        // A saddle veil ends on its owner when positive damage comes from a visible enemy. Hits
        // from hidden attackers or non-enemies leave it running.
        if (Kind != KnifeVeilGroup.KindSaddle || damage <= 0f || attacker == null || !View.IsOwner() || Remaining <= 0f ||
            ActorConcealment.IsHidden(attacker) || !BaseAI.IsEnemy(Body, attacker)) return;
        Clear(Origin, Generation);
    }

    private void OnDestroy() => OnDisable();

    internal static void Received(ZDO? value)
    {
        if (value is not null && Records.TryGetValue(value, out var actor)) actor.Refresh();
    }

    /// <summary>
    /// Seconds left, or 0 when the body is dead or not networked. A caster record depends only on
    /// time. Any other record needs the origin ZDO loaded, with no cancellation at or after this
    /// generation and no newer cast. For example, with Generation 5000, an origin CancelledKey of
    /// 5000 or a CastKey of 6000 gives 0.
    /// </summary>
    internal float Remaining
    {
        get
        {
            if (Body == null || Body.IsDead() || Data == null || View == null || !View.IsValid() || ZNet.instance == null) return 0f;
            var value = KnifeVeilRules.Remaining(Until, ZNet.instance.GetTimeSeconds(), KnifeVeilGroupRules.MaximumSeconds);
            if (value <= 0f || Kind == KnifeVeilGroup.KindCaster) return value;
            var origin = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(Origin) : null;
            if (origin is null || origin.GetLong(CancelledKey) >= Generation ||
                origin.GetLong(CastKey) > Generation) return 0f;
            // When the cast is the same generation, the caster's CastUntil must equal this copy's
            // Until, or the copy is treated as superseded.
            if (origin.GetLong(CastKey) == Generation && origin.GetLong(CastUntilKey) != Until) return 0f;
            // A saddle record also needs a valid rider whose ZDO user equals the origin's UserID.
            // A group record needs the body to still follow Leader.
            return Kind == KnifeVeilGroup.KindSaddle ?
                _tame != null && _tame.m_saddle != null && _tame.m_saddle.HaveValidUser() && Data.GetLong(ZDOVars.s_user) == Origin.UserID ? value : 0f :
                KnifeVeilGroup.Follows(Body, Leader) ? value : 0f;
        }
    }

    internal void Refresh(bool fresh = false)
    {
        if (_restoring || Data == null || View == null || !View.IsValid()) return;
        var generation = Data.GetLong(GenerationKey);
        // A stored generation older than the cached one is an outdated copy and is ignored.
        if (generation < Generation) return;
        Origin = Data.GetZDOID(OriginKey);
        Generation = generation;
        Until = Data.GetLong(UntilKey);
        Kind = Data.GetInt(KindKey);
        Leader = Data.GetLong(LeaderKey);
        // On Start, an owned player without the effect cancels any stored record and zeroes its
        // until, so a reloaded player does not keep a veil with no effect behind it.
        if (fresh && View.IsOwner() && Body is Player && !Body.GetSEMan().HaveStatusEffect(KnifeVeilEffect.Hash))
        {
            Data.Set(CancelledKey, Math.Max(Generation, Data.GetLong(CastKey)));
            Data.Set(CastUntilKey, 0L);
            Data.Set(UntilKey, 0L);
            Until = 0L;
        }
        var left = Remaining;
        // A recipient owner with time left but no effect gets the effect back, lasting for the
        // remaining time.
        if (View.IsOwner() && Kind != KnifeVeilGroup.KindCaster && left > 0f && !Body.GetSEMan().HaveStatusEffect(KnifeVeilEffect.Hash)) RestoreEffect(left);
        Present(left);
    }

    private void RestoreEffect(float left)
    {
        _restoring = true;
        try
        {
            var effect = Body.GetSEMan().AddStatusEffect(KnifeVeilEffect.Hash);
            // The ttl matches the veil's remaining seconds, so the effect and the veil end
            // together.
            if (effect != null) effect.m_ttl = left;
        }
        finally { _restoring = false; }
    }

    internal void Present(float left)
    {
        // A zero reset lets a later record with the same Until attach the visual again.
        if (left <= 0f)
        {
            _presentedUntil = 0L;
            PhantomVeilVisual.Release(Body);
            return;
        }
        if (_presentedUntil == Until) return;
        _presentedUntil = Until;
        PhantomVeilVisual.Attach(Body, left);
    }

    internal void Apply(ZDOID origin, long generation, long until, long leader, int kind)
    {
        // The old effect is removed before the fields change, so a Clear from its Stop is checked
        // against the old origin and generation rather than the new record.
        Body.GetSEMan().RemoveStatusEffect(KnifeVeilEffect.Hash);
        Origin = origin;
        Generation = generation;
        Until = until;
        Leader = leader;
        Kind = kind;
        Write();
        var left = Remaining;
        // Caster records get their effect elsewhere, so only recipients receive one here.
        if (kind != KnifeVeilGroup.KindCaster && left > 0f) RestoreEffect(left);
        Present(left);
        KnifeVeilNetwork.Publish(this);
        KnifeVeilPerception.Concealed(Body);
    }

    internal void Clear(ZDOID origin, long generation, bool removeEffect = true)
    {
        // Only the owner clears, and only the record named by origin and generation that is still
        // live. A mismatched or already-expired record is left alone.
        if (Data == null || View == null || !View.IsValid() || !View.IsOwner() ||
            !KnifeVeilGroupRules.Matches(origin == Origin, generation, Generation) || Until <= 0L) return;
        Until = 0L;
        Write();
        // The effect's own Stop passes false, because that effect is already being removed.
        if (removeEffect) Body.GetSEMan().RemoveStatusEffect(KnifeVeilEffect.Hash);
        Present(0f);
        KnifeVeilNetwork.Publish(this);
    }

    /// <summary>
    /// Older generations are ignored, as is any live record other than the one named.
    /// </summary>
    internal void Tombstone(ZDOID origin, long generation)
    {
        if (generation < Generation || (Until > 0L && (origin != Origin || generation != Generation))) return;
        // For the current record, the tombstone clears it like a normal end.
        if (generation == Generation)
        {
            Clear(origin, generation);
            return;
        }
        // A newer generation with no live veil is stored as an expired group record. CanApply then
        // rejects a late request for this generation, because it needs a strictly greater one. For
        // example, Generation 6000 here makes a later request with generation 6000 fail.
        Origin = origin;
        Generation = generation;
        Until = 0L;
        Kind = KnifeVeilGroup.KindGroup;
        Write();
    }

    private void Write()
    {
        // Only the five record keys are written; the cast and cancel keys are set by
        // KnifeVeilGroup and Begin.
        Data.Set(OriginKey, Origin);
        Data.Set(GenerationKey, Generation);
        Data.Set(UntilKey, Until);
        Data.Set(LeaderKey, Leader);
        Data.Set(KindKey, Kind);
    }

    private void Receive(long sender, ZPackage package) => KnifeVeilGroup.Receive(this, sender, package);

    internal static void Shutdown()
    {
        // ToList copies the values first, because disabling an actor removes it from Actors during
        // the loop.
        foreach (var value in Actors.Values.ToList())
        {
            if (value != null)
            {
                value.enabled = false;
                Destroy(value);
            }
        }
        Actors.Clear();
        Records.Clear();
    }
}

/// <summary>
/// The status effect that backs a veil on the owning peer. Setup starts a new record for players
/// and remembers which origin and generation belong to this instance. Updates end it early once
/// that record has no time left, and Stop clears only that record. While it is on, incoming damage
/// to its owning player is doubled.
/// </summary>
internal sealed class KnifeVeilEffect : StatusEffect
{
    internal const string EffectName = "PRIRONOR.Weapons.KnifeVeil";
    internal static readonly int Hash = EffectName.GetStableHashCode();
    private KnifeVeilActor? _actor;
    private ZDOID _origin;
    private long _generation;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (character is Player player) KnifeVeilNetwork.Begin(player);
        _actor = KnifeVeilActor.Of(character);
        if (_actor != null)
        {
            _origin = _actor.Origin;
            _generation = _actor.Generation;
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // A tiny ttl makes the base effect expire on the next update once the record is gone.
        if (_actor == null || _actor.Remaining <= 0f) m_ttl = 0.0001f;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (m_character is Player && m_character.IsOwner() && hit != null) hit.m_damage.Modify(2f);
    }

    public override void Stop()
    {
        if (_actor != null) _actor.Clear(_origin, _generation, false);
        base.Stop();
    }
}

internal static class KnifeVeilGroup
{
    internal const string RequestRpc = "MT_Weapons_KnifeVeilGroup_v1";
    /// <summary>
    /// KindCaster, which is 0, also stands for "no link" in Cast.
    /// </summary>
    internal const int KindCaster = 0;
    internal const int KindGroup = 1;
    internal const int KindSaddle = 2;

    /// <summary>
    /// A leader of 0 never matches. The companion party decides when it knows a leader for the
    /// actor; otherwise the follower links decide.
    /// </summary>
    internal static bool Follows(Character? actor, long leader)
    {
        if (actor == null || leader == 0L) return false;
        if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out var party) && party.TryGetLeaderId(actor, out var value))
            return value == leader && party.IsFollowing(actor);
        return FollowerLinks.TryGetLeader(actor, out var linked, out var following) && following && linked == leader;
    }

    internal static bool Active(Player caster)
    {
        var actor = KnifeVeilActor.Of(caster);
        if (actor?.Data is null || ZNet.instance == null) return false;
        // A cast is active while its generation is newer than the last cancellation and its
        // CastUntil still has time left.
        return actor.Data.GetLong(KnifeVeilActor.CastKey) > actor.Data.GetLong(KnifeVeilActor.CancelledKey) &&
            KnifeVeilRules.Remaining(actor.Data.GetLong(KnifeVeilActor.CastUntilKey), ZNet.instance.GetTimeSeconds(), KnifeVeilGroupRules.MaximumSeconds) > 0f;
    }

    internal static void Cast(Player caster)
    {
        var actor = KnifeVeilActor.Of(caster);
        // A cast shares only a veil that is already running on the caster.
        if (actor == null || actor.Data == null || !actor.View.IsOwner() || actor.Remaining <= 0f) return;
        actor.Data.Set(KnifeVeilActor.CastKey, actor.Generation);
        actor.Data.Set(KnifeVeilActor.CastUntilKey, actor.Until);
        actor.Recipients.Clear();
        var mount = NativeMountControl.ControlledBy(caster);
        var candidates = PRIRONOR.Weapons.Runtime.SwordQuery.All;
        for (var index = 0; index < candidates.Count; index++)
        {
            var target = candidates[index];
            if (target == null || target == caster || target.IsPlayer() || target.IsDead()) continue;
            // Distances are compared squared: a radius of 12 gives 144, so a target at 13 units
            // (169) is skipped.
            if ((target.transform.position - caster.transform.position).sqrMagnitude > KnifeVeilGroupRules.Radius * KnifeVeilGroupRules.Radius) continue;
            // The mount ridden by the caster gets a saddle record, a follower of the caster gets a
            // group record, and anything else is skipped.
            var kind = target == mount && NativeMountControl.IsRider(target, caster) ? KindSaddle :
                Follows(target, caster.GetPlayerID()) ? KindGroup : 0;
            if (kind == KindCaster)
                continue;
            var recipient = KnifeVeilActor.Of(target);
            if (recipient == null) continue;
            actor.Recipients.Add(target.GetZDOID());
            Send(recipient, actor, false, kind, caster.GetPlayerID());
        }
    }

    internal static void Cancel(Player caster)
    {
        var actor = KnifeVeilActor.Of(caster);
        if (actor == null || actor.Data == null || actor.View == null || !actor.View.IsValid() || !actor.View.IsOwner()) return;
        // The cancelled generation is the last cast, not the caster's current record.
        var generation = actor.Data.GetLong(KnifeVeilActor.CastKey);
        if (generation <= 0L) return;
        actor.Data.Set(KnifeVeilActor.CancelledKey, generation);
        actor.Data.Set(KnifeVeilActor.CastUntilKey, 0L);
        for (var index = 0; index < actor.Recipients.Count; index++)
        {
            // Recipients that are no longer loaded are skipped; their copies read 0 through
            // Remaining, which checks CancelledKey on the caster.
            var value = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor.Recipients[index]) : null;
            var target = value != null ? KnifeVeilActor.Of(value.GetComponent<Character>()) : null;
            if (target != null) Send(target, actor, true, target.Kind, caster.GetPlayerID());
        }
        actor.Recipients.Clear();
    }

    private static void Send(KnifeVeilActor target, KnifeVeilActor source, bool cancel, int kind, long leader)
    {
        // The field order must match the reads in Receive.
        var package = new ZPackage();
        package.Write(cancel);
        package.Write(source.Body.GetZDOID());
        package.Write(cancel ? source.Data.GetLong(KnifeVeilActor.CastKey) : source.Generation);
        package.Write(source.Until);
        package.Write(leader);
        package.Write(kind);
        // For a locally owned target, the package is rewound and handled directly, with the
        // caster's owner id as the sender.
        if (target.View.IsOwner())
        {
            package.SetPos(0);
            Receive(target, source.Data.GetOwner(), package);
        }
        else target.View.InvokeRPC(RequestRpc, package);
    }

    internal static void Receive(KnifeVeilActor target, long sender, ZPackage packet)
    {
        // Packets larger than 96 bytes, and any handled on a non-owner, are rejected.
        if (target.View == null || !target.View.IsValid() || !target.View.IsOwner() || packet == null || packet.Size() > 96) return;
        bool cancel;
        ZDOID origin;
        long generation, until, caster;
        int kind;
        try
        {
            cancel = packet.ReadBool();
            origin = packet.ReadZDOID();
            generation = packet.ReadLong();
            until = packet.ReadLong();
            caster = packet.ReadLong();
            kind = packet.ReadInt();
        }
        catch (Exception ex) when (ex is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException) { return; }

        var value = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(origin) : null;
        var player = value != null ? value.GetComponent<Player>() : null;
        var casterView = player != null ? player.GetComponent<ZNetView>() : null;
        // The origin must resolve to a loaded player whose ZDO owner is the sender and whose
        // player id equals the claimed caster.
        var authorized = casterView != null && casterView.IsValid() && casterView.GetZDO().GetOwner() == sender && player.GetPlayerID() == caster;
        if (!authorized || generation <= 0L) return;
        if (cancel)
        {
            var same = target.Origin == origin && target.Generation == generation;
            var linked = Follows(target.Body, caster) || NativeMountControl.IsRider(target.Body, player);
            // A tombstone applies only when the caster's ZDO already records the cancellation at
            // or above this generation.
            if ((same || linked) && generation <= casterView.GetZDO().GetLong(KnifeVeilActor.CancelledKey))
                target.Tombstone(origin, generation);
            return;
        }
        // The relationship is rechecked by the target's owner rather than taken from the sender's
        // kind.
        var relationship = kind == KindGroup ? Follows(target.Body, caster) : kind == KindSaddle && NativeMountControl.IsRider(target.Body, player);
        if (!player.IsDead() && !target.Body.IsDead() &&
            casterView.GetZDO().GetLong(KnifeVeilActor.CancelledKey) < generation &&
            KnifeVeilGroupRules.CanApply(generation, target.Generation, until,
                ZNet.instance.GetTimeSeconds(), (target.Body.transform.position - player.transform.position).sqrMagnitude, authorized, relationship))
            target.Apply(origin, generation, until, caster, kind);
    }
}

internal static class KnifeVeilGroupRules
{
    internal const float Radius = 12f;
    internal const float MaximumSeconds = 22f;
    /// <summary>
    /// 22 s is 22000 ms, the longest span allowed between generation and until.
    /// </summary>
    private const long MaximumMilliseconds = (long)(MaximumSeconds * 1000f);

    /// <summary>
    /// For example, generation 100000, until 120000 and now 100.1 pass: the span of 20000 is within
    /// 22000, 100 is at most 100.35, and time remains. A generation more than 0.25 s ahead of the
    /// local clock fails.
    /// </summary>
    internal static bool CanApply(long generation, long previousGeneration, long until, double nowSeconds,
        float distanceSquared, bool authorized, bool linked)
        => authorized && linked && WithinRadius(distanceSquared) &&
           previousGeneration >= 0L && generation > 0L && generation > previousGeneration &&
           until > generation && until - generation <= MaximumMilliseconds && Finite(nowSeconds) && nowSeconds >= 0d &&
           generation / 1000d <= nowSeconds + 0.25d &&
           KnifeVeilRules.Remaining(until, nowSeconds, MaximumSeconds) > 0f;

    internal static bool Matches(bool sameOrigin, long generation, long currentGeneration) =>
        sameOrigin && generation > 0L && generation == currentGeneration;

    internal static bool Eligible(bool alive, bool following, bool sameLeader, float distanceSquared) =>
        alive && following && sameLeader && WithinRadius(distanceSquared);

    /// <summary>
    /// NaN, infinite and negative distances fail.
    /// </summary>
    private static bool WithinRadius(float distanceSquared)
        => Finite(distanceSquared) && distanceSquared >= 0f && distanceSquared <= Radius * Radius;

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class KnifeVeilDeathPatch
{
    /// <summary>
    /// A dying owned player cancels its shared cast. Every character then clears its own record,
    /// which happens only on the owner.
    /// </summary>
    private static void Prefix(Character __instance)
    {
        if (__instance is Player player && player.IsOwner()) KnifeVeilGroup.Cancel(player);
        KnifeVeilNetwork.End(__instance);
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.SetSaddle))]
internal static class KnifeVeilSaddleGeometryPatch
{
    /// <summary>
    /// Changing the saddle changes the mount's geometry, so the veil visual is rebuilt.
    /// </summary>
    private static void Postfix(Tameable __instance) => PhantomVeilVisual.GeometryChanged(__instance.GetComponent<Character>());
}

[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
internal static class KnifeVeilJumpSoundPatch
{
    /// <summary>
    /// The jumping character is exposed as EffectActor only during Jump. The Finalizer restores the
    /// previous value even if Jump throws, so nested calls unwind correctly.
    /// </summary>
    private static void Prefix(Character __instance, out Character __state)
    {
        __state = KnifeVeilSilence.EffectActor;
        KnifeVeilSilence.EffectActor = __instance;
    }

    private static void Finalizer(Character __state) => KnifeVeilSilence.EffectActor = __state;
}

internal static class KnifeVeilNetwork
{
    private const string RpcName = "MT_Weapons_KnifeVeil";
    private static ZRoutedRpc? _router;

    /// <summary>
    /// The handler is registered again whenever the routed RPC instance changes, since _router
    /// records which instance already has it.
    /// </summary>
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
        _router = ZRoutedRpc.instance;
        _router.Register<ZDOID, long>(RpcName, OnState);
    }

    internal static float Remaining(Character actor)
        => KnifeVeilActor.Of(actor)?.Remaining ?? 0f;

    internal static void Begin(Player player)
    {
        var actor = KnifeVeilActor.Of(player);
        if (actor == null || actor.Data == null || !actor.View.IsOwner() || ZNet.instance == null) return;
        // The generation is strictly increasing even when the clock has not moved: at 100.0005 s
        // with previous 100000, it becomes 100001.
        var generation = Math.Max((long)(ZNet.instance.GetTimeSeconds() * 1000d), actor.Generation + 1L);
        // The base 20 s passes through WeaponTalents.Duration. Recipients reject spans over 22 s
        // in CanApply.
        var until = generation + (long)(WeaponTalents.Duration(player, 20f) * 1000d);
        actor.Origin = player.GetZDOID();
        actor.Generation = generation;
        actor.Until = until;
        actor.Kind = KnifeVeilGroup.KindCaster;
        actor.Leader = player.GetPlayerID();
        actor.Data.Set(KnifeVeilActor.OriginKey, actor.Origin);
        actor.Data.Set(KnifeVeilActor.GenerationKey, generation);
        actor.Data.Set(KnifeVeilActor.UntilKey, until);
        actor.Data.Set(KnifeVeilActor.KindKey, KnifeVeilGroup.KindCaster);
        actor.Present(actor.Remaining);
        Publish(actor);
        KnifeVeilPerception.Concealed(player);
    }

    internal static void SetDuration(Player player, float seconds)
    {
        var actor = KnifeVeilActor.Of(player);
        // Only durations in the range from just above 0 up to 22 s are accepted, and they are
        // measured from Generation rather than from now.
        if (actor?.Data is null || !actor.View.IsOwner() || seconds <= 0f || seconds > KnifeVeilGroupRules.MaximumSeconds) return;
        actor.Until = actor.Generation + (long)(seconds * 1000d);
        actor.Data.Set(KnifeVeilActor.UntilKey, actor.Until);
        actor.Present(actor.Remaining);
        Publish(actor);
    }

    internal static void End(Character actor)
    {
        var owned = KnifeVeilActor.Of(actor);
        if (owned != null) owned.Clear(owned.Origin, owned.Generation);
    }

    internal static void Publish(KnifeVeilActor actor)
    {
        // Register runs first, so the handler exists before the first send.
        Register();
        if (_router == null || actor.View == null || !actor.View.IsOwner()) return;
        PRIRONOR.Weapons.Runtime.SwordProfiler.CountRpc();
        _router.InvokeRoutedRPC(0L, RpcName, actor.Body.GetZDOID(), actor.Until);
    }

    private static void OnState(long sender, ZDOID id, long until)
    {
        var value = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var actor = value != null ? KnifeVeilActor.Of(value.GetComponent<Character>()) : null;
        // A receiver refreshes only when the sender owns the ZDO and its local copy already holds
        // this Until. Otherwise, the ZDO sync triggers Refresh through the Deserialize patch.
        if (actor?.View == null || !actor.View.IsValid() || sender != actor.Data.GetOwner() ||
            actor.Data.GetLong(KnifeVeilActor.UntilKey) != until) return;
        actor.Refresh();
    }
}

internal sealed class KnifeVeilConcealment : IActorConcealmentProvider
{
    /// <summary>
    /// A character counts as hidden while its record has time left, and revealing it clears the
    /// record.
    /// </summary>
    public bool IsHidden(Character actor) => KnifeVeilNetwork.Remaining(actor) > 0f;
    public void Reveal(Character actor) => KnifeVeilNetwork.End(actor);
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class KnifeVeilRegistrationPatch
{
    private static void Postfix() => KnifeVeilNetwork.Register();
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class KnifeVeilActorRegistrationPatch
{
    private static void Postfix(Character __instance) => KnifeVeilActor.Attach(__instance);
}

[HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
internal static class KnifeVeilStateReceivedPatch
{
    /// <summary>
    /// A new ZDO copy or a change of owner makes the matching actor reread its record.
    /// </summary>
    private static void Postfix(ZDO __instance) => KnifeVeilActor.Received(__instance);
}

[HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
internal static class KnifeVeilAuthorityChangedPatch
{
    private static void Postfix(ZDO __instance) => KnifeVeilActor.Received(__instance);
}

[HarmonyPatch(typeof(Player), "GetStealthFactor")]
internal static class KnifeVeilSightPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        // While veiled, the stealth factor is 0.
        if (KnifeVeilNetwork.Remaining(__instance) > 0f) __result = 0f;
    }
}

[HarmonyPatch(typeof(Character), "GetNoiseRange")]
internal static class KnifeVeilNoisePatch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        if (KnifeVeilNetwork.Remaining(__instance) > 0f) __result = 0f;
    }
}

[HarmonyPatch(typeof(EnemyHud), "TestShow")]
internal static class KnifeVeilNamePatch
{
    private static void Postfix(Character c, ref bool __result)
    {
        // Only names of other characters are hidden; the local player's own check is left
        // unchanged.
        if (__result && c != Player.m_localPlayer && KnifeVeilNetwork.Remaining(c) > 0f) __result = false;
    }
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class KnifeVeilAttackPatch
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Players always attack. An NPC attacks only if ActorConcealment allows it, and otherwise
        // the original call is skipped and reports that no attack started.
        if (__instance is Player || ActorConcealment.MayAutoAttack(__instance)) return true;
        // Cancel only this NPC's own automatic swing.
        __result = false;
        return false;
    }

    private static void Postfix(Humanoid __instance, bool __result)
    {
        if (!__result || !__instance.IsOwner()) return;
        // An owned NPC that starts an attack reveals itself.
        if (__instance is not Player player) { ActorConcealment.Reveal(__instance); return; }
        // An active veil is consumed by this attack.
        if (KnifeVeilNetwork.Remaining(player) > 0f) KnifeVeilAmbush.Arm();
        // Removing the effect runs its Stop, which clears the caster's record.
        player.GetSEMan()?.RemoveStatusEffect(KnifeVeilEffect.Hash);
    }
}

internal static class KnifeVeilAmbush
{
    private static double _until;
    /// <summary>
    /// The window lasts 0.8 s. Consume does not reset it, so every hit within the window qualifies.
    /// </summary>
    internal static void Arm() => _until = Time.timeAsDouble + 0.800000011920929d;
    internal static bool Consume() => !(Time.timeAsDouble > _until);
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class KnifeVeilAmbushPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        // Only the local player's positive-damage hits on non-players within the window qualify.
        if (hit == null || __instance == null || __instance.IsPlayer() || hit.GetAttacker() != Player.m_localPlayer ||
            hit.GetTotalDamage() <= 0f || !KnifeVeilAmbush.Consume())
            return;
        // The hit's damage is multiplied by 2.5 and its stagger by 2.
        hit.m_damage.Modify(2.5f);
        hit.m_staggerMultiplier *= 2f;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class KnifeVeilTeleportPatch
{
    private static void Postfix(Player __instance, bool __result)
    {
        // After a successful teleport, the owner cancels the shared cast and removes its own
        // effect.
        if (!__result || !__instance.IsOwner()) return;
        KnifeVeilGroup.Cancel(__instance);
        __instance.GetSEMan()?.RemoveStatusEffect(KnifeVeilEffect.Hash);
    }
}

[HarmonyPatch(typeof(Player), "OnDisable")]
internal static class KnifeVeilDisablePatch
{
    private static void Prefix(Player __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner())
        {
            KnifeVeilGroup.Cancel(__instance);
            __instance.GetSEMan()?.RemoveStatusEffect(KnifeVeilEffect.Hash);
        }
        // The visual is released on every peer, not only on the owner.
        PhantomVeilVisual.Release(__instance);
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
internal static class KnifeVeilEquipmentVisualPatch
{
    /// <summary>
    /// An equipment change alters the body's renderers, so the veil visual is updated.
    /// </summary>
    private static void Postfix(VisEquipment __instance) => PhantomVeilVisual.EquipmentChanged(__instance);
}
