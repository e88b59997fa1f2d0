/*
 * Runs intent arbitration for one NPC. Providers are kept in precedence order and polled during
 * the AI update, and the first that accepts supplies the state that drives the NPC until a later
 * decision picks another. OnUpdateAi is the per-tick entry: it applies any queued target request,
 * decides whether to re-pick, changes state if needed, then updates the active state. A re-pick
 * happens on an explicit request, on engagement, when the current provider drops out, or when the
 * timer is due and a shared budget admits it. Every provider call is wrapped so an exception logs
 * and removes that provider; while _isDispatching is set, removals are queued and applied in the
 * finally block. OnPostUpdateAi follows each update to watch for threat changes, and an empty
 * provider list makes the component retire and destroy itself.
 */
using PRIRONOR.Foundation.Public.Diagnostics;
using PRIRONOR.Foundation.Public.Npc;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    /// <summary>Choose core and companion-mod intentions once per NPC decision tick.</summary>
    public sealed class NpcIntentArbitrator : MonoBehaviour, INpcDecisionClient
    {
        /// <summary>
        /// Shared by every arbitrator, so timer-driven decisions that pass TryAdmit are rationed
        /// across all NPCs together. Explicit requests, engagement and a failing current provider
        /// decide without consulting it.
        /// </summary>
        private static readonly NpcDecisionBudget Budget = new NpcDecisionBudget(6);
        /// <summary>
        /// Read only by ScheduleNextDecision, which passes it to NpcDecisionRules.Interval along
        /// with the nearest-player distance.
        /// </summary>
        internal static bool SavingQuality { get; set; }
        /// <summary>
        /// Plain storage for the decision-client interface; nothing else in this class reads or
        /// writes these two flags.
        /// </summary>
        bool INpcDecisionClient.DecisionWaiting
        {
            get { return _decisionWaiting; }
            set { _decisionWaiting = value; }
        }

        bool INpcDecisionClient.DecisionGranted
        {
            get { return _decisionGranted; }
            set { _decisionGranted = value; }
        }

        bool INpcDecisionClient.DecisionAlive
        {
            // Unity's overloaded != makes the first check false once the component is destroyed;
            // retiring or disabled arbitrators also report not alive.
            get { return this != null && !_isDisposed && !_isRetiring && isActiveAndEnabled; }
        }
        /// <summary>
        /// _scheduled marks that the first, phase-scaled wait has already been taken.
        /// </summary>
        private bool _scheduled, _decisionWaiting, _decisionGranted;
        /// <summary>
        /// Starts true so the first authoritative update always decides; it is cleared only inside
        /// ShouldDecide.
        /// </summary>
        private bool _decisionRequested = true;
        private readonly List<INpcIntentProvider> _providers = new List<INpcIntentProvider>(8);
        /// <summary>
        /// Removals requested while _isDispatching is set wait here until
        /// ApplyPendingProviderRemovals runs; the provider scans check IsPending so queued
        /// providers are skipped meanwhile.
        /// </summary>
        private readonly DeferredRemovalQueue<INpcIntentProvider> _pendingProviderRemovals =
            new DeferredRemovalQueue<INpcIntentProvider>();
        /// <summary>
        /// Last target and alert flag seen by WatchThreat, compared after each update to detect
        /// either edge.
        /// </summary>
        private bool _lastAlerted;
        /// <summary>
        /// _nextDecision is an absolute Time.time; _decisionPhase is fixed in Awake from the AI
        /// instance id; a _committedUntil of 0 means no commitment.
        /// </summary>
        private float _nextDecision, _decisionPhase, _committedUntil;
        private static readonly int HoldsGroup =
            PerfProbe.RegisterGroup("NpcAi.CurrentHolds");
        private static readonly int FindSection = PerfProbe.Register("NpcAi.FindProvider");
        private static readonly int CanExecuteGroup =
            PerfProbe.RegisterGroup("NpcAi.CanExecute");
        private static readonly int TransitionGroup =
            PerfProbe.RegisterGroup("NpcAi.TransitionTo");
        private static readonly int UpdateGroup = PerfProbe.RegisterGroup("NpcAi.Update");
        private Character _lastTarget;
        private MonsterAI _ai;
        private Character _character;
        private int _aiId;
        private NpcContext _context;
        private INpcIntentProvider _currentProvider;
        private INpcState _currentState;
        /// <summary>
        /// True while OnUpdateAi runs provider code; provider-list changes are queued instead of
        /// applied, and RegisterProvider throws.
        /// </summary>
        private bool _isDispatching;
        private bool _isDisposed;
        /// <summary>
        /// Set just before Destroy so IsRetiring and DecisionAlive report it at once, and
        /// RegisterProvider refuses new providers.
        /// </summary>
        private bool _isRetiring;
        private bool _characterDied;
        /// <summary>
        /// Only one pending request is held; a later queue call overwrites an earlier one that has
        /// not been applied yet.
        /// </summary>
        private NpcTargetRequest _targetRequest;
        private bool _hasTargetRequest;
        /// <summary>
        /// Set at the start of OnUpdateAi and cleared in OnPostUpdateAi; QueueTargetRequest is
        /// refused in between.
        /// </summary>
        private bool _inAiUpdate;

        /// <summary>
        /// Only sets a flag; the decision happens on the next authoritative OnUpdateAi and bypasses
        /// both the timer and the budget.
        /// </summary>
        internal void RequestDecision()
        {
            _decisionRequested = true;
        }

        internal Vector3 Position
        {
            get
            {
                // Falls back to this component's own transform when there is no Character.
                return _character == null ? transform.position : _character.transform.position;
            }
        }

        /// <summary>
        /// The explicit-request flag is consumed here. Engagement and a failing current provider
        /// force a decision on every tick without touching it. Because &amp;&amp; short-circuits,
        /// the budget is asked only once the timer is due.
        /// </summary>
        private bool ShouldDecide()
        {
            if (_decisionRequested)
            {
                _decisionRequested = false;
                return true;
            }

            if (IsEngaged())
            {
                return true;
            }

            if (_currentProvider != null && !CurrentProviderHolds())
            {
                return true;
            }

            return Time.time >= _nextDecision && Budget.TryAdmit(this, Time.frameCount);
        }

        private bool IsEngaged()
        {
            // A state of kind SelfDefense or stronger counts as engaged, as does an alerted AI or
            // one with any target. _ai is non-null here because OnUpdateAi exits earlier when
            // Awake found no MonsterAI.
            return (_currentState != null
                    && _currentState.Kind >= NpcIntentKind.SelfDefense)
                   || _ai.IsAlerted()
                   || _ai.GetTargetCreature() != null;
        }

        /// <summary>
        /// Asks the current provider whether it still accepts, through CanContinue for committed
        /// providers. A queued removal counts as not holding, and so does a throw, which also
        /// removes the provider.
        /// </summary>
        private bool CurrentProviderHolds()
        {
            INpcIntentProvider provider = _currentProvider;
            if (_pendingProviderRemovals.IsPending(provider))
            {
                return false;
            }
            PerfProbe.Scope scope = PerfProbe.Enabled
                ? PerfProbe.Begin(HoldsGroup, provider.GetType())
                : default(PerfProbe.Scope);
            try
            {
                return Accepts(provider);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                DisableProvider(provider);
                return false;
            }
            finally
            {
                PerfProbe.End(scope);
            }
        }

        private void ScheduleNextDecision()
        {
            // With an interval of 2 and a phase of 0.25, the first decision is due 0.5 after now,
            // and each later one 2 after the decision before it.
            float close = NpcDecisionRules.Interval(SqrDistanceToNearestPlayer(), SavingQuality);
            // The first wait spreads decisions across the interval; after that the
            // interval itself already carries the per-decision phase.
            _nextDecision = Time.time + (_scheduled ? close : close * _decisionPhase);
            _scheduled = true;
        }

        /// <summary>
        /// Returns NaN when no non-null player exists. The first player seen replaces NaN, and
        /// after that only closer players win; squared distances avoid a square root.
        /// </summary>
        private float SqrDistanceToNearestPlayer()
        {
            List<Player> players = Player.GetAllPlayers();
            Vector3 position = Position;
            float nearest = float.NaN;
            for (int index = 0; index < players.Count; index++)
            {
                Player player = players[index];
                if (player == null)
                {
                    continue;
                }
                float sqr = (player.transform.position - position).sqrMagnitude;
                if (float.IsNaN(nearest) || sqr < nearest)
                {
                    nearest = sqr;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Fires on either edge: the target gaining one *or* losing one.
        /// </summary>
        private void WatchThreat(MonsterAI ai)
        {
            Character target = ai.GetTargetCreature();
            bool alerted = ai.IsAlerted();
            if (ReferenceEquals(target, _lastTarget) && alerted == _lastAlerted)
            {
                return;
            }
            // Only a non-null target that differs from the previous one counts as gained. Losing a
            // target, or a change of alert alone, still requests a decision here but does not wake
            // neighbours.
            bool gained = target != null && !ReferenceEquals(target, _lastTarget);
            _lastTarget = target;
            _lastAlerted = alerted;
            _decisionRequested = true;
            // Kin already abandoned to gathering or exploration read IsAlerted
            // the same way and would otherwise slip past eligibility.
            if (gained)
            {
                NpcArbitratorRegistry.RequestNear(Position, 30f);
            }
        }

        public NpcIntentKind CurrentIntent
        {
            get { return _currentState == null ? NpcIntentKind.None : _currentState.Kind; }
        }

        public NpcContext Context
        {
            get { return _context; }
        }

        internal bool IsRetiring
        {
            get { return _isRetiring; }
        }

        private void Awake()
        {
            // Without a MonsterAI, _context stays null and _aiId stays 0. That turns OnUpdateAi,
            // OnPostUpdateAi and QueueTargetRequest into no-ops and keeps OnEnable from
            // registering.
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            if (_ai == null)
            {
                return;
            }
            _aiId = _ai.GetInstanceID();
            _context = new NpcContext(_ai, _character);
            _decisionPhase = NpcDecisionRules.Phase(_aiId);
            if (_character != null)
            {
                // Captured now so OnEnable skips registration for a body that is already dead.
                _characterDied = _character.IsDead();
                _character.m_onDeath += OnCharacterDeath;
            }
        }

        private void OnEnable()
        {
            // Runs after Awake on the first enable and again on every re-enable; the registry is
            // keyed by the AI's instance id.
            if (_ai != null && _aiId != 0 && !_isDisposed && !_characterDied)
            {
                NpcArbitratorRegistry.Register(_aiId, this);
            }
        }

        private void OnDisable()
        {
            // Disabling drops the registry entry and exits any state, so a re-enabled arbitrator
            // starts from no state.
            ReleaseRegistration();
            ExitCurrentState();
        }

        private void OnDestroy()
        {
            ReleaseRegistration();
            ExitCurrentState();
            if (_character != null)
            {
                _character.m_onDeath -= OnCharacterDeath;
            }
            // Set last, after the state has exited, so Exit still runs with a live context.
            _isDisposed = true;
        }

        internal bool RegisterProvider(INpcIntentProvider provider)
        {
            // Returns false for null, for a duplicate, or when disposed or retiring;
            // NpcIntentService turns each false into an exception.
            if (provider == null || _isDisposed || _isRetiring || ContainsProvider(provider))
            {
                return false;
            }
            if (_isDispatching)
            {
                throw new InvalidOperationException(
                    "NPC providers cannot change during AI dispatch.");
            }

            // Walks back from the end past every provider the new one strictly outranks, so the
            // list stays sorted by kind then priority and ties keep registration order. For one
            // kind with priorities 5, 3, 1, a new priority 3 passes 1, stops at the existing 3,
            // and lands third.
            int insertAt = _providers.Count;
            while (insertAt > 0
                   && NpcIntentPrecedenceRules.ShouldPrecede(
                       provider.Kind,
                       provider.Priority,
                       _providers[insertAt - 1].Kind,
                       _providers[insertAt - 1].Priority))
            {
                insertAt--;
            }

            _providers.Insert(insertAt, provider);
            // A new provider may outrank the current one, so the next tick re-decides.
            _decisionRequested = true;
            return true;
        }


        /// <summary>
        /// Outside dispatch the unregister takes effect now: the provider's state is exited if it
        /// was current, and an empty list retires the component. During dispatch it is only queued,
        /// and ApplyPendingProviderRemovals finishes the work.
        /// </summary>
        internal void UnregisterProvider(INpcIntentProvider provider)
        {
            if (provider == null)
            {
                return;
            }
            if (!_pendingProviderRemovals.Request(
                    _providers,
                    provider,
                    _isDispatching))
            {
                // When Request reports false, nothing else changes and no decision is forced.
                return;
            }
            _decisionRequested = true;
            if (_isDispatching)
            {
                return;
            }
            if (ReferenceEquals(_currentProvider, provider))
            {
                ExitCurrentState();
            }
            if (_providers.Count == 0)
            {
                // Flagged before Destroy, which Unity defers, so code checking IsRetiring or
                // DecisionAlive sees the retirement immediately.
                _isRetiring = true;
                enabled = false;
                Destroy(this);
            }
        }

        /// <summary>
        /// Called each AI tick with the owning MonsterAI. The guards ignore foreign AIs and
        /// re-entrant calls, and every early exit returns true, the same value as when no state is
        /// active.
        /// </summary>
        public bool OnUpdateAi(MonsterAI ai, float deltaTime)
        {
            if (_context == null || _isDisposed || ai != _ai || _isDispatching)
            {
                return true;
            }
            // Set before the death and authority checks, so QueueTargetRequest stays refused until
            // OnPostUpdateAi even on ticks that bail out.
            _inAiUpdate = true;
            if (_characterDied || _character == null)
            {
                _characterDied = true;
                ExitCurrentState();
                return true;
            }
            // Without authority the NPC holds no state. Any queued target request is dropped, and
            // the state is exited under the dispatch flag so provider changes made from Exit are
            // queued and applied in the finally. The decision flag ensures a fresh pick once
            // authority returns.
            if (!_context.HasAuthority)
            {
                _hasTargetRequest = false;
                _isDispatching = true;
                _decisionRequested = true;
                try
                {
                    ExitCurrentState();
                }
                finally
                {
                    _isDispatching = false;
                    ApplyPendingProviderRemovals();
                }
                return true;
            }

            _isDispatching = true;
            try
            {
                // Applied before deciding so providers see the requested target in this same tick.
                ApplyTargetRequest(ai);

                if (ShouldDecide())
                {
                    PerfProbe.Scope findScope = PerfProbe.Begin(FindSection);
                    INpcIntentProvider selected = FindProvider();
                    PerfProbe.End(findScope);
                    // Rescheduled on every decision, forced or timed, so a forced pick also pushes
                    // back the next timed one.
                    ScheduleNextDecision();
                    if (!ReferenceEquals(_currentProvider, selected))
                    {
                        PerfProbe.Scope transitionScope = PerfProbe.Enabled && selected != null
                            ? PerfProbe.Begin(TransitionGroup, selected.GetType())
                            : default(PerfProbe.Scope);
                        bool transitioned = TransitionTo(selected);
                        PerfProbe.End(transitionScope);
                        // A failed transition has already logged, removed the provider and left no
                        // state. The flag makes the next tick try the remaining providers, and no
                        // state is updated this tick.
                        if (!transitioned)
                        {
                            _decisionRequested = true;
                            return true;
                        }
                    }
                }

                if (_currentState == null)
                {
                    return true;
                }
                PerfProbe.Scope updateScope = PerfProbe.Enabled
                    ? PerfProbe.Begin(UpdateGroup, _currentState.GetType())
                    : default(PerfProbe.Scope);
                try
                {
                    // Controlled states report through Drive, whose result
                    // NpcControlRules.AllowsVanilla turns into the return value; other states
                    // return Update's result directly.
                    if (_currentState is INpcControlledState controlled)
                    {
                        return NpcControlRules.AllowsVanilla(
                            controlled.Drive(_context, deltaTime));
                    }
                    return _currentState.Update(_context, deltaTime);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    // The provider is now established to be faulting; leaving it in
                    // the list would re-create and re-Exit a State every decision
                    // interval for the rest of the NPC's life.
                    DisableProvider(_currentProvider);
                    ExitCurrentState();
                    return true;
                }
                finally
                {
                    PerfProbe.End(updateScope);
                }
            }
            finally
            {
                // Runs on every path out of the authoritative branch. A death raised during the
                // tick exits the state now, then queued removals are applied, which may exit the
                // state or retire the component.
                _isDispatching = false;
                if (_characterDied)
                {
                    ExitCurrentState();
                }
                ApplyPendingProviderRemovals();
            }
        }

        internal bool QueueTargetRequest(MonsterAI ai, NpcTargetRequest request)
        {
            // Accepted only for this AI, with authority, while alive, enabled and outside the AI
            // update; false means the request was not stored.
            if (ai != _ai || _context == null || _isDisposed || _isRetiring
                || _characterDied || _isDispatching || _inAiUpdate || !isActiveAndEnabled
                || !_context.HasAuthority)
            {
                return false;
            }
            _targetRequest = request;
            _hasTargetRequest = true;

            _decisionRequested = true;
            return true;
        }

        private void ApplyTargetRequest(MonsterAI ai)
        {
            if (!_hasTargetRequest)
            {
                return;
            }
            // The flag and stored request are cleared before Apply, so a request is applied at
            // most once even if Apply throws.
            _hasTargetRequest = false;
            NpcTargetRequest request = _targetRequest;
            _targetRequest = default(NpcTargetRequest);
            NpcTargetRequests.Apply(ai, request);
        }

        private void OnCharacterDeath()
        {
            _characterDied = true;
            // A callback raised during dispatch remains in the current update; the
            // dispatch observes this flag after the state returns.
            if (!_isDispatching)
            {
                ExitCurrentState();
            }
        }

        public void OnPostUpdateAi(MonsterAI ai, float deltaTime)
        {
            // Reset before any other guard, so target requests reopen even when the rest is
            // skipped; threat watching runs only with authority on a living character.
            if (ai == _ai)
            {
                _inAiUpdate = false;
            }
            if (_context == null || _isDisposed || ai != _ai || _characterDied
                || !_context.HasAuthority)
            {
                return;
            }
            WatchThreat(ai);
        }

        private INpcIntentProvider FindProvider()
        {
            // Sensors run first so every CanExecute or CanContinue in the scan sees freshly sensed
            // data. The current provider counts as held only while its commitment is locked and it
            // still accepts.
            SenseProviders();
            INpcIntentProvider current = _currentProvider;
            bool held = current != null
                        && NpcCommitmentRules.Locked(Time.time, _committedUntil)
                        && CurrentProviderHolds();
            // The current kind is the bar that MayTakeOver measures each provider against while
            // the commitment holds.
            var eligible = current != null ? current.Kind : NpcIntentKind.None;

            for (int index = 0; index < _providers.Count; index++)
            {
                INpcIntentProvider provider = _providers[index];
                if (_pendingProviderRemovals.IsPending(provider))
                {
                    continue;
                }
                // A committed intent keeps the NPC until its own minimum elapses;
                // only an explicitly stronger emergency may take over. Enumeration
                // still stops at the current provider so cheaper weaker providers
                // do not run while the commitment holds.
                if (held && !NpcCommitmentRules.MayTakeOver(
                        provider.Kind, eligible, locked: true))
                {
                    return current;
                }
                PerfProbe.Scope scope = PerfProbe.Enabled
                    ? PerfProbe.Begin(CanExecuteGroup, provider.GetType())
                    : default(PerfProbe.Scope);
                try
                {
                    // Pending is checked again after Accepts because the provider's own call can
                    // unregister it mid-scan.
                    if (Accepts(provider) && !_pendingProviderRemovals.IsPending(provider))
                    {
                        return provider;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    DisableProvider(provider);
                    // Stepping back one index revisits this slot, so if the provider was removed
                    // outright, the one that shifted into its place is not skipped.
                    index--;
                }
                finally
                {
                    PerfProbe.End(scope);
                }
            }

            // With no taker, a held current provider is kept; otherwise null makes TransitionTo
            // leave the NPC with no state.
            return held ? current : null;
        }

        private bool Accepts(INpcIntentProvider provider)
        {
            // Parsed as (is current and committed) ? CanContinue : CanExecute, so only the running
            // provider is asked whether to continue. Any other provider, or a current one without
            // a commitment, is asked CanExecute.
            return ReferenceEquals(provider, _currentProvider)
                   && provider is INpcIntentCommitment commitment
                ? commitment.CanContinue(_context)
                : provider.CanExecute(_context);
        }

        private void SenseProviders()
        {
            // A sensor that throws is removed and the scan continues; here the removal is only
            // queued, so loop indices stay valid.
            for (int index = 0; index < _providers.Count; index++)
            {
                INpcIntentProvider provider = _providers[index];
                if (provider is INpcIntentSensor sensor
                    && !_pendingProviderRemovals.IsPending(provider))
                {
                    try
                    {
                        sensor.Sense(_context);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                        DisableProvider(provider);
                    }
                }
            }
        }

        private bool TransitionTo(INpcIntentProvider provider)
        {
            // The old state exits before the new one is created, so at most one state is entered
            // at a time. A null provider means no state and counts as success.
            ExitCurrentState();
            if (provider == null)
            {
                return true;
            }

            try
            {
                INpcState state = provider.CreateState(_context);
                if (state == null)
                {
                    throw new InvalidOperationException(
                        "NPC provider returned a null state.");
                }

                // Provider and state are stored before Enter, so a throwing Enter is still unwound
                // by ExitCurrentState in the catch.
                _currentProvider = provider;
                _currentState = state;
                _committedUntil = provider is INpcIntentCommitment committed
                    ? NpcCommitmentRules.CommittedUntil(Time.time, committed.MinCommitSeconds)
                    : 0f;
                state.Enter(_context);
                // Enter may itself unregister the provider; if so, the new state is exited
                // straight away and the call still reports success.
                if (_pendingProviderRemovals.IsPending(provider))
                {
                    ExitCurrentState();
                }
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                DisableProvider(provider);
                ExitCurrentState();
                return false;
            }
        }

        private void ExitCurrentState()
        {
            // Fields are cleared before Exit is called, so a re-entrant exit from inside Exit
            // finds nothing to do. A decision is requested only when a state existed, and a
            // throwing Exit is logged while its provider stays registered.
            INpcState previousState = _currentState;
            _currentState = null;
            _currentProvider = null;
            _committedUntil = 0f;
            if (previousState == null || _context == null)
            {
                return;
            }
            _decisionRequested = true;

            try
            {
                previousState.Exit(_context);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }


        private void DisableProvider(INpcIntentProvider provider)
        {
            // During dispatch the removal is queued like an unregister; otherwise only the first
            // reference-equal entry is removed. Neither path exits the state or retires the
            // component.
            if (provider == null)
            {
                return;
            }
            if (_isDispatching)
            {
                _pendingProviderRemovals.Request(_providers, provider, true);
                return;
            }
            for (int index = 0; index < _providers.Count; index++)
            {
                if (ReferenceEquals(_providers[index], provider))
                {
                    _providers.RemoveAt(index);
                    return;
                }
            }
        }

        private bool ContainsProvider(INpcIntentProvider provider)
        {
            for (int index = 0; index < _providers.Count; index++)
            {
                if (ReferenceEquals(_providers[index], provider))
                {
                    return true;
                }
            }
            return false;
        }


        private void ApplyPendingProviderRemovals()
        {
            INpcIntentProvider current = _currentProvider;
            // Whether the current provider is queued is read before Apply runs on the queue.
            bool currentRemoval = _pendingProviderRemovals.IsPending(current);
            _pendingProviderRemovals.Apply(_providers);
            if (currentRemoval)
            {
                ExitCurrentState();
            }

            if (_providers.Count == 0 && !_isDisposed)
            {
                // The id slot must be free immediately: the adapter takes it in
                // Awake, which Destroy's deferral never leaves in time.
                _isRetiring = true;
                enabled = false;
                Destroy(this);
            }
        }

        private void ReleaseRegistration()
        {
            // _aiId stays 0 when Awake found no MonsterAI, and such a component never registered.
            if (_aiId != 0)
            {
                NpcArbitratorRegistry.Unregister(_aiId, this);
            }
        }
    }
}
