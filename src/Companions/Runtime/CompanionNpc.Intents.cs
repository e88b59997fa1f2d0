/*
 * Intent providers and the states they create for a CompanionNpc. Each provider reports an intent
 * kind, a priority and a CanExecute check, then builds a state object. The state runs Enter, then
 * repeated Update calls, then Exit. Every provider and state holds the same owner `_o` and works
 * through its fields: follow target, travel light, seating, goal, spell caster and combat
 * timestamps. Controlled states put their per-frame logic in Drive, which returns Owned or
 * Vanilla. Exit undoes what Enter or Drive set up. The file also has a boss-death experience
 * patch, fact publishing, a follower stealth lookup, and seed and rank persistence on the ZDO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.Public;
using PRIRONOR.Companions.World;

namespace PRIRONOR.Companions.Runtime {
    internal sealed partial class CompanionNpc : MonoBehaviour, global::PRIRONOR.Foundation.Public.Npc.ICompanionCombatPolicy {
    private sealed partial class GuideState : global::PRIRONOR.Foundation.Public.Npc.INpcControlledState {
        /// <summary>
        /// Stops when within 1.5 units horizontally (2.25 is 1.5 squared). For example, an offset
        /// of (1,0,1) has a squared length of 2, so the companion stops. A swimming companion
        /// steers straight at the point itself. Otherwise the monster AI paths to the follow point.
        /// </summary>
        public global::PRIRONOR.Foundation.Public.Npc.NpcControlMode Drive(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) {
            MonsterAI ai = context.Ai; Humanoid b = _o._body;
            if (ai == null || b == null) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
            // Height is dropped so a guide point above or below the companion still counts as
            // reached.
            Vector3 f=_o._guidePoint; Vector3 d=f-_o.transform.position; d.y=0f;
            if (d.sqrMagnitude < 2.25f) { _o.ReleaseFollowTarget(); b.SetMoveDir(Vector3.zero); return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned; }
            if (b.IsSwimming()) { _o.ReleaseFollowTarget(); Vector3 sw=d.normalized; b.SetMoveDir(sw); b.SetLookDir(sw); return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned; }
            // Vanilla is returned so the monster AI does the walking toward the follow point set
            // here.
            _o.FollowPoint(ai,f); _o.UpdateTravelLight(true,dt); return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
        }
        /// <summary>
        /// Clears the light and follow target that Drive sets while walking.
        /// </summary>
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.StopTravelLight(); _o.ReleaseFollowTarget(); }
    }
    private sealed class ReturnProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider {
        private readonly CompanionNpc _o;
        internal ReturnProvider(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.ForcedReturn; } }
        public int Priority { get { return 10; } }
        /// <summary>
        /// Return only applies while the companion has a leader to follow or an anchor to hold.
        /// </summary>
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return _o.IsReturning && (_o.Following || _o.Anchored); }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new ReturnState(_o); }
    }
    private sealed class ReturnState : global::PRIRONOR.Foundation.Public.Npc.INpcControlledState {
        private readonly CompanionNpc _o;
        internal ReturnState(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.ForcedReturn; } }
        /// <summary>
        /// Stands the companion up and drops its target, keeping the alert level, so the return is
        /// not interrupted by sitting or fighting.
        /// </summary>
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            _o.StandUp();
            _o.StopTravelLight();
            if (context.Ai != null) global::PRIRONOR.Foundation.Public.Npc.NpcTargetRequests.Clear(context.Ai,global::PRIRONOR.Foundation.Public.Npc.NpcAlertChange.Keep,false);
        }
        /// <summary>
        /// Update reports the Drive result through NpcControlRules.AllowsVanilla. The other
        /// controlled states below use the same pattern.
        /// </summary>
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) { return global::PRIRONOR.Foundation.Public.Npc.NpcControlRules.AllowsVanilla(this.Drive(context,dt)); }
        /// <summary>
        /// Drive refreshes the follow point, pace and swim steering every tick. A swim step or a
        /// direct MoveTo call means the state owns movement.
        /// </summary>
        public global::PRIRONOR.Foundation.Public.Npc.NpcControlMode Drive(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) {
            Vector3 leash=_o.Destination();
            if (context.Ai!=null) _o.FollowPoint(context.Ai,leash);
            _o.MatchLeaderPace(leash);
            if (_o.SwimTowards(leash)) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            if (context.Ai!=null) {
                // When the MoveTo delegate is unavailable, control goes back to vanilla, which
                // still has the follow point set above.
                if (ValheimFields.MoveTo==null) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
                // Moves toward the leash point, with 2 passed as the distance argument.
                ValheimFields.MoveTo(context.Ai, dt, leash, 2f, true);
                Player leader=_o.Leader;
                // When the leader is swimming, the AI is also pushed straight at the leash point.
                if (leader!=null && leader.IsSwimming()) context.Ai.MoveTowards(leash-_o.transform.position,true);
            }
            return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
        }
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.RestoreSwimSpeed(); _o.ReleaseFollowTarget(); }
    }
    /// <summary>
    /// Combat is wanted either for a live, visible target the companion may attack, or when the
    /// spell caster reports that support is needed. The provider also acts as a sensor and commits
    /// for at least 0.8 seconds.
    /// </summary>
    private sealed class CombatProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider, global::PRIRONOR.Foundation.Public.Npc.INpcIntentSensor, global::PRIRONOR.Foundation.Public.Npc.INpcIntentCommitment {
        private readonly CompanionNpc _o;
        /// <summary>
        /// Earliest Time.time for the next NeedsSupport query.
        /// </summary>
        private float _nextSupportScan;
        /// <summary>
        /// Last NeedsSupport result, which CanExecute reads between scans.
        /// </summary>
        private bool _needsSupportCached;
        internal CombatProvider(CompanionNpc owner) { _o=owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.Combat; } }
        public int Priority { get { return 10; } }
        public float MinCommitSeconds { get { return 0.8f; } }
        public void Sense(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            // A companion without a spell caster never enters combat for support.
            if (_o._spellCaster==null) { _needsSupportCached=false; return; }
            _o._spellCaster.Configure(_o.LeaderId,_o.Rank,_o.Role==AdventurerRole.Healer,_o.Job==CompanionJob.Captain);
            // NeedsSupport runs at most every 0.3 seconds. A scan at time 10.0 is followed by the
            // next one at 10.3 or later.
            if (Time.time>=_nextSupportScan) { _nextSupportScan=Time.time+0.3f; _needsSupportCached=_o._spellCaster.NeedsSupport(); }
        }
        /// <summary>
        /// The attack branch needs auto-attack to be allowed, a living target that is not hidden,
        /// and either a hostile companion or one permitted to pursue.
        /// </summary>
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            Character target=context.Ai!=null ? context.Ai.GetTargetCreature() : null;
            return (global::PRIRONOR.Foundation.Public.Npc.ActorConcealment.MayAutoAttack(_o._body) && target!=null && !target.IsDead() &&
                    !global::PRIRONOR.Foundation.Public.Npc.ActorConcealment.IsHidden(target) &&
                    (_o.Hostile || _o.CanPursue(target,false)))
                || (_o._spellCaster!=null && _needsSupportCached);
        }
        /// <summary>
        /// Continuation uses the same test, so combat ends as soon as neither branch holds.
        /// </summary>
        public bool CanContinue(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return this.CanExecute(context); }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new CombatState(_o); }
    }
    private sealed class CombatState : global::PRIRONOR.Foundation.Public.Npc.INpcControlledState {
        private readonly CompanionNpc _o;
        internal CombatState(CompanionNpc owner) { _o=owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.Combat; } }
        /// <summary>
        /// Enter clears sitting, swim-speed changes and the travel light. It drops the follow
        /// target so the AI chases its target, and draws a weapon. Role casters equip their focus.
        /// Others with no weapon or only the unarmed weapon equip their best weapon.
        /// </summary>
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            _o.StandUp();
            _o.RestoreSwimSpeed();
            _o.StopTravelLight();
            if (context.Ai!=null && context.Ai.GetFollowTarget()!=null) context.Ai.SetFollowTarget(null);
            Humanoid body=_o._body; if (body==null) return;
            global::PRIRONOR.Foundation.Public.Npc.NpcWeaponReadiness.EnsureDrawn(body);
            ItemDrop.ItemData weapon=body.GetCurrentWeapon();
            if (_o.IsRoleCaster) _o.Equip(_o.FindFocus());
            else if (weapon==null || (body.m_unarmedWeapon!=null && weapon==body.m_unarmedWeapon.m_itemData))
                body.EquipBestWeapon(context.Ai.GetTargetCreature(),null,null,null);
        }
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) { return global::PRIRONOR.Foundation.Public.Npc.NpcControlRules.AllowsVanilla(this.Drive(context,dt)); }
        /// <summary>
        /// Drive tries a fixed chain of combat behaviours. The first one that acts claims control
        /// with Owned. If none act, the AI falls back to Vanilla.
        /// </summary>
        public global::PRIRONOR.Foundation.Public.Npc.NpcControlMode Drive(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) {
            Character target=context.Ai!=null ? context.Ai.GetTargetCreature() : null;
            // A target that has become hidden is dropped and every cast or technique is cancelled.
            if (target!=null && global::PRIRONOR.Foundation.Public.Npc.ActorConcealment.IsHidden(target)) {
                global::PRIRONOR.Foundation.Public.Npc.NpcTargetRequests.Clear(context.Ai, global::PRIRONOR.Foundation.Public.Npc.NpcAlertChange.Keep, false);
                _o._spellCaster?.Cancel(); _o._techniqueUser?.Cancel();
                return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            }
            // Without auto-attack, only support casting with no target runs. Role casters stay
            // Owned even when idle, so vanilla attacks do not take over.
            if (!global::PRIRONOR.Foundation.Public.Npc.ActorConcealment.MayAutoAttack(_o._body)) {
                _o._techniqueUser?.Cancel();
                bool support = _o._spellCaster!=null && _o._spellCaster.Tick(null,CompanionWorld.Stage(),
                    _o.Role==AdventurerRole.OffensiveMage,dt);
                return _o.IsRoleCaster || support ? global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned : global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
            }
            // This timestamp feeds the six-second calm check that decides sheathing during follow.
            _o._lastCombatAt=Time.time;
            // Caster settings are refreshed before each tick so changes to rank, role or job apply
            // at once.
            _o._spellCaster?.Configure(_o.LeaderId,_o.Rank,_o.Role==AdventurerRole.Healer,_o.Job==CompanionJob.Captain);
            // A successful spell cancels any technique and starts a channel grace window.
            if (_o._spellCaster!=null && _o._spellCaster.Tick(context.Ai.GetTargetCreature(),CompanionWorld.Stage(),
                _o.Role==AdventurerRole.OffensiveMage,dt)) {
                _o._techniqueUser?.Cancel();
                _o._channelUntil = Time.time + CompanionNpc.ChannelGrace;
                return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            }
            if (!_o.IsRoleCaster && _o._techniqueUser!=null &&
                _o._techniqueUser.Tick(context.Ai.GetTargetCreature(),_o.Rank>=6?7:_o.Rank,dt)) {
                _o._channelUntil = Time.time + CompanionNpc.ChannelGrace;
                return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            }
            // Builds melee tuning from rank, role index, attack reach and jump ability. Later
            // steps read and change this tuning.
            global::PRIRONOR.Foundation.Public.Npc.NpcMeleeTuning melee=CompanionCombatTuning.Tuning(_o.Rank,(int)_o.Role,_o.AttackReach(),_o.CanJump);
            // Survival behaviour runs before any melee step and can take control first.
            if (_o.SurvivalTick(context.Ai, context.Ai.GetTargetCreature(), dt, melee)) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            // The tuning is passed by ref, so this tick may change it before pursuit uses it.
            if (_o._humanMelee.Tick(_o._combatMotor, context.Ai, _o._body,
                context.Ai.GetTargetCreature(), dt, ref melee, !_o.IsRoleCaster)) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            // The target is read again after the earlier ticks, so later steps use the AI's
            // current target.
            target = context.Ai.GetTargetCreature();
            if (_o.RoleTactics(context.Ai, target, dt)) {
                return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            }
            // Role casters keep their distance instead of pursuing and always own movement here.
            _o.ChooseWeapon(target,false);
            if (_o.IsRoleCaster) { _o.PositionCaster(context.Ai,target,dt); return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned; }
            // Pursuit reach is restored to the real attack reach, because the melee tick received
            // the tuning by ref.
            melee.PursuitReach = _o.AttackReach();
            if (_o._combatMotor.TickPursuit(_o._body, target, melee)) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            // After pursuit gives up, HandleUnreachable decides whether the state still owns
            // movement.
            if (_o._combatMotor.PursuingGaveUp && _o.HandleUnreachable(target)) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
        }
        /// <summary>
        /// Exit stamps the combat time and resets melee, tactics, reach and survival helpers. It
        /// also cancels any spell or technique in progress.
        /// </summary>
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            _o._lastCombatAt=Time.time;
            _o._humanMelee.Reset(_o._combatMotor,_o._body);
            _o.ResetTactics(); _o.ResetReach(); _o.ResetSurvival();
            _o._spellCaster?.Cancel();
            _o._techniqueUser?.Cancel();
        }
    }
    /// <summary>
    /// Rest has priority 20 and applies only in daily-life mode when rest is wanted and no life
    /// goal is active.
    /// </summary>
    private sealed class RestProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider {
        private readonly CompanionNpc _o;
        internal RestProvider(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.FollowOrPatrol; } }
        public int Priority { get { return 20; } }
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return _o.UsesDailyLife && _o.WantsRest() && !_o.HasLifeGoal; }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new RestState(_o); }
    }
    private sealed class RestState : global::PRIRONOR.Foundation.Public.Npc.INpcControlledState {
        /// <summary>
        /// Heals 2% of max health per second, scaled by a regen factor that is reread every 3
        /// seconds. For example, max 200, factor 1.5 and dt 0.1 heal 200×0.02×1.5×0.1 = 0.6.
        /// </summary>
        private const float HealPerSecond=0.02f; private float _regenFactor=1f; private float _regenReadAt;
        private readonly CompanionNpc _o;
        internal RestState(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.FollowOrPatrol; } }
        /// <summary>
        /// Sits facing the leader when following, otherwise facing a point one unit ahead.
        /// </summary>
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            _o.StopTravelLight();
            if (context.Ai!=null) _o.ReleaseFollowTarget();
            Player leader=_o.Following ? _o.Leader : null;
            _o.SitDown(leader!=null ? leader.transform.position : _o.transform.position+_o.transform.forward);
        }
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) { return global::PRIRONOR.Foundation.Public.Npc.NpcControlRules.AllowsVanilla(this.Drive(context, dt)); }
        public global::PRIRONOR.Foundation.Public.Npc.NpcControlMode Drive(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) {
            Humanoid body=_o._body; if (body==null) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
            body.SetMoveDir(Vector3.zero);
            // At full health the companion keeps sitting still, but stops healing.
            if (body.GetHealth()>=body.GetMaxHealth()) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
            if (Time.time>=_regenReadAt) { _regenFactor = NpcBodyApi.RegenFactorFor(body,_o.Rank); _regenReadAt = Time.time + 3f; }
            body.Heal(body.GetMaxHealth()*HealPerSecond*_regenFactor*dt,false);
            return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
        }
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.StandUp(); }
    }
    /// <summary>
    /// Following needs a living body, a leader or an anchor, and no life goal. It commits for at
    /// least 0.4 seconds.
    /// </summary>
    private sealed class FollowProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider, global::PRIRONOR.Foundation.Public.Npc.INpcIntentCommitment {
        private readonly CompanionNpc _o;
        internal FollowProvider(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.FollowOrPatrol; } }
        public int Priority { get { return 10; } }
        public float MinCommitSeconds { get { return 0.4f; } }
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return _o._body!=null && !_o._body.IsDead() && (_o.Following || _o.Anchored) && !_o.HasLifeGoal; }
        public bool CanContinue(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return this.CanExecute(context); }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new FollowState(_o); }
    }
    private sealed class FollowState : global::PRIRONOR.Foundation.Public.Npc.INpcControlledState {
        private readonly CompanionNpc _o;
        internal FollowState(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.FollowOrPatrol; } }
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.StandUp(); }
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) { return global::PRIRONOR.Foundation.Public.Npc.NpcControlRules.AllowsVanilla(this.Drive(context, dt)); }
        /// <summary>
        /// Drive updates the follow point, pace, light and weapon state each tick. It owns movement
        /// only while swimming toward the destination.
        /// </summary>
        public global::PRIRONOR.Foundation.Public.Npc.NpcControlMode Drive(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) {
            MonsterAI ai=context.Ai; Humanoid body=_o._body; if (ai==null || body==null) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
            Vector3 d=_o.Destination();
            _o.FollowPoint(ai,d);
            _o.MatchLeaderPace(d);
            _o.UpdateTravelLight(true,dt);
            SheatheWhenCalm(ai,body);
            if (!_o.SwimTowards(d)) return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Vanilla;
            return global::PRIRONOR.Foundation.Public.Npc.NpcControlMode.Owned;
        }
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.StopTravelLight(); _o.RestoreSwimSpeed(); _o.ReleaseFollowTarget(); }
        /// <summary>
        /// Skipped while the travel light is lit or the companion is anchored. Having a target or
        /// being mid-attack stamps the combat time, and sheathing is considered only after 6
        /// seconds without either.
        /// </summary>
        private void SheatheWhenCalm(MonsterAI ai, Humanoid body) {
            if (_o.TravelLight.IsLit || _o.Anchored) return;
            bool engaged=ai.GetTargetCreature()!=null;
            bool swinging=body.InAttack(); if (engaged || swinging) _o._lastCombatAt=Time.time;
            if (global::PRIRONOR.Foundation.Public.Npc.NpcWeaponRules.MaySheathe(
                    !global::PRIRONOR.Foundation.Public.Npc.NpcWeaponReadiness.HandsEmpty(body),engaged,
                    ai.IsAlerted(),swinging,Time.time-_o._lastCombatAt,6f)) {
                global::PRIRONOR.Foundation.Public.Npc.NpcWeaponReadiness.Sheathe(body);
            }
        }
    }
    /// <summary>
    /// Levitation has priority 30, above return and rest, and uses the ForcedReturn kind.
    /// </summary>
    private sealed class LevitateProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider {
        private readonly CompanionNpc _o;
        internal LevitateProvider(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.ForcedReturn; } }
        public int Priority { get { return 30; } }
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return _o.WantsLevitation(); }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new LevitateState(_o); }
    }
    private sealed class LevitateState : global::PRIRONOR.Foundation.Public.Npc.INpcState {
        private readonly CompanionNpc _o;
        internal LevitateState(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.ForcedReturn; } }
        /// <summary>
        /// Enter stops sitting, sneaking, casting, the travel light, following and targeting before
        /// levitation begins.
        /// </summary>
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            _o.StandUp(); _o.SetSneak(false);
            _o._spellCaster?.Cancel();
            _o.StopTravelLight(); _o.ReleaseFollowTarget();
            if (context.Ai!=null) global::PRIRONOR.Foundation.Public.Npc.NpcTargetRequests.Clear(context.Ai,global::PRIRONOR.Foundation.Public.Npc.NpcAlertChange.Keep,false);
            _o.BeginLevitation();
        }
        /// <summary>
        /// Each update ticks levitation and returns false. Exit ends the levitation.
        /// </summary>
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) { _o.LevitationTick(); return false; }
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.EndLevitation(); }
    }
    private sealed class LifeProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider {
        private readonly CompanionNpc _o;
        internal LifeProvider(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.Idle; } }
        public int Priority { get { return 10; } }
        /// <summary>
        /// Deck goals are left out here. BoardProvider handles the Deck goal while the companion is
        /// seated.
        /// </summary>
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return _o.UsesDailyLife && _o._goal != LifeGoal.None && _o._goal != LifeGoal.Deck && _o._body!=null && !_o._body.IsDead(); }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new LifeState(_o); }
    }
    private sealed class LifeState : global::PRIRONOR.Foundation.Public.Npc.INpcState {
        private readonly CompanionNpc _o;
        internal LifeState(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.Idle; } }
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) {
            _o.StandUp();
            _o.ReleaseFollowTarget();
        }
        /// <summary>
        /// The travel light stays on while walking to the activity, and during patrol or chat
        /// goals. Once the activity has started, the companion holds its seat or stands still.
        /// </summary>
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) {
            _o.UpdateTravelLight(!_o._activityClock.HasStarted ||
                _o._goal==LifeGoal.Patrol || _o._goal==LifeGoal.Chat,dt);
            if (_o._activityClock.HasStarted) {
                if (_o._seated) _o.HoldSeat(); else _o._body.SetMoveDir(Vector3.zero);
                return false;
            }
            // Seat and bed goals head for the seat transform when one exists. Other goals head for
            // the goal spot and use the AttendLease radius.
            bool seat=_o._goal==LifeGoal.Seat || _o._goal==LifeGoal.Bed;
            Vector3 dest=seat && _o._seat!=null ? _o._seat.position : _o._goalSpot;
            float arrive=seat ? SeatArrive : AttendLease;
            if (context.Ai==null) return true;
            // Without the MoveTo delegate, the companion follows the point and arrival uses a
            // radius of at least 3. An arrive value of 1 becomes 3. Update returns true while it
            // is still travelling.
            if (ValheimFields.MoveTo==null) {
                _o.FollowPoint(context.Ai,dest);
                if (_o.HasReachedActivity(dest,Mathf.Max(arrive,3f))) { _o.StartActivity(Time.time); return false; }
                return true;
            }
            // MoveTo is given half the arrive radius, so the walk stops inside the radius checked
            // next. An arrive of 2 stops at 1 and is then tested against 2.
            ValheimFields.MoveTo(context.Ai, dt, dest, arrive*0.5f, false);
            if (_o.HasReachedActivity(dest,arrive)) _o.StartActivity(Time.time);
            return false;
        }
        /// <summary>
        /// Ends the goal with 3 passed to EndGoal. BoardState passes 1.
        /// </summary>
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.StopTravelLight(); _o.EndGoal(3f); }
    }
    private sealed class BoardProvider : global::PRIRONOR.Foundation.Public.Npc.INpcIntentProvider {
        private readonly CompanionNpc _o;
        internal BoardProvider(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.ForcedReturn; } }
        public int Priority { get { return 20; } }
        /// <summary>
        /// Boarding applies only to a Deck goal while seated, with a living body, at priority 20.
        /// </summary>
        public bool CanExecute(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return _o.UsesDailyLife && _o._goal==LifeGoal.Deck && _o._seated && _o._body!=null && !_o._body.IsDead(); }
        public global::PRIRONOR.Foundation.Public.Npc.INpcState CreateState(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { return new BoardState(_o); }
    }
    private sealed class BoardState : global::PRIRONOR.Foundation.Public.Npc.INpcState {
        private readonly CompanionNpc _o;
        internal BoardState(CompanionNpc owner) { _o = owner; }
        public global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind Kind { get { return global::PRIRONOR.Foundation.Public.Npc.NpcIntentKind.ForcedReturn; } }
        public void Enter(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.StandUp(); _o.ReleaseFollowTarget(); }
        /// <summary>
        /// Holds the seat every update until the provider's conditions no longer hold.
        /// </summary>
        public bool Update(global::PRIRONOR.Foundation.Public.Npc.NpcContext context, float dt) { _o.HoldSeat(); return false; }
        public void Exit(global::PRIRONOR.Foundation.Public.Npc.NpcContext context) { _o.EndGoal(1f); }
    }
    }
    /// <summary>
    /// When a boss dies, each loaded, living companion that has a leader and is within 50 units
    /// gets 3 experience.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CompanionBossWitnessPatch {
        private static void Postfix(Character __instance) {
            if (__instance==null || !__instance.IsBoss()) return;
            List<CompanionNpc> roster=PartyRoster.Instance.Loaded;
            // Squared range, compared with sqrMagnitude, avoids a square root.
            const float Range2=50f*50f;
            for (int i=0;i<roster.Count;i++) {
                CompanionNpc c=roster[i];
                // Companions with LeaderId 0 are skipped.
                if (c==null || c.Body==null || c.Body.IsDead() || c.LeaderId==0L) continue;
                if ((c.transform.position-__instance.transform.position).sqrMagnitude>Range2) continue;
                c.GrantExperience(3);
            }
        }
    }
    internal static class CompanionFacts {
        /// <summary>
        /// Returns false for a null or dead character, a missing or invalid view, a non-owner, or
        /// no fact service. Only the owning peer publishes.
        /// </summary>
        internal static bool Publish(Character npc, global::PRIRONOR.Foundation.Public.Npc.NpcFactKind kind) {
            if (npc==null || npc.IsDead()) return false;
            ZNetView view=npc.GetComponent<ZNetView>();
            global::PRIRONOR.Foundation.Public.Npc.INpcFactService service;
            return view!=null && view.IsValid() && view.IsOwner() &&
                global::PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcFacts(out service) &&
                service.Publish(npc,kind);
        }
    }
    internal sealed class CompanionFollowerStealth : global::PRIRONOR.Foundation.Public.Npc.IFollowerStealthProvider {
        internal static readonly CompanionFollowerStealth Instance = new CompanionFollowerStealth();
        /// <summary>
        /// Characters that are not roster companions get factor 1 and false.
        /// </summary>
        public bool TryGetFactor(Character actor, out float factor) {
            CompanionNpc npc=PartyRoster.Instance.Of(actor);
            if (npc == null) return Missing(out factor);
            return npc.TryGetSneakFactor(out factor);
        }
        private static bool Missing(out float factor) { factor=1f; return false; }
    }
    internal static class CompanionIdentity {
        /// <summary>
        /// A stored nonzero seed wins. Otherwise the seed comes from the ZDO uid hash, and 0 is
        /// replaced by 1, so a non-null ZDO never yields 0.
        /// </summary>
        internal static int Seed(ZDO zdo) {
            if (zdo==null) return 0;
            int seed=zdo.GetInt(CompanionKeys.Seed,0);
            if (seed!=0) return seed;
            seed=zdo.m_uid.GetHashCode();
            return seed!=0 ? seed : 1;
        }
        internal static int Rank(ZDO zdo) {
            if (zdo==null) return 0;
            // -1 marks an unset rank. The rank is then derived from the seed rather than stored.
            int rank=zdo.GetInt(CompanionKeys.Rank,-1);
            if (rank<0) return RankFromSeed(Seed(zdo));
            return StrengthRules.ClampRank(rank);
        }
        internal static void SetRank(ZDO zdo, int rank) {
            if (zdo!=null) zdo.Set(CompanionKeys.Rank,StrengthRules.ClampRank(rank));
        }
        internal static int RankFromSeed(int seed) {
            // The unsigned cast keeps negative seeds non-negative. Modulo 1,000,000 gives
            // 0..999999, and dividing gives a roll in [0, 0.999999].
            uint roll=(uint)(seed ^ 4135582) % 1000000u;
            return StrengthRules.RankFromRoll(roll/1000000d);
        }
        /// <summary>
        /// Persist only fills missing values and never overwrites them. Every companion gets a
        /// seed. Adventurers also get an id and a rank.
        /// </summary>
        internal static void Persist(ZDO zdo, bool adventurer) {
            if (zdo==null) return;
            if (zdo.GetInt(CompanionKeys.Seed,0)==0) zdo.Set(CompanionKeys.Seed, Seed(zdo));
            if (adventurer && zdo.GetLong(CompanionKeys.Id,0L)==0L)
                zdo.Set(CompanionKeys.Id, PartyRules.NewId(UnityEngine.Random.Range(1,int.MaxValue),DateTime.UtcNow.Ticks));
            // The rank is derived after the seed has been stored, so it matches later reads of
            // Rank.
            if (adventurer && zdo.GetInt(CompanionKeys.Rank,-1)<0) SetRank(zdo,RankFromSeed(Seed(zdo)));
        }
    }
}
