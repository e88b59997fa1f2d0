/*
 * Registers two intents with the Foundation intent service for the Badigadi's BaseAI: Combat at
 * priority 100 and FollowOrPatrol at priority 60. Their handles are disposed on death, on disable
 * or on destroy. Each phase is both its own provider and its own state, so its fields last across
 * entries. CombatPhase runs its steps in a fixed order: airborne hold, retargeting, techniques,
 * defense, leap, combo and pursuit. Each step can claim control for that tick. GuardPhase stands
 * still while reviving, follows a leader or returns to the guard point.
 */
using System;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Orsted;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// The phase overlay above the Foundation brain. In a fight he is the Combat intent; otherwise
    /// he guards his post or follows his leader.
    /// </summary>
    internal sealed class BadigadiIntentBinding : MonoBehaviour
    {
        /// <summary>
        /// Harmony reflection resolves a delegate to BaseAI's non-public MoveTo once, for every
        /// instance.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));

        private BadigadiMaster _master;
        private IDisposable _combat;
        private IDisposable _guard;

        private void Awake()
        {
            _master = GetComponent<BadigadiMaster>();
        }

        private void OnEnable()
        {
            if (_master == null) _master = GetComponent<BadigadiMaster>();
            // Without a master, an AI or the intent service nothing is registered, so Release
            // finds nothing to dispose.
            if (_master == null || _master.Ai == null || !MTFoundationPlugin.TryGetNpcIntents(out INpcIntentService intents))
                return;

            _combat = intents.Register(_master.Ai, new CombatPhase(_master));
            _guard = intents.Register(_master.Ai, new GuardPhase(_master));
            // Releasing on death as well lets the intents go before disable or destroy.
            _master.Character.m_onDeath += Release;
        }

        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        private void Release()
        {
            // Release unsubscribes itself and clears both handles, so calling it again after
            // death, disable or destroy does nothing.
            if (_master != null && _master.Character != null) _master.Character.m_onDeath -= Release;
            _combat?.Dispose();
            _combat = null;
            _guard?.Dispose();
            _guard = null;
        }

        private sealed class CombatPhase : INpcIntentProvider, INpcControlledState
        {
            private readonly BadigadiMaster _master;
            private readonly NpcMeleeMotor _motor = new NpcMeleeMotor();
            private readonly NpcComboDriver _combo = new NpcComboDriver();
            private float _retarget;

            internal CombatPhase(BadigadiMaster master)
            {
                _master = master;
            }

            public NpcIntentKind Kind => NpcIntentKind.Combat;
            /// <summary>
            /// Ranks above GuardPhase, which has priority 60.
            /// </summary>
            public int Priority => 100;

            public bool CanExecute(NpcContext context)
            {
                // In a duel he needs no target. Outside one he needs a living target, and he never
                // fights while reviving.
                return _master.Character != null && !_master.Character.IsDead() && !_master.Reviving &&
                       (_master.InDuel || context.Ai.GetTargetCreature() != null && !context.Ai.GetTargetCreature().IsDead());
            }

            public INpcState CreateState(NpcContext context)
            {
                // Returns itself, so _retarget keeps counting across entries, while Exit resets
                // the motor and the combo.
                return this;
            }

            public void Enter(NpcContext context)
            {
                _master.ApplyFaction();
                // Clears the follow target unless he is following a leader.
                if (!_master.Follows) context.Ai.SetFollowTarget(null);
                _master.Battle.Enter();
            }

            public bool Update(NpcContext context, float dt)
            {
                // Tells the intent service whether the vanilla AI may still run this tick, based
                // on the mode Drive returns.
                return NpcControlRules.AllowsVanilla(Drive(context, dt));
            }

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                _master.Battle.RefreshSpeed();

                // While airborne nothing else drives him.
                if (_master.Battle.Airborne()) return NpcControlMode.Owned;

                // Retargeting runs before the target is read, so a switch takes effect on this
                // same tick.
                Spread(context, dt);

                Character target = context.Ai.GetTargetCreature();

                // His techniques run even with no target.
                if (_master.TickTechniques(target, dt)) return NpcControlMode.Owned;

                Humanoid body = _master.Character as Humanoid;
                // The tuning depends on his health through Enraged. It is passed by ref to the
                // motor and the combo.
                NpcMeleeTuning tuning = BadigadiRules.Tuning(BadigadiRules.Enraged(_master.Character.GetHealthPercentage()));
                // Defense is tried only when he is not already mid-attack.
                if (body != null && target != null && !body.InAttack() &&
                    _motor.TickDefense(context.Ai, body, target, dt, ref tuning, false, HasFists(body), false))
                {
                    return NpcControlMode.Owned;
                }

                if (_master.Battle.TryLeap(target)) return NpcControlMode.Owned;

                if (body != null && target != null) _combo.Tick(body, context.Ai, target, ref tuning);
                // When pursuit does not take over, the vanilla AI moves him.
                if (!_motor.TickPursuit(_master.Character, target, ref tuning)) return NpcControlMode.Vanilla;
                return NpcControlMode.Owned;
            }

            public void Exit(NpcContext context)
            {
                // Exit clears the motor, combo, techniques and battle state, so the next fight
                // starts fresh.
                _combo.Reset();
                _motor.Reset(_master.Character);
                _master.CancelTechniques();
                _master.Battle.Exit();
            }

            /// <summary>
            /// Every few seconds, outside a duel, he turns on the weakest enemy within 15 m, unless
            /// his current target is weaker still or nearly dead.
            /// </summary>
            private void Spread(NpcContext context, float dt)
            {
                // Counts down by dt and rechecks every 3 s. A duel skips it entirely.
                if (_master.InDuel || (_retarget -= dt) > 0f) return;
                _retarget = 3f;

                Character current = context.Ai.GetTargetCreature();
                Character weakest = null;
                Vector3 at = _master.transform.position;
                foreach (Character character in Character.GetAllCharacters())
                {
                    // Candidates are living enemies within 15 m other than the current target,
                    // ranked by absolute health.
                    if (character == null || character == current || character.IsDead() || !BaseAI.IsEnemy(_master.Character, character)) continue;
                    if ((character.transform.position - at).sqrMagnitude > 15f * 15f) continue;
                    if (weakest == null || character.GetHealth() < weakest.GetHealth()) weakest = character;
                }

                if (weakest == null) return;
                // He keeps the current target only if it has less health than every candidate and
                // is at or below 25%. With the current target at 80 HP and 20% against a weakest
                // of 120 HP, he keeps it. At 50% he switches.
                if (current == null || current.IsDead() || weakest.GetHealth() <= current.GetHealth() ||
                    current.GetHealthPercentage() > 0.25f)
                {
                    OrstedAiFields.AssignTarget(context.Ai, weakest);
                }
            }

            private static bool HasFists(Humanoid body)
            {
                // Counts as fists any weapon whose skill is Unarmed, not only the cloned fists
                // item.
                ItemDrop.ItemData weapon = body.GetCurrentWeapon();
                return weapon != null && weapon.m_shared != null && weapon.m_shared.m_attack != null &&
                       weapon.m_shared.m_skillType == Skills.SkillType.Unarmed;
            }
        }

        private sealed class GuardPhase : INpcIntentProvider, INpcControlledState
        {
            private readonly BadigadiMaster _master;

            internal GuardPhase(BadigadiMaster master)
            {
                _master = master;
            }

            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;
            public int Priority => 60;

            public bool CanExecute(NpcContext context)
            {
                // Active outside a duel, and during a duel only while reviving.
                return _master.Character != null && !_master.Character.IsDead() && (!_master.InDuel || _master.Reviving);
            }

            public INpcState CreateState(NpcContext context)
            {
                return this;
            }

            public void Enter(NpcContext context)
            {
                _master.ApplyFaction();
            }

            public bool Update(NpcContext context, float dt)
            {
                return NpcControlRules.AllowsVanilla(Drive(context, dt));
            }

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                // While reviving he is held in place and the vanilla AI gets no control.
                if (_master.Reviving)
                {
                    context.Ai.StopMoving();
                    return NpcControlMode.Owned;
                }

                // With a leader he is unanchored and the vanilla AI does the following.
                Player leader = _master.Follows ? _master.ResolveLeader() : null;
                if (leader != null)
                {
                    context.IsAnchored = false;
                    if (context.Ai.GetFollowTarget() != leader.gameObject) context.Ai.SetFollowTarget(leader.gameObject);
                    return NpcControlMode.Vanilla;
                }

                // Without a leader he is anchored to his guard point with a 30 m radius. He walks
                // back when more than 1 m away and otherwise stands still.
                if (context.Ai.GetFollowTarget() != null) context.Ai.SetFollowTarget(null);
                context.IsAnchored = true;
                context.AnchorPosition = _master.GuardPoint;
                context.AnchorRadius = 30f;
                if ((_master.transform.position - _master.GuardPoint).sqrMagnitude > 1f)
                    MoveTo(context.Ai, dt, _master.GuardPoint, 1f, false);
                else
                    context.Ai.StopMoving();

                return NpcControlMode.Owned;
            }

            public void Exit(NpcContext context)
            {
                // Clears the anchor so that the next intent is not held to the guard point.
                context.IsAnchored = false;
            }
        }
    }
}
