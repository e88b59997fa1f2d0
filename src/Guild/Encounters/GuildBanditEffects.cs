/*
 * Applies bandit squad effects to characters: sand, net, heal, fury, harden, sprint, smoke and
 * warning. It stores each effect's expiry time in the character's ZDO, and Harmony hooks read
 * those stamps. A sender calls Send from the owner of its own view. The target's owner checks the
 * request in Receive, writes the end stamps and a receipt for that effect, then broadcasts a
 * visual cue that every peer handles in ReceiveCue. The static Bodies, Animations and Watched maps
 * let those static hooks find the component, and therefore the ZDO, for an engine object; Awake,
 * OnEnable, OnDisable and OnDestroy keep the maps current. Times are ZNet ticks, 10,000,000 per
 * second.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters;

public sealed class GuildBanditEffects : MonoBehaviour
{
    /// <summary>
    /// ZDO keys that hold expiry times in ticks. Sand and net both write ControlUntil, and
    /// ResistUntil is passed to CanControl when the next control effect arrives.
    /// </summary>
    private static readonly int ControlUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_control_until");
    private static readonly int ResistUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_resist_until");
    private static readonly int SandUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_sand_until");
    private static readonly int NetUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_net_until");
    private static readonly int FuryUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_fury_until");
    private static readonly int HardenUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_harden_until");
    private static readonly int SprintUntil = StringExtensionMethods.GetStableHashCode("mt_bandit_sprint_until");
    /// <summary>
    /// Receive indexes this array by the effect's integer value and rejects any value at or past
    /// its length, so only effect values 0 to 5 can be received.
    /// </summary>
    private static readonly int[] ReceiptKeys =
    {
        StringExtensionMethods.GetStableHashCode("mt_bandit_receipt_sand"),
        StringExtensionMethods.GetStableHashCode("mt_bandit_receipt_net"),
        StringExtensionMethods.GetStableHashCode("mt_bandit_receipt_heal"),
        StringExtensionMethods.GetStableHashCode("mt_bandit_receipt_fury"),
        StringExtensionMethods.GetStableHashCode("mt_bandit_receipt_harden"),
        StringExtensionMethods.GetStableHashCode("mt_bandit_receipt_sprint")
    };
    /// <summary>
    /// Map engine objects to their component so the static patch hooks can reach the owning network
    /// view; a lookup miss makes those hooks leave the game's values alone.
    /// </summary>
    private static readonly Dictionary<Character, GuildBanditEffects> Bodies = new Dictionary<Character, GuildBanditEffects>();
    private static readonly Dictionary<ZSyncAnimation, GuildBanditEffects> Animations = new Dictionary<ZSyncAnimation, GuildBanditEffects>();
    private static readonly Dictionary<ZDO, GuildBanditEffects> Watched = new Dictionary<ZDO, GuildBanditEffects>();
    /// <summary>
    /// Holds instances that received a smoke cue; VisibleThroughSmoke drops entries that are
    /// expired, disabled or destroyed.
    /// </summary>
    private static readonly List<GuildBanditEffects> Smoke = new List<GuildBanditEffects>(8);
    /// <summary>
    /// Reads SEMan's private m_character field so the SEMan hooks can find which character they act
    /// on.
    /// </summary>
    private static readonly AccessTools.FieldRef<SEMan, Character> SeCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    /// <summary>
    /// Cooldown stamps for a bandit healing or hardening itself; TrySurvivalCooldown sets them and
    /// CanPreserve checks them.
    /// </summary>
    private static readonly int MendReady = StringExtensionMethods.GetStableHashCode("mt_bandit_mend_ready");
    private static readonly int GuardReady = StringExtensionMethods.GetStableHashCode("mt_bandit_guard_ready");
    private const string Rpc = "MT.Guild.BanditEffect";
    private const string VisualRpc = "MT.Guild.BanditCue";

    private ZDO _zdo;
    private Character _body;
    private ZNetView _view;
    private ZSyncAnimation _animation;
    private long _smokeUntil;
    private Vector3 _smokePoint;
    private BanditGroundCue _cue;
    /// <summary>
    /// Adds the ground cue only once, and only where a real graphics device exists, so batch-mode
    /// servers never get one.
    /// </summary>
    internal void PrepareVisual()
    {
        if (_cue == null
            && !Application.isBatchMode
            && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            _cue = gameObject.AddComponent<BanditGroundCue>();
    }
    /// <summary>
    /// Current network time in ticks. Before ZNet exists it is 0, and then any stored stamp above 0
    /// counts as active.
    /// </summary>
    private static long Clock => ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;

    /// <summary>
    /// Registers only when the character has a valid network view; without one the component stays
    /// inert and every lookup for this body misses. Both RPCs are registered here so any peer can
    /// address this object.
    /// </summary>
    private void Awake()
    {
        _body = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        _animation = GetComponent<ZSyncAnimation>();
        if (_body == null || _view == null || !_view.IsValid())
            return;
        Bodies[_body] = this;
        _zdo = _view.GetZDO();
        Watched[_zdo] = this;
        if (_animation != null)
            Animations[_animation] = this;
        _view.Register<ZDOID, int, long, Vector3, int>(Rpc, Receive);
        _view.Register<Vector3, int>(VisualRpc, ReceiveCue);
        GuildBanditStatusPresentation.Refresh(_body);
    }

    /// <summary>
    /// Restores the map entries that OnDisable removed. On the first enable after Awake these
    /// writes only repeat what Awake did.
    /// </summary>
    private void OnEnable()
    {
        if (_body != null)
        {
            Bodies[_body] = this;
            GuildBanditStatusPresentation.Refresh(_body);
        }
        if (_animation != null)
            Animations[_animation] = this;
        if (_zdo != null)
            Watched[_zdo] = this;
    }
    /// <summary>
    /// Removes every map entry and cancels a pending refresh, so a disabled object stops getting
    /// effects through the static hooks.
    /// </summary>
    private void OnDisable()
    {
        Smoke.Remove(this);
        CancelInvoke("RefreshStatus");
        if (_body != null)
            Bodies.Remove(_body);
        if (_animation != null)
            Animations.Remove(_animation);
        if (_zdo != null)
            Watched.Remove(_zdo);
    }
    /// <summary>
    /// Queues at most one deferred RefreshStatus per object; if a refresh is already pending,
    /// nothing more is queued.
    /// </summary>
    internal static void RefreshStatusOnLifecycle(ZDO zdo)
    {
        GuildBanditEffects effects;
        if (zdo != null && Watched.TryGetValue(zdo, out effects) && effects != null && effects.isActiveAndEnabled && !effects.IsInvoking("RefreshStatus"))
            effects.Invoke("RefreshStatus", 0f);
    }
    private void RefreshStatus()
    {
        if (_body != null)
            GuildBanditStatusPresentation.Refresh(_body);
    }
    private void OnDestroy()
    {
        Smoke.Remove(this);
        CancelInvoke("RefreshStatus");
        if (_body != null)
            Bodies.Remove(_body);
        if (_animation != null)
            Animations.Remove(_animation);
        if (_zdo != null)
            Watched.Remove(_zdo);
    }

    /// <summary>
    /// True while the stored end stamp is later than the clock; an unknown body reads a stamp of 0.
    /// </summary>
    internal static bool ActiveFor(Character body, GuildBanditEffect effect)
    {
        return EndStamp(body, effect) > Clock;
    }

    /// <summary>
    /// Sand and net read their own stamps. Any other effect goes through Key, where everything
    /// except sprint, harden and fury falls back to the shared ControlUntil stamp.
    /// </summary>
    internal static long EndStamp(Character body, GuildBanditEffect effect)
    {
        GuildBanditEffects marker;
    
        if (body == null || !Bodies.TryGetValue(body, out marker) || marker._view == null || !marker._view.IsValid())
            return 0L;
        ZDO zdo = marker._view.GetZDO();
        int key = effect == GuildBanditEffect.Net ? NetUntil : effect == GuildBanditEffect.Sand ? SandUntil : Key(effect);
        return zdo.GetLong(key, 0L);
    }

    private static int Key(GuildBanditEffect effect)
    {
        return effect == GuildBanditEffect.Sprint ? SprintUntil : effect == GuildBanditEffect.Harden ? HardenUntil : effect == GuildBanditEffect.Fury ? FuryUntil : ControlUntil;
    }

    /// <summary>
    /// Runs only on the source's owner and only when the source carries a GuildBanditSquad. The
    /// last argument packs the role into the low 4 bits and the yaw in whole degrees above them;
    /// for example, role 2 facing 90 gives 2 | 1440 = 1442. When started is left at 0, the current
    /// clock is used, so travel time counts from the send.
    /// </summary>
    internal static void Send(ZNetView source, Character target, GuildBanditEffect effect, long started = 0L, Vector3 point = default)
    {
        if (source == null || !source.IsOwner() || target == null || !Bodies.TryGetValue(target, out GuildBanditEffects marker))
            return;
        GuildBanditSquad squad = source.GetComponent<GuildBanditSquad>();
        if (squad == null)
            return;
        int facing = Mathf.RoundToInt(source.transform.eulerAngles.y) % 360;
        marker._view.InvokeRPC(Rpc, source.GetZDO().m_uid, (int)effect, started > 0L ? started : Clock, point,
            (int)squad.Role | facing << 4);
    }
    /// <summary>
    /// Only the owner of a valid view broadcasts, and the cue goes to every peer, including the
    /// sender.
    /// </summary>
    internal static void Cue(ZNetView source, Vector3 point, GuildBanditEffect effect)
    {
        if (source != null && source.IsValid() && source.IsOwner())
            source.InvokeRPC(ZNetView.Everybody, VisualRpc, point, (int)effect);
    }

    /// <summary>
    /// Returns null unless the object behind the ZDOID exists, has a valid view whose ZDO owner
    /// equals the RPC sender, and has a living body.
    /// </summary>
    private GuildBanditSquad Sender(long sender, ZDOID id)
    {
        GameObject sourceObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        GuildBanditSquad source = sourceObject != null ? sourceObject.GetComponent<GuildBanditSquad>() : null;
        return source == null || source.View == null || !source.View.IsValid() || source.View.GetZDO().GetOwner() != sender
            || source.Body == null || source.Body.IsDead() ? null : source;
    }

    /// <summary>
    /// Runs on the target's owner. The request is dropped unless the source resolves, the point is
    /// finite, the packed role equals the source's current role and is at most 6, and the facing
    /// lies in 0 to 359.
    /// </summary>
    private void Receive(long sender, ZDOID sourceId, int value, long started, Vector3 point, int role)
    {
        if (!isActiveAndEnabled || _view == null || !_view.IsValid() || !_view.IsOwner() || _body == null || _body.IsDead())
            return;
        GuildBanditSquad source = Sender(sender, sourceId);
        if (source == null
            || !GuildBanditSquadRules.Finite(point.x) || !GuildBanditSquadRules.Finite(point.y)
            || !GuildBanditSquadRules.Finite(point.z))
            return;
        int sourceRole = role & 15;
        int facing = role >> 4;
        if (sourceRole != (int)source.Role || sourceRole > 6 || facing < 0 || facing >= 360)
            return;
        // The cast comes before the range check, but the effect is only used once the check
        // passes.
        GuildBanditEffect effect = (GuildBanditEffect)value;
        if (value < 0 || value >= ReceiptKeys.Length)
            return;
        bool control = effect == GuildBanditEffect.Sand || effect == GuildBanditEffect.Net;
        // Control effects reach 8 m and support effects 14 m. A bandit acting on itself skips the
        // line-of-sight test.
        float maxDistance = control ? 8f : 14f;
        if ((source.transform.position - transform.position).sqrMagnitude > maxDistance * maxDistance)
            return;
        if (source.Body != _body
            && !BaseAI.CanSeeTarget(source.transform, source.Body.GetEyePoint(), maxDistance, 360f, true, true, _body))
            return;
        ZDO zdo = _view.GetZDO();
        long now = Clock;
        // Converts ticks to seconds; a request started 2 s ago gives travel 2.0. Up to 0.1 s of
        // negative travel is accepted, and anything older than 3 s is dropped.
        double travel = (now - started) / 1e7d;
        if (started <= 0L || travel < -0.1d || travel > 3d)
            return;
        // The receipt holds the start time of the newest accepted request for this effect, so a
        // repeat with the same or an earlier start is ignored.
        int receiptKey = ReceiptKeys[value];
        if (zdo.GetLong(receiptKey) >= started)
            return;
        if (control)
        {
            // Sand and net must come from a Trapper-role enemy, land 0.75 to 3 s after launch, and
            // hit within 1.5 m of the target (2.25 is 1.5 squared).
            if (sourceRole != (int)BanditSquadRole.Trapper
                || !BaseAI.IsEnemy(source.Body, _body) || travel < 0.75d || travel > 3d
                || (point - transform.position).sqrMagnitude > 2.25f
                || !_body.IsOnGround() || !GuildBanditSquadRules.CanControl(now,
                    zdo.GetLong(ResistUntil), _body.IsDodgeInvincible()))
                return;
            // Flat direction from source to target. The target blocks when it is blocking and
            // faces within 60 degrees of the source, because a dot product of 0.5 or more means an
            // angle of 60 degrees or less.
            Vector3 ray = transform.position - source.transform.position; ray.y = 0f;
            Vector3 forward = Quaternion.Euler(0f, facing, 0f) * Vector3.forward;
            bool netBlocks = _body.IsBlocking() && Vector3.Dot(transform.forward, -ray.normalized) >= 0.5f;
            if (effect == GuildBanditEffect.Sand && !GuildBanditSquadRules.CanSand(ray.sqrMagnitude, Vector3.Dot(forward, ray.normalized), netBlocks))
                return;
            // Sand holds for 1.5 s (15,000,000 ticks) and net for 2 s. Resistance then runs 8 s
            // past that, so 9.5 s after sand and 10 s after net.
            float duration = effect == GuildBanditEffect.Sand ? 1.5f : 2f;
            zdo.Set(ControlUntil, now + (long)(duration * 1e7f));
            if (effect == GuildBanditEffect.Sand)
                zdo.Set(SandUntil, now + (long)(duration * 1e7f));
            else
                zdo.Set(NetUntil, now + (long)(duration * 1e7f));
            // Sand also passes humanoid targets to NpcAttackControl.InterruptByControl.
            if (effect == GuildBanditEffect.Sand && _body is Humanoid humanoid)
                PRIRONOR.Foundation.Public.Npc.NpcAttackControl.InterruptByControl(humanoid);
            zdo.Set(ResistUntil, now + (long)((duration + 8f) * 1e7f));
        }
        else
        {
            // A bandit may heal or harden itself; every other support effect must come from a
            // Support ally onto a squad member.
            bool owned = source.Body == _body && (effect == GuildBanditEffect.Heal || effect == GuildBanditEffect.Harden);
            // && binds tighter than ||, so the Support role is required only when the effect is
            // not self-owned, while the not-enemy and squad-member checks always apply.
            if (!owned && sourceRole != (int)BanditSquadRole.Support
                || BaseAI.IsEnemy(source.Body, _body) || _body.GetComponent<GuildBanditSquad>() == null)
                return;
            // Self heal and harden go through CanPreserve and start their cooldown only when they
            // are allowed.
            if (owned && !TrySurvivalCooldown(zdo, effect, now))
                return;
            if (effect == GuildBanditEffect.Heal)
            {
                if (!GuildBanditSquadRules.CanHeal(_body.GetHealth(), _body.GetMaxHealth()))
                    return;
                _body.Heal(GuildBanditSquadRules.HealAmount(_body.GetMaxHealth()), true);
            }
            else if (effect == GuildBanditEffect.Fury || effect == GuildBanditEffect.Harden || effect == GuildBanditEffect.Sprint)
                zdo.Set(Key(effect), now + (long)((effect == GuildBanditEffect.Sprint ? 2.5f : 8f) * 1e7f));
            else
                return;
        }
        // Reached only when an effect was applied: the receipt is recorded, the status display is
        // refreshed and the cue is broadcast at the target's position.
        zdo.Set(receiptKey, started);
        GuildBanditStatusPresentation.Refresh(_body);
        Cue(_view, transform.position, effect);
    }

    /// <summary>
    /// Accepts a cue only from the owner of this object's ZDO and only within 15 m (225 is 15
    /// squared). Smoke is recorded before the batch-mode return, so VisibleThroughSmoke sees it on
    /// servers too.
    /// </summary>
    private void ReceiveCue(long sender, Vector3 point, int value)
    {
        if (_view == null || !_view.IsValid() || _view.GetZDO().GetOwner() != sender || ZNetScene.instance == null)
            return;
        if (!GuildBanditSquadRules.Finite(point.x) || !GuildBanditSquadRules.Finite(point.y)
            || !GuildBanditSquadRules.Finite(point.z))
            return;
        if ((point - transform.position).sqrMagnitude > 225f)
            return;
        GuildBanditEffect effect = (GuildBanditEffect)value;
        if (effect == GuildBanditEffect.Smoke)
        {
            // 30,000,000 ticks is 3 s of smoke from the time the cue is received.
            _smokeUntil = Clock + 30000000L;
            _smokePoint = point;
            if (!Smoke.Contains(this))
                Smoke.Add(this);
        }
        if (Application.isBatchMode)
            return;
        // When a ground cue exists, smoke and warning use it and stop there. Fury shows an 8 s cue
        // and still spawns a prefab effect. Every other case spawns a prefab copy that is
        // destroyed after 0.8 s for a warning or 3 s otherwise.
        if (effect == GuildBanditEffect.Smoke && _cue != null)
        {
            _cue.Smoke(point);
            return;
        }
        if (effect == GuildBanditEffect.Warning && _cue != null)
        {
            _cue.Show(point, 0.8f, false);
            return;
        }
        if (effect == GuildBanditEffect.Fury && _cue != null)
            _cue.Show(point, 8f, true);
        string prefab = effect == GuildBanditEffect.Smoke || effect == GuildBanditEffect.Sand ? "vfx_odin_despawn"
            : effect == GuildBanditEffect.Warning ? "vfx_Potion_stamina_medium"
            : effect == GuildBanditEffect.Heal ? "vfx_Potion_health_medium" : "vfx_Potion_stamina_medium";
        GameObject prefab_copy = ZNetScene.instance.GetPrefab(prefab);
        if (prefab_copy != null)
            UnityEngine.Object.Destroy(GuildBanditLocalVfx.Copy(prefab_copy, point),
                effect == GuildBanditEffect.Warning ? 0.8f : 3f);
    }

    /// <summary>
    /// True for a null, unknown or unregistered body; only an active sand stamp makes it false.
    /// </summary>
    internal static bool CanAttack(Humanoid body)
    {
        return body == null || !Bodies.TryGetValue(body, out GuildBanditEffects marker) || marker._view == null || !marker._view.IsValid()
            || marker._view.GetZDO().GetLong(SandUntil, 0L) <= Clock;
    }

    /// <summary>
    /// Acts only on the animation owner, only during an attack and only under fury, raising the
    /// speed by 25%; 1.0 becomes 1.25.
    /// </summary>
    internal static void AttackSpeed(ZSyncAnimation animation, ref float speed)
    {
        if (!Animations.TryGetValue(animation, out GuildBanditEffects marker) || marker._view == null
            || !marker._view.IsOwner() || !marker._body.InAttack() || !ActiveFor(marker._body, GuildBanditEffect.Fury))
            return;
        speed *= 1.25f;
    }

    /// <summary>
    /// Cuts blunt, slash and pierce damage by 30%, so 100 slash becomes 70; other damage types pass
    /// through unchanged.
    /// </summary>
    internal static void Harden(Character body, HitData hit)
    {
        if (!ActiveFor(body, GuildBanditEffect.Harden) || hit == null)
            return;
        float scale = 0.7f;
        hit.m_damage.m_blunt *= scale;
        hit.m_damage.m_slash *= scale;
        hit.m_damage.m_pierce *= scale;
    }

    /// <summary>
    /// Net or sand sets speed to 0 and skips sprint; otherwise sprint multiplies speed by 1.35, so
    /// 4 becomes 5.4.
    /// </summary>
    internal static void ModifySpeed(SEMan seman, ref float speed)
    {
        Character body = SeCharacter(seman);
        if (ActiveFor(body, GuildBanditEffect.Net) || ActiveFor(body, GuildBanditEffect.Sand))
        {
            speed = 0f;
            return;
        }
        if (ActiveFor(body, GuildBanditEffect.Sprint))
            speed *= 1.35f;
    }

    /// <summary>
    /// A jump vector of zero stops jumping while net or sand is active.
    /// </summary>
    internal static void BlockJump(SEMan seman, ref Vector3 jump)
    {
        Character body = SeCharacter(seman);
        if (ActiveFor(body, GuildBanditEffect.Net) || ActiveFor(body, GuildBanditEffect.Sand))
            jump = Vector3.zero;
    }

    /// <summary>
    /// Fury adds 20% to outgoing blunt, slash and pierce damage.
    /// </summary>
    internal static void ModifyAttack(SEMan seman, HitData hitData)
    {
        if (!ActiveFor(SeCharacter(seman), GuildBanditEffect.Fury))
            return;
        hitData.m_damage.m_blunt *= 1.2f;
        hitData.m_damage.m_slash *= 1.2f;
        hitData.m_damage.m_pierce *= 1.2f;
    }

    /// <summary>
    /// Sight fails when the segment from the AI to the target passes within 3 m of a live smoke
    /// point (9 is 3 squared). The projection is clamped to 0..1 so the nearest point stays on the
    /// segment; smoke beyond the target is measured from the target. The loop runs backwards so
    /// RemoveAt never skips an entry. A distance under 0.1 m returns visible before any division by
    /// the length.
    /// </summary>
    internal static bool VisibleThroughSmoke(BaseAI ai, Character target)
    {
        if (Smoke.Count == 0 || ai == null || target == null)
            return true;
        Vector3 from = ai.transform.position;
        Vector3 ray = target.transform.position - from;
        float length = ray.sqrMagnitude;
        if (length < 0.01f)
            return true;
        for (int index = Smoke.Count - 1; index >= 0; index--)
        {
            GuildBanditEffects effects = Smoke[index];
            if (effects == null || !effects.isActiveAndEnabled || effects._smokeUntil <= Clock)
            {
                Smoke.RemoveAt(index); continue;
            }
            Vector3 nearest = from + ray * Mathf.Clamp01(Vector3.Dot(effects._smokePoint - from, ray) / length);
            if ((nearest - effects._smokePoint).sqrMagnitude < 9f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Owner-only check that the self heal or self guard cooldown has passed. Heal also needs
    /// CanHeal to pass, and any other effect needs harden to be inactive.
    /// </summary>
    internal static bool CanPreserve(Character body, GuildBanditEffect effect)
    {
        if (body == null || !Bodies.TryGetValue(body, out GuildBanditEffects marker) || marker._view == null
            || !marker._view.IsValid() || !marker._view.IsOwner())
            return false;
        ZDO zdo = marker._view.GetZDO();
        if (zdo.GetLong(effect == GuildBanditEffect.Heal ? MendReady : GuardReady, 0L) > Clock)
            return false;
        return effect == GuildBanditEffect.Heal ? GuildBanditSquadRules.CanHeal(body.GetHealth(), body.GetMaxHealth()) : !ActiveFor(body, GuildBanditEffect.Harden);
    }
    /// <summary>
    /// Owner-only; clears fury, harden and sprint, and writes only the stamps that are nonzero.
    /// </summary>
    internal static void EndCombatBuffs(Character body)
    {
        if (body == null || !Bodies.TryGetValue(body, out GuildBanditEffects marker) || marker._view == null
            || !marker._view.IsValid() || !marker._view.IsOwner())
            return;
        ZDO zdo = marker._view.GetZDO();
        if (zdo.GetLong(FuryUntil, 0L) != 0L) zdo.Set(FuryUntil, 0L);
        if (zdo.GetLong(HardenUntil, 0L) != 0L) zdo.Set(HardenUntil, 0L);
        if (zdo.GetLong(SprintUntil, 0L) != 0L) zdo.Set(SprintUntil, 0L);
    }
    /// <summary>
    /// The cooldown starts only if CanPreserve passes: 30 s for heal and 20 s for anything else.
    /// </summary>
    private bool TrySurvivalCooldown(ZDO zdo, GuildBanditEffect effect, long now)
    {
        if (!CanPreserve(_body, effect))
            return false;
        zdo.Set(effect == GuildBanditEffect.Heal ? MendReady : GuardReady,
            now + (effect == GuildBanditEffect.Heal ? 30L
                : 20L) * TimeSpan.TicksPerSecond);
        return true;
    }
}

/// <summary>
/// Gives every character this component; Awake then leaves objects that lack a valid view inert.
/// </summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class BanditEffectReceiverPatch
{
    private static void Postfix(Character __instance)
    {
        if (__instance.GetComponent<GuildBanditEffects>() == null)
            __instance.gameObject.AddComponent<GuildBanditEffects>();
    }
}
/// <summary>
/// While sand is active, StartAttack is skipped and returns false.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class BanditSandAttackPatch
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (GuildBanditEffects.CanAttack(__instance)) return true;
        __result = false; return false;
    }
}
/// <summary>
/// Harden scales the hit before InterceptLethalHit sees it.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class BanditHardeningPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        GuildBanditEffects.Harden(__instance, hit);
        GuildBandit.InterceptLethalHit(__instance, hit);
    }
}
[HarmonyPatch(typeof(ZSyncAnimation), "SetSpeed")]
internal static class BanditFuryAnimationPatch
{
    private static void Prefix(ZSyncAnimation __instance, ref float speed) => GuildBanditEffects.AttackSpeed(__instance, ref speed);
}
[HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
internal static class BanditControlSpeedPatch
{
    private static void Postfix(SEMan __instance, ref float speed) => GuildBanditEffects.ModifySpeed(__instance, ref speed);
}
[HarmonyPatch(typeof(SEMan), "ApplyStatusEffectJumpMods")]
internal static class BanditControlJumpPatch
{
    private static void Postfix(SEMan __instance, ref Vector3 jump) => GuildBanditEffects.BlockJump(__instance, ref jump);
}
[HarmonyPatch(typeof(SEMan), "ModifyAttack")]
internal static class BanditFuryDamagePatch
{
    private static void Postfix(SEMan __instance, HitData hitData) => GuildBanditEffects.ModifyAttack(__instance, hitData);
}
/// <summary>
/// Reports the sight line as blocked whenever VisibleThroughSmoke returns false.
/// </summary>
internal sealed class BanditSmokeSightRule : INpcSightRule
{
    internal const int Order = 10;

    public bool Blocks(BaseAI ai, Character target) => !GuildBanditEffects.VisibleThroughSmoke(ai, target);
}
