/*
 * Runs combat for one bandit NPC in a squad: the component registers with the NPC intent service
 * and, on each update, decides whether it drives the body itself or hands control back to the
 * stock monster AI. The owner stores a squad role as an int in the networked object data and picks
 * it only once, and that role selects the branch. Caster roles run a spell caster and keep their
 * distance. Other roles try, in order, retreat, role magic, self-preservation, defensive motor
 * moves, bandit techniques, trapper or support abilities, flanking, and finally a melee burst.
 * Every enabled instance sits in the static Active list, which support and flanker logic scan to
 * find allies.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters;

public sealed class GuildBanditSquad : MonoBehaviour, INpcIntentProvider, INpcIntentCommitment, INpcControlledState, INpcState
{
    /// <summary>
    /// Each instance adds itself in OnEnable and removes itself in OnDisable, so scans see only
    /// enabled squad members, though entries can belong to other factions and are filtered with
    /// BaseAI.IsEnemy.
    /// </summary>
    internal static readonly List<GuildBanditSquad> Active = new List<GuildBanditSquad>(32);
    /// <summary>
    /// The role is stored under this hashed key. Start treats a missing value (default -1) as
    /// unassigned, while the Role getter falls back to 0.
    /// </summary>
    private static readonly int RoleKey = "mt_bandit_squad_role".GetStableHashCode();
    /// <summary>
    /// Field reference: assigning through it writes the character's blocking flag directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> Blocking = ValheimAi.Blocking;
    private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> Move = ValheimAi.MoveTo;
    private static readonly System.Func<Humanoid, bool> QueuedChain = ValheimAi.HaveQueuedChain;
    internal Humanoid Body;
    internal MonsterAI Ai;
    internal ZNetView View;
    /// <summary>
    /// Tracks how many strikes remain in the current burst and when the recovery window after it
    /// ends.
    /// </summary>
    private readonly BanditBurstSequence _burst = new BanditBurstSequence();
    private readonly NpcMeleeMotor _motor = new NpcMeleeMotor();
    private GuildBandit _bandit;
    private ZSyncAnimation _anim;
    /// <summary>
    /// A non-null value means a trapper cast is winding up and will resolve at _releaseAt against
    /// _aimPoint.
    /// </summary>
    private Character _pendingTarget;
    private System.IDisposable _lease;
    private float _releaseAt, _nextAbility, _retreatUntil;
    private int _pendingKind;
    private long _castStamp;
    private Vector3 _escapePoint;
    /// <summary>
    /// Zero means no registry-driven gesture is playing, so StopAbilityGesture does nothing.
    /// </summary>
    private int _gestureGeneration;
    private Vector3 _aimPoint;
    private float _nextAttack;
    private float _nextThink;
    private Vector3 _destination;
    private bool _moving;
    /// <summary>
    /// Picks the side to strafe toward during burst recovery. TickBurst flips it after each
    /// completed burst.
    /// </summary>
    private float _strafeSign = 1f;
    internal bool FuryActive => GuildBanditEffects.ActiveFor(Body, GuildBanditEffect.Fury);

    private void PlayAbilityGesture()
    {
        // When the registry plays a weapon gesture, the animation generation is kept so that only
        // this playback can later be stopped. Otherwise the plain animator trigger is used.
        if (Foundation.Public.Presentation.HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(Body))
        {
            var action = Body != null
                ? Body.GetComponent<Foundation.Public.Presentation.HumanoidActionAnimation>()
                : null;
            _gestureGeneration = action != null ? action.Generation : 0;
            return;
        }
        if (_anim != null) _anim.SetTrigger("gpower");
    }

    private void StopAbilityGesture()
    {
        if (_gestureGeneration == 0) return;
        Foundation.Public.Presentation.HumanoidActionAnimation action =
            Body != null
                ? Body.GetComponent<Foundation.Public.Presentation.HumanoidActionAnimation>()
                : null;
        action?.Stop(_gestureGeneration);
        _gestureGeneration = 0;
    }

    /// <summary>
    /// Returns true when the ability logic used this frame. During a wind-up it always returns
    /// true, freezing movement and facing the pending target until release.
    /// </summary>
    private bool TickAbility(Character target, float dt)
    {
        float time = Time.time;
        if (_pendingTarget != null) {
            Body.SetMoveDir(Vector3.zero);
            Body.SetLookDir(
                _pendingTarget.transform.position - transform.position, 0f);
            if (time >= _releaseAt) {
                Character resolved = _pendingTarget;
                _pendingTarget = null;
                // The effect fires only if the target is alive, visible and still within 1.5 m
                // (2.25 squared) of where it stood at cast start. A target that stepped away
                // simply dodges the effect.
                if (!resolved.IsDead() && Ai.CanSeeTarget(resolved)
                    && (resolved.transform.position - _aimPoint).sqrMagnitude <= 2.25f) {
                    PlayAbilityGesture();
                    GuildBanditEffects.Send(
                        View, resolved, (GuildBanditEffect)_pendingKind, _castStamp, _aimPoint);
                    _bandit?.RecordCombatPractice(resolved);
                }
            }
            return true;
        }
        // Shared cooldown. Abilities also never start during a weapon swing.
        if (time < _nextAbility || Body.InAttack()) return false;
        float distance = Vector3.Distance(transform.position, target.transform.position);
        // A trapper within 8 m sets a 12 s cooldown and chooses sand or net. The target counts as
        // blocking only if its facing lies within 60 degrees of the direction toward the bandit
        // (dot of at least 0.5).
        if (Role == BanditSquadRole.Trapper && distance < 8f) {
            _nextAbility = time + 12f;
            Vector3 away = target.transform.position - transform.position; away.y = 0f;
            bool blocking = target.IsBlocking() && Vector3.Dot(
                target.transform.forward, -away.normalized) >= 0.5f;
            bool sand = GuildBanditSquadRules.CanSand(
                away.sqrMagnitude, Vector3.Dot(transform.forward, away.normalized), blocking);
            _pendingTarget = target;
            _pendingKind = sand ? (int)GuildBanditEffect.Sand : (int)GuildBanditEffect.Net;
            // The release happens 0.8 s later, matching MinCommitSeconds, and the warning cue
            // below marks the aim point during that window.
            _releaseAt = time + 0.8f;
            _aimPoint = target.transform.position;
            // Network time in ticks, or 0 when no ZNet instance exists.
            _castStamp = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
            PlayAbilityGesture();
            GuildBanditEffects.Cue(View, _aimPoint, GuildBanditEffect.Warning);
            return true;
        }
        // For support the cooldown defaults to 1 s, so a frame that finds nobody to buff retries
        // about once a second.
        if (Role != BanditSquadRole.Support) return false;
        _nextAbility = time + 1.0f;
        // A support bandit with a target inside 4 m throws smoke on itself and retreats for 2.5 s
        // toward a point 10 m away, on a 14 s cooldown. If the bodies overlap (under 0.1 m apart),
        // it flees along the target's backward direction instead.
        if (distance < 4f) {
            _nextAbility = time + 14f;
            _retreatUntil = time + 2.5f;
            Vector3 escapeDir = transform.position - target.transform.position; escapeDir.y = 0f;
            if (escapeDir.sqrMagnitude < 0.01f) escapeDir = -target.transform.forward;
            _escapePoint = transform.position + escapeDir.normalized * 10f;
            // Prefers to end the retreat 2 m past the first friendly Front bandit that is 2 to 20
            // m away and lies roughly along the escape direction (dot of at least 0.2).
            for (int i = 0; i < Active.Count; i++) {
                var candidate = Active[i];
                if (candidate == null || candidate == this || candidate.Body == null
                    || candidate.Body.IsDead() || BaseAI.IsEnemy(Body, candidate.Body)
                    || candidate.Role != BanditSquadRole.Front) continue;
                Vector3 offset = candidate.transform.position - transform.position; offset.y = 0f;
                if (offset.sqrMagnitude > 400f || offset.sqrMagnitude < 4f
                    || Vector3.Dot(offset.normalized, escapeDir.normalized) < 0.2f) continue;
                _escapePoint = candidate.transform.position + escapeDir.normalized * 2f;
                break;
            }
            GuildBanditEffects.Send(View, Body, GuildBanditEffect.Smoke, 0L, default);
            GuildBanditEffects.Cue(View, transform.position, GuildBanditEffect.Smoke);
            return true;
        }
        // Self is the fallback recipient if a heal can be applied to self. In the loop, the first
        // visible ally within 14 m (196 squared) that qualifies for healing wins outright.
        // Otherwise the first Front ally becomes the fallback only when nothing was chosen before
        // it.
        GuildBanditSquad preserve = GuildBanditEffects.CanPreserve(Body, GuildBanditEffect.Heal)
            ? this : null;
        for (int i = 0; i < Active.Count; i++) {
            var candidate = Active[i];
            if (candidate == null || candidate.Body == null
                || candidate.Body.IsDead()
                || candidate == this || BaseAI.IsEnemy(Body, candidate.Body)) continue;
            Vector3 offset = candidate.transform.position - transform.position;
            if (offset.sqrMagnitude > 196f || !Ai.CanSeeTarget(candidate.Body)) continue;
            if (GuildBanditSquadRules.CanHeal(candidate.Body.GetHealth(), candidate.Body.GetMaxHealth())) {
                preserve = candidate;
                break;
            }
            if (preserve == null && candidate.Role == BanditSquadRole.Front) preserve = candidate;
        }
        if (preserve == null) return false;
        // A recipient that qualifies for healing is healed. Otherwise it gets Fury, or Harden if
        // Fury is already active. Fury is always followed by Harden in the same frame.
        GuildBanditEffect kind = GuildBanditSquadRules.CanHeal(
            preserve.Body.GetHealth(), preserve.Body.GetMaxHealth())
            ? GuildBanditEffect.Heal
            : GuildBanditEffects.ActiveFor(preserve.Body, GuildBanditEffect.Fury)
                ? GuildBanditEffect.Harden : GuildBanditEffect.Fury;
        PlayAbilityGesture();
        GuildBanditEffects.Send(View, preserve.Body, kind, 0L, default);
        // Practice is credited against the combat target only when another bandit is buffed.
        if (preserve != this) _bandit?.RecordCombatPractice(target);
        if (kind == GuildBanditEffect.Fury) GuildBanditEffects.Send(
            View, preserve.Body, GuildBanditEffect.Harden, 0L, default);
        // Healing costs 16 s of cooldown and buffs cost 10 s.
        _nextAbility = time + (kind == GuildBanditEffect.Heal ? 16f : 10f);
        return true;
    }

    /// <summary>
    /// Moves toward _escapePoint every frame until _retreatUntil passes, and tells the caller it
    /// owns the body meanwhile.
    /// </summary>
    private bool TickRetreat(float dt)
    {
        if (Time.time >= _retreatUntil) return false;
        Move(Ai, dt, _escapePoint, 0.5f, true);
        return true;
    }

    public NpcIntentKind Kind => NpcIntentKind.Combat;
    public int Priority => 30;

    internal BanditSquadRole Role
    {
        get
        {
            // Without a valid network view every bandit acts as Front.
            if (View == null || !View.IsValid()) return BanditSquadRole.Front;
            return (BanditSquadRole)View.GetZDO().GetInt(RoleKey, 0);
        }
    }

    /// <summary>
    /// Caches sibling components once and picks a random initial strafe side.
    /// </summary>
    private void Awake()
    {
        Body = GetComponent<Humanoid>();
        Ai = GetComponent<MonsterAI>();
        View = GetComponent<ZNetView>();
        _anim = GetComponent<ZSyncAnimation>();
        _bandit = GetComponent<GuildBandit>();
        _strafeSign = Random.value < 0.5f ? -1f : 1f;
    }

    private void OnEnable()
    {
        // The Contains guard keeps re-enables from adding duplicates. Subscribing to Changed
        // rebuilds the caster whenever spell casting changes, and the intent lease is held until
        // OnDisable disposes it.
        if (!Active.Contains(this)) Active.Add(this);
        NpcSpellCasting.Changed += RebindRoleMagic;
        RebindRoleMagic();
        if (Ai != null
            && Foundation.Kernel.MTFoundationPlugin.TryGetNpcIntents(out INpcIntentService intents))
            _lease = intents.Register(Ai, this);
    }

    private void Start()
    {
        // Visuals are prepared on every peer, but only the owner clears leftover combat buffs and
        // assigns the role.
        GetComponent<GuildBanditEffects>()?.PrepareVisual();
        if (View == null || !View.IsValid() || !View.IsOwner()) return;
        GuildBanditEffects.EndCombatBuffs(Body);
        ZDO zdo = View.GetZDO();
        if (zdo.GetInt(RoleKey, -1) < 0) {
            // The role comes from the leader flag and a per-bandit seed, falling back to the
            // object's uid hash when no bandit component exists.
            SetRole(GuildBanditSquadRules.Role(
                _bandit != null && _bandit.IsLeader,
                _bandit != null ? _bandit.IdentitySeed(zdo) : zdo.m_uid.GetHashCode()));
        }
        EquipRole();
    }

    private void OnDisable()
    {
        // Unsubscribes before disposing the caster so a later Changed event cannot rebuild it on a
        // disabled object.
        StopAbilityGesture();
        NpcSpellCasting.Changed -= RebindRoleMagic;
        _roleCaster?.Dispose(); _roleCaster = null;
        _lease?.Dispose(); _lease = null;
        Active.Remove(this); Reset();
    }

    /// <summary>
    /// Only the owner writes the role. Other peers read it through Role and rebind lazily when
    /// _casterRole differs.
    /// </summary>
    internal void SetRole(BanditSquadRole role)
    {
        if (View == null || !View.IsValid() || !View.IsOwner()) return;
        View.GetZDO().Set(RoleKey, (int)role);
        EquipRole();
    }

    internal void EquipRole()
    {
        RebindRoleMagic();
        _bandit?.EquipForRole();
    }

    public bool CanExecute(NpcContext context) => CanEngageOrContinue(false);
    public bool CanContinue(NpcContext context) => CanEngageOrContinue(true);
    public float MinCommitSeconds => 0.8f;

    /// <summary>
    /// With no target, the bandit engages only to give role support or heal itself. With a target,
    /// it must be inside a 24 m leash around the stored home point, or 27 m when continuing, so
    /// combat does not flicker at the edge. For example, a target 25 m from home cannot start
    /// combat but keeps an ongoing one. A zero home point disables the leash.
    /// </summary>
    private bool CanEngageOrContinue(bool continuing)
    {
        if (_bandit != null && _bandit.IsSurrendered) return false;
        Character target = Ai != null ? Ai.GetTargetCreature() : null;
        if (target == null)
            return isActiveAndEnabled && Ai != null && Body != null && !Body.IsDead()
                && (NeedsRoleSupport()
                    || GuildBanditEffects.CanPreserve(Body, GuildBanditEffect.Heal));
        if (_bandit != null && !_bandit.AdmitsCombatTarget(target, false)) return false;
        Vector3 home = View != null && View.IsValid()
            ? View.GetZDO().GetVec3("mt_bandido_casa", Vector3.zero) : Vector3.zero;
        float radius = 24f + (continuing ? 3f : 0f);
        return isActiveAndEnabled && Body != null && !Body.IsDead()
               && target != null && !target.IsDead()
               && (home == Vector3.zero
                   || (target.transform.position - home).sqrMagnitude <= radius * radius);
    }

    public INpcState CreateState(NpcContext context) => this;
    /// <summary>
    /// Clears any follow target and per-combat state so a new engagement starts fresh.
    /// </summary>
    public void Enter(NpcContext context) { _bandit?.PrepareCombat(); Ai.SetFollowTarget(null); Reset(); }
    public void Exit(NpcContext context)
    {
        StopAbilityGesture();
        GuildBanditEffects.EndCombatBuffs(Body);
        _roleCaster?.Cancel(); Reset(); _bandit?.CancelCombatTechnique(); Body?.SetMoveDir(Vector3.zero);
    }

    /// <summary>
    /// Clears transient combat state: burst, motor, flanking move, pending cast, retreat and shield
    /// block. Cooldowns such as _nextAbility survive.
    /// </summary>
    private void Reset()
    {
        IsCastingRoleMagic = false;
        _burst.Reset();
        _motor.Reset(Body); _moving = false; _pendingTarget = null; _retreatUntil = 0f;
        if (Body != null) Blocking(Body) = false;
    }

    /// <summary>
    /// Converts the drive mode into the bool the intent state machine expects.
    /// </summary>
    bool INpcState.Update(NpcContext context, float dt) =>
        NpcControlRules.AllowsVanilla(((INpcControlledState)this).Drive(context, dt));

    NpcControlMode INpcControlledState.Drive(NpcContext context, float dt) {
        Character target = Ai.GetTargetCreature();
        if (Body.IsDead()) return NpcControlMode.Vanilla;
        // A hidden target drops everything, but the frame stays owned so the stock AI does not
        // keep chasing.
        if (target != null && ActorConcealment.IsHidden(target)) {
            _bandit?.ReleaseConcealedCombatTarget();
            _roleCaster?.Cancel(); _bandit?.CancelCombatTechnique(); Reset();
            return NpcControlMode.Owned;
        }
        Blocking(Body) = false;
        // Stagger or dodge cancels all in-progress actions. Casters stay owned while other roles
        // return to the stock AI.
        if (Body.IsStaggering() || Body.InDodge()) {
            _bandit?.CancelCombatTechnique();
            _roleCaster?.Cancel();
            _burst.Interrupt(Time.time);
            _pendingTarget = null;
            return GuildBanditSquadRules.IsCaster(Role)
                ? NpcControlMode.Owned : NpcControlMode.Vanilla;
        }
        // Casters never hand back control: they either cast, self-preserve, or hold range.
        if (GuildBanditSquadRules.IsCaster(Role)) {
            _bandit?.CancelCombatTechnique();
            if (TickRoleMagic(target, dt)) return NpcControlMode.Owned;
            if (!Body.InAttack() && TickSurvival()) return NpcControlMode.Owned;
            HoldCasterRange(target, dt);
            return NpcControlMode.Owned;
        }
        // Without a target, the frame stays owned only if role magic or survival did something
        // while not mid-swing.
        if (target == null) {
            _bandit?.CancelCombatTechnique();
            if (!TickRoleMagic(null, dt) && (Body.InAttack() || !TickSurvival()))
                return NpcControlMode.Vanilla;
            return NpcControlMode.Owned;
        }
        if (TickRetreat(dt)) { _bandit?.CancelCombatTechnique(); return NpcControlMode.Owned; }
        if (TickRoleMagic(target, dt)) { _bandit?.CancelCombatTechnique(); return NpcControlMode.Owned; }
        if (!Body.InAttack() && TickSurvival()) return NpcControlMode.Owned;
        // Losing sight hands pursuit back to the stock AI and drops the flanking move.
        if (!Ai.CanSeeTarget(target)) { _bandit?.CancelCombatTechnique(); _pendingTarget = null; _moving = false; return NpcControlMode.Vanilla; }
        float time = Time.time, distance = Vector3.Distance(transform.position, target.transform.position);
        // A queued attack chain with strikes left in the burst is continued before any defense or
        // ability is considered.
        if (Body.InAttack() && QueuedChain(Body) && _burst.Remaining > 0)
            return TickBurst(target, dt) ? NpcControlMode.Owned : NpcControlMode.Vanilla;
        // Defense is evaluated only between swings, with a shield flag and extra swordsman
        // handling.
        if (!Body.InAttack()) {
            bool shield = Body.LeftItem != null && Body.LeftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            var tuning = GuildBanditSquadRules.Tuning(2f);
            if (_motor.TickDefense(
                    Ai, Body, target, dt, ref tuning,
                    shield, Role == BanditSquadRole.Swordsman, true))
                return NpcControlMode.Owned;
        }
        if (_bandit != null && _bandit.TryCombatTechnique(target, dt))
            return NpcControlMode.Owned;
        if (TickAbility(target, dt)) return NpcControlMode.Owned;
        ItemDrop.ItemData weapon = Body.GetCurrentWeapon();
        // Bow and crossbow users fall back to stock ranged behaviour after the abilities are
        // checked.
        if (weapon?.m_shared?.m_skillType == Skills.SkillType.Bows
            || weapon?.m_shared?.m_skillType == Skills.SkillType.Crossbows)
            return NpcControlMode.Vanilla;
        // The bandit re-plans every 0.35 s. A flanker between 2.4 and 14 m from a target that a
        // Front ally is engaging, and not in a burst, heads 1.7 m behind the target. It moves only
        // while it is not already inside the 60-degree cone behind the target (dot above -0.5).
        if (time >= _nextThink) {
            _nextThink = time + 0.35f; _moving = false;
            if (Role == BanditSquadRole.Flanker && distance < 14f && distance > 2.4f
                && HasFront(target) && _burst.Remaining == 0) {
                Vector3 backOffset = -target.transform.forward; backOffset.y = 0f;
                _destination = target.transform.position + backOffset.normalized * 1.7f;
                _moving = Vector3.Dot((transform.position - target.transform.position).normalized,
                    target.transform.forward) > -0.5f;
            }
        }
        if (_moving && !Body.InAttack()) { Move(Ai, dt, _destination, 0.7f, true); return NpcControlMode.Owned; }
        return TickBurst(target, dt) ? NpcControlMode.Owned : NpcControlMode.Vanilla;
    }

    /// <summary>
    /// True if another living Front bandit within 30 m (900 squared) has the same target.
    /// </summary>
    private bool HasFront(Character target)
    {
        for (int i = 0; i < Active.Count; i++) {
            var other = Active[i];
            if (other != this && other != null && other.Body != null && !other.Body.IsDead() && other.Role == BanditSquadRole.Front
                && other.Ai.GetTargetCreature() == target
                && (other.transform.position - transform.position).sqrMagnitude < 900f) return true;
        }
        return false;
    }

    /// <summary>
    /// After a burst empties, the bandit strafes 2.2 m sideways while facing the target until
    /// RecoverUntil, which comes 0.65 s early under Fury. Within 6 m (36 squared) it raises a
    /// shield if one is held.
    /// </summary>
    private bool TickBurst(Character target, float dt)
    {
        float time = Time.time;
        _burst.Expire(time);
        float floor = FuryActive ? _burst.RecoverUntil - 0.65f : _burst.RecoverUntil;
        if (_burst.Remaining == 0 && time < floor) {
            if (Body.InAttack()) return true;
            Vector3 toTarget = target.transform.position - transform.position; toTarget.y = 0f;
            Vector3 forward = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : transform.forward;
            Vector3 side = new Vector3(-forward.z, 0f, forward.x) * _strafeSign;
            Vector3 point = transform.position + side * 2.2f;
            Move(Ai, dt, point, 0.35f, false);
            Body.SetLookDir(forward, 0f);
            if (toTarget.sqrMagnitude <= 36f
                && Body.LeftItem != null
                && Body.LeftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                Blocking(Body) = true;
            return true;
        }
        ItemDrop.ItemData weapon = Body.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        // For example, an AI range of 1.5 with a target radius of 0.5 gives 1.75 + 0.5 = 2.25 m.
        // Mid-burst, 0.65 m of slack (2.9 m here) keeps the burst going while the target steps
        // back.
        float attackDistance = Mathf.Max(1.75f, weapon.m_shared.m_aiAttackRange) + target.GetRadius();
        float admissionDistance = _burst.Remaining > 0
            ? attackDistance + 0.65f
            : attackDistance;
        Vector3 flat = target.transform.position - transform.position; flat.y = 0f;
        if (flat.sqrMagnitude > admissionDistance * admissionDistance) {
            var tuning = GuildBanditSquadRules.Tuning(attackDistance);
            // Out of reach, the motor pursues. If the motor declines, control returns to the stock
            // AI.
            if (!_motor.TickPursuit(Body, target, ref tuning)) return false;
            return true;
        }
        Vector3 direction = flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
        Body.SetLookDir(direction, 0f);
        bool queuedChain = Body.InAttack() && QueuedChain(Body);
        // Mid-swing with nothing queued, the bandit just waits, keeping ownership.
        if (Body.InAttack() && !queuedChain) return true;
        if (!queuedChain && time < _nextAttack) return true;
        float arc = Mathf.Max(
            45f,
            weapon.m_shared.m_aiAttackMaxAngle);
        // The target must lie within the wider of 45 degrees and the weapon's AI angle. Otherwise
        // the bandit moves toward it to turn, unless a chain is already queued.
        if (!queuedChain && Vector3.Angle(transform.forward, direction) > arc) {
            Move(Ai, dt, target.transform.position, attackDistance * 0.7f, false);
            return true;
        }
        int actor = View.GetZDO().m_uid.GetHashCode();
        _burst.Begin(time, actor);
        int chainLevels = Mathf.Max(1, weapon.m_shared.m_attack.m_attackChainLevels);
        // The secondary-attack finisher is used only by Front bandits or leaders, on the last
        // strike of a burst, with a weapon that has no attack chain and has a secondary animation.
        // If it fails to start, a normal attack is tried.
        bool finisher = !queuedChain
            && (Role == BanditSquadRole.Front
                || _bandit != null && _bandit.IsLeader)
            && chainLevels <= 1 && _burst.Remaining == 1
            && weapon.m_shared.m_secondaryAttack != null
            && !string.IsNullOrEmpty(weapon.m_shared.m_secondaryAttack.m_attackAnimation);
        if (!Foundation.Public.Npc.NpcAttackControl.TryStartChained(
                Body, target, finisher)
            && (!finisher || !Foundation.Public.Npc.NpcAttackControl.TryStartChained(
                Body, target, false)))
            return false;
        // After a committed strike, a completed burst flips the strafe side for the next recovery.
        _nextAttack = Time.time + 0.05f;
        _burst.Commit(Time.time);
        if (_burst.Remaining == 0) _strafeSign = -_strafeSign;
        return true;
    }

    internal bool IsCastingRoleMagic { get; private set; }

    /// <summary>
    /// Casters back off 5 m when closer than 7 m, hold still within 24 m while they can see the
    /// target, and otherwise close in with a 20 m stop distance if visible or 7 m if not. They
    /// never move while airborne.
    /// </summary>
    private void HoldCasterRange(Character target, float dt)
    {
        if (target == null || target.IsDead()
            || Body.InAttack() || Body.IsStaggering()) { Ai.StopMoving(); return; }
        Vector3 away = transform.position - target.transform.position; away.y = 0f;
        float distance = away.magnitude;
        if (distance > 0.01f)
            Body.SetLookDir(-away / distance, 0f);
        if (!Body.IsOnGround()) return;
        if (distance < 7f && distance > 0.01f)
            Move(Ai, dt, transform.position + away / distance * 5f, .5f, true);
        else if (distance <= 24f && Ai.CanSeeTarget(target)) Ai.StopMoving();
        else Move(Ai, dt, target.transform.position, Ai.CanSeeTarget(target) ? 20f : 7f, true);
    }

    private PRIRONOR.Foundation.Public.Npc.INpcSpellCaster _roleCaster;
    private float _worldStageUntil;
    private int _magicStage;

    /// <summary>
    /// Tears down and rebuilds casting for the current role, resetting the cached support answer.
    /// The profile is added if missing, and only Mage and Support get a spell caster.
    /// </summary>
    private void RebindRoleMagic()
    {
        _roleCaster?.Dispose(); _roleCaster = null;
        IsCastingRoleMagic = false; _casterRole = Role; _nextSupportCheck = 0f; _needsRoleSupport = false;
        if (Body == null) return;
        var profile = Body.GetComponent<PRIRONOR.Foundation.Public.Npc.NpcSpellCastingProfile>()
                      ?? Body.gameObject.AddComponent<PRIRONOR.Foundation.Public.Npc.NpcSpellCastingProfile>();
        profile.Tank = Role == BanditSquadRole.Front; profile.StaffOnly = GuildBanditSquadRules.IsCaster(Role);
        if (Role == BanditSquadRole.Mage || Role == BanditSquadRole.Support)
            _roleCaster = PRIRONOR.Foundation.Public.Npc.NpcSpellCasting.Attach(Body);
        ConfigureRoleMagic();
    }

    /// <summary>
    /// Refreshes the caster with the bandit's follower owner, rank and whether it acts as support,
    /// using 0 for either value when there is no bandit component.
    /// </summary>
    private void ConfigureRoleMagic()
        => _roleCaster?.Configure(
            _bandit?.FollowerOwnerId ?? 0L, _bandit?.EffectiveRank ?? 0,
            Role == BanditSquadRole.Support, false);

    /// <summary>
    /// The last role the caster was built for. A mismatch with Role triggers a rebind, which
    /// catches role changes made by other peers.
    /// </summary>
    private BanditSquadRole _casterRole = (BanditSquadRole)(-1);
    private float _nextSupportCheck;
    private bool _needsRoleSupport;

    /// <summary>
    /// Caches the caster's NeedsSupport answer for 0.75 s, since it is polled from CanExecute and
    /// CanContinue.
    /// </summary>
    private bool NeedsRoleSupport()
    {
        if (_casterRole != Role) RebindRoleMagic();
        if (_roleCaster == null) return false;
        if (Time.time < _nextSupportCheck) return _needsRoleSupport;
        _nextSupportCheck = Time.time + 0.75f;
        ConfigureRoleMagic();
        return _needsRoleSupport = _roleCaster.NeedsSupport();
    }

    /// <summary>
    /// The world magic stage is sampled at most once per second. A true result marks the frame as
    /// spent casting and credits practice.
    /// </summary>
    private bool TickRoleMagic(Character target, float dt)
    {
        if (_casterRole != Role) RebindRoleMagic();
        if (_roleCaster == null || View == null || !View.IsValid()) return false;
        ConfigureRoleMagic();
        if (Time.time >= _worldStageUntil)
        {
            _magicStage = PRIRONOR.Guild.Guards.GuildGuardMagicWorld.Stage();
            _worldStageUntil = Time.time + 1f;
        }
        IsCastingRoleMagic = _roleCaster.Tick(target, _magicStage, Role == BanditSquadRole.Mage, dt);
        if (!IsCastingRoleMagic) return false;
        _bandit?.RecordCombatPractice(target);
        return true;
    }

    private float _nextSurvivalCheck;
    /// <summary>
    /// Checked at most every 0.75 s, and only on the ground and not swimming. The bandit heals when
    /// its health qualifies and healing can be applied, and otherwise hardens only if the rules
    /// allow it given enemy pressure and health percentage. Acting interrupts the current burst and
    /// stops movement.
    /// </summary>
    private bool TickSurvival()
    {
        if (Time.time < _nextSurvivalCheck || Body.IsSwimming()
            || !Body.IsOnGround()) return false;
        _nextSurvivalCheck = Time.time + .75f;
        GuildBanditEffect defense = GuildBanditSquadRules.CanHeal(
            Body.GetHealth(), Body.GetMaxHealth())
            ? GuildBanditEffect.Heal : GuildBanditEffect.Harden;
        if (!GuildBanditEffects.CanPreserve(Body, defense))
            defense = GuildBanditEffect.Harden;
        bool enemyPressure;
        {
            Character target = Ai.GetTargetCreature();
            enemyPressure = target != null && !target.IsDead()
                            && BaseAI.IsEnemy(Body, target);
        }
        if (defense == GuildBanditEffect.Harden
            && !GuildBanditSquadRules.CanHarden(enemyPressure, Body.GetHealthPercentage()))
            return false;
        if (!GuildBanditEffects.CanPreserve(Body, defense)) return false;
        _burst.Interrupt(Time.time);
        Ai.StopMoving(); PlayAbilityGesture();
        GuildBanditEffects.Send(View, Body, defense, 0L, default);
        return true;
    }
}
