/*
 * Runs one assault attempt as a transaction. The session state is checked and an attempt prepared,
 * then movement is started, 20 stamina spent and the attempt committed. If anything fails before
 * the commit, the movement token is disposed and the attempt aborted. A started token is kept in
 * _active until Dispose stops it.
 */
using System;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Ports;

namespace PRIRONOR.Weapons.Techniques.Application
{
    internal sealed class ExecuteAssault : IDisposable
    {
        private readonly PRIRONOR.Weapons.Techniques.Runtime.AssaultSessionState _state;
        private readonly PRIRONOR.Foundation.Public.Movement.IMovementService _movement;
        /// <summary>
        /// Token of the most recently started assault, stopped by Dispose.
        /// </summary>
        private PRIRONOR.Foundation.Public.Movement.IMovementToken _active;

        internal ExecuteAssault(PRIRONOR.Weapons.Techniques.Runtime.AssaultSessionState state, PRIRONOR.Foundation.Public.Movement.IMovementService movement)
        {
            _state = state ?? throw new ArgumentNullException("state");
            _movement = movement ?? throw new ArgumentNullException("movement");
        }

        internal AssaultExecutionResult Execute(IAssaultActor actor, double now)
        {
            if (actor == null) throw new ArgumentNullException("actor");
            if (!actor.CanExecute) return AssaultExecutionResult.Unavailable;
            int rank = actor.Rank;
            float stamina = actor.Stamina;
            // Evaluated before TryPrepare so that a refusal can report a specific reason.
            AssaultAvailability availability = _state.Evaluate(rank, stamina, now);
            if (availability != AssaultAvailability.Ready) return ResultFor(availability);
            long attempt;
            if (!_state.TryPrepare(rank, stamina, now, out attempt))
                return AssaultExecutionResult.Unavailable;

            PRIRONOR.Foundation.Public.Movement.IMovementToken token = null;
            bool committed = false;
            try
            {
                PRIRONOR.Foundation.Public.Movement.IMovementOperation operation = actor.PrepareMovement();
                if (operation == null || !_movement.TryStart(
                    new PRIRONOR.Foundation.Public.Movement.MovementRequest(operation), out token))
                    return AssaultExecutionResult.MovementRejected;
                // The token can already be inactive, or the actor may no longer qualify once
                // movement has started.
                if (!token.IsActive || !actor.CanExecute) return AssaultExecutionResult.Unavailable;
                // Spent only after movement is running, so a refused start never costs stamina.
                if (!actor.TrySpendStamina(20f))
                    return AssaultExecutionResult.InsufficientStamina;
                committed = _state.TryCommit(attempt, now);
                // The stamina is already spent here, but the finally block still stops the
                // movement and aborts the attempt.
                if (!committed) throw new InvalidOperationException("Prepared assault could not commit after payment.");
                _active = token;
                return AssaultExecutionResult.Started;
            }
            finally
            {
                // committed is true only on the Started path, so every other return or exception
                // rolls back. Abort runs even if disposing the token throws.
                if (!committed)
                {
                    try { if (token != null) token.Dispose(); }
                    finally { _state.Abort(attempt); }
                }
            }
        }

        public void Dispose()
        {
            PRIRONOR.Foundation.Public.Movement.IMovementToken token = _active;
            // The field is cleared before disposing, so a second Dispose finds nothing to stop.
            _active = null;
            if (token != null) token.Dispose();
        }

        private static AssaultExecutionResult ResultFor(AssaultAvailability availability)
        {
            if (availability == AssaultAvailability.NotLearned) return AssaultExecutionResult.NotLearned;
            if (availability == AssaultAvailability.Cooldown) return AssaultExecutionResult.Cooldown;
            if (availability == AssaultAvailability.InsufficientStamina) return AssaultExecutionResult.InsufficientStamina;
            // Every other value, such as InvalidState, maps to Unavailable.
            return AssaultExecutionResult.Unavailable;
        }
    }
}
