/*
 * Registers three intent providers for Orsted with the shared NPC intent service when the
 * component is enabled, and disposes their leases when it is disabled, destroyed or when the
 * character dies. The combat (priority 100), ally (50) and idle (10) providers each serve as their
 * own state object. Each forwards its ticks into the same OrstedBrain, advancing its frame clock
 * first. Each Drive reports whether Orsted's code owns control this tick or leaves it to
 * MonsterAI. A death flag set in OnDeath stops any later OnEnable from registering again.
 */
using System;
using BepInEx;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Bridges Orsted's already complete brain/powers to the shared NPC intent lifecycle.
    /// The brain continues to own combat and support behavior; this component owns its registration.
    /// </summary>
    public sealed class OrstedIntentBinding : MonoBehaviour
    {
        /// <summary>
        /// Resolved in Awake and again in OnEnable if still missing; all three providers share this
        /// one brain instance.
        /// </summary>
        private OrstedBrain _brain;
        /// <summary>
        /// Non-null while the providers are registered; OnEnable checks it so the set is never
        /// registered twice.
        /// </summary>
        private IDisposable _combatLease;
        private IDisposable _allyLease;
        private IDisposable _idleLease;
        /// <summary>
        /// Tracks whether OnDeath is attached to m_onDeath, so OnEnable attaches it once and
        /// Release detaches it once.
        /// </summary>
        private bool _deathSubscribed;
        /// <summary>
        /// Set on death and never cleared, so re-enabling the component after death registers
        /// nothing.
        /// </summary>
        private bool _dead;

        private void Awake()
        {
            _brain = GetComponent<OrstedBrain>();
        }

        private void OnEnable()
        {
            if (_brain == null) _brain = GetComponent<OrstedBrain>();
            // Bails out when there is no MonsterAI to register against, after death, or when
            // leases already exist.
            if (_brain == null || _brain.Ai == null || _dead || _combatLease != null) return;

            INpcIntentService intents;
            if (!MTFoundationPlugin.TryGetNpcIntents(out intents))
            {
                Debug.LogWarning("[MT.SevenPowers] Orsted could not register his intents; vanilla MonsterAI remains active.");
                return;
            }

            // Death is hooked before registration, so a death at any point while registered
            // releases the leases.
            if (!_deathSubscribed && _brain.Character != null)
            {
                _brain.Character.m_onDeath += OnDeath;
                _deathSubscribed = true;
            }

            // If any Register call throws, Release disposes the leases already obtained, so the
            // three providers never stay half registered.
            try
            {
                _combatLease = intents.Register(_brain.Ai, new CombatProvider(_brain));
                _allyLease = intents.Register(_brain.Ai, new AllyProvider(_brain));
                _idleLease = intents.Register(_brain.Ai, new IdleProvider(_brain));
            }
            catch (Exception exception)
            {
                Release();
                Debug.LogException(exception);
            }
        }

        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        private void OnDeath()
        {
            _dead = true;
            Release();
        }

        private void Release()
        {
            _brain?.CancelRecitation();
            if (_deathSubscribed && _brain != null && _brain.Character != null)
            {
                _brain.Character.m_onDeath -= OnDeath;
            }
            _deathSubscribed = false;

            // Each lease is disposed once and nulled, so later calls from OnDisable, OnDeath and
            // OnDestroy do nothing further.
            if (_combatLease != null) { _combatLease.Dispose(); _combatLease = null; }
            if (_allyLease != null) { _allyLease.Dispose(); _allyLease = null; }
            if (_idleLease != null) { _idleLease.Dispose(); _idleLease = null; }
        }

        /// <summary>
        /// Applies while Orsted is alive and has a living target or is reciting, and decides each
        /// tick whether his humanoid melee or MonsterAI moves him.
        /// </summary>
        private sealed class CombatProvider : INpcIntentProvider, INpcControlledState
        {
            private readonly OrstedBrain _brain;
            private readonly NpcMeleeMotor _motor = new NpcMeleeMotor();
            private readonly NpcHumanMelee _melee = new NpcHumanMelee();

            internal CombatProvider(OrstedBrain brain) { _brain = brain; }
            public NpcIntentKind Kind { get { return NpcIntentKind.Combat; } }
            public int Priority { get { return 100; } }

            public bool CanExecute(NpcContext context)
            {
                if (context == null || context.Ai == null || _brain.Character == null || _brain.Character.IsDead()) return false;
                Character target = context.Ai.GetTargetCreature();
                // Reciting keeps combat active even without a living target, so a recitation can
                // continue after the target dies or is lost.
                return (target != null && !target.IsDead()) || _brain.Reciting;
            }

            public INpcState CreateState(NpcContext context) { return this; }
            public void Enter(NpcContext context) { _brain.ReadState(); }
            /// <summary>
            /// The result is whatever NpcControlRules.AllowsVanilla reports for the mode Drive
            /// chose.
            /// </summary>
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                _brain.TickFrame(Time.time);
                Humanoid human = _brain.Character as Humanoid;
                Character intentTarget = context.Ai.GetTargetCreature();
                NpcMeleeTuning tuning = OrstedCombatRules.MeleeForPhase(OrstedCombatRules.PhaseNumber(_brain.Phase), 2f);
                // Human melee runs only when not reciting, the character is a Humanoid and a
                // target exists; when it does not take the tick, the brain's own TickCombat runs
                // instead.
                bool humanMelee = !_brain.Reciting && human != null && intentTarget != null
                    && _melee.Tick(_motor, context.Ai, human, intentTarget, dt, ref tuning, true);
                if (!humanMelee) _brain.TickCombat();
                if (_brain.IsAllied) _brain.TickTacticalEye();

                // While reciting, the melee motor is reset and Owned is returned whatever the
                // melee result.
                if (_brain.Reciting)
                {
                    _melee.Reset(_motor, _brain.Character);
                    return NpcControlMode.Owned;
                }
                // Example: not reciting and the melee tick accepted gives Owned; melee declined
                // gives Vanilla, with TickCombat having already run.
                return humanMelee ? NpcControlMode.Owned : NpcControlMode.Vanilla;
            }

            public void Exit(NpcContext context)
            {
                _melee.Reset(_motor, _brain.Character);
            }
        }

        /// <summary>
        /// Applies only while the brain reports IsAllied; it keeps MonsterAI's follow target in
        /// line with Orsted's order and runs support and tactical ticks, always returning Vanilla.
        /// </summary>
        private sealed class AllyProvider : INpcIntentProvider, INpcControlledState
        {
            private readonly OrstedBrain _brain;
            /// <summary>
            /// Starts at zero, so the first Drive re-reads state at once; after that, reads happen
            /// at most every 0.5 seconds.
            /// </summary>
            private float _nextRead;

            internal AllyProvider(OrstedBrain brain) { _brain = brain; }
            public NpcIntentKind Kind { get { return NpcIntentKind.FollowOrPatrol; } }
            public int Priority { get { return 50; } }

            public bool CanExecute(NpcContext context)
            {
                return context != null && context.Ai != null && _brain.Character != null && !_brain.Character.IsDead() && _brain.IsAllied;
            }

            public INpcState CreateState(NpcContext context) { return this; }
            public void Enter(NpcContext context) { ApplyOrder(context); }
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                float now = Time.time;
                _brain.TickFrame(now);
                if (now >= _nextRead)
                {
                    _nextRead = now + 0.5f;
                    _brain.ReadState();
                    ApplyOrder(context);
                }
                _brain.TickSupport();
                _brain.TickTacticalEye();
                return NpcControlMode.Vanilla;
            }

            public void Exit(NpcContext context)
            {
                // The follow target is cleared on exit only once Orsted is no longer allied; an
                // allied exit keeps it.
                if (context != null && context.Ai != null && context.Ai.GetFollowTarget() != null && !_brain.IsAllied)
                {
                    context.Ai.SetFollowTarget(null);
                }
            }

            /// <summary>
            /// With a Follow order the AI follows the resolved leader, set only when it differs; if
            /// no leader resolves, the current follow target stays. Any other order clears it.
            /// </summary>
            private void ApplyOrder(NpcContext context)
            {
                MonsterAI ai = context.Ai;
                if (_brain.Order == OrstedOrder.Follow)
                {
                    Player leader = _brain.ResolveLeader();
                    GameObject leaderObject = leader != null ? leader.gameObject : null;
                    if (leaderObject != null && ai.GetFollowTarget() != leaderObject)
                    {
                        ai.SetFollowTarget(leaderObject);
                    }
                }
                else if (ai.GetFollowTarget() != null)
                {
                    ai.SetFollowTarget(null);
                }
            }
        }

        /// <summary>
        /// Lowest-priority fallback for any living Orsted; it only advances the brain's frame clock
        /// and returns Vanilla.
        /// </summary>
        private sealed class IdleProvider : INpcIntentProvider, INpcControlledState
        {
            private readonly OrstedBrain _brain;
            internal IdleProvider(OrstedBrain brain) { _brain = brain; }
            public NpcIntentKind Kind { get { return NpcIntentKind.Idle; } }
            public int Priority { get { return 10; } }

            public bool CanExecute(NpcContext context)
            {
                return context != null && context.Ai != null && _brain.Character != null && !_brain.Character.IsDead();
            }

            public INpcState CreateState(NpcContext context) { return this; }
            public void Enter(NpcContext context) { _brain.ReadState(); }
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }
            public NpcControlMode Drive(NpcContext context, float dt)
            {
                _brain.TickFrame(Time.time);
                return NpcControlMode.Vanilla;
            }
            public void Exit(NpcContext context) { }
        }
    }
}
