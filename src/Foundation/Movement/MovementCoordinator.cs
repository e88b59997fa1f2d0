/*
 * Lets one movement operation run at a time on the thread that built the coordinator. TryStart
 * hands out a Lease as the token and replaces the current lease when priority allows. Tick steps
 * the operation and ends it when it finishes, throws or loses its context. Cancel, disposing the
 * token, and Dispose each stop it with a reason. The _executing flag guards against reentry: calls
 * made while a start, tick or stop is running are refused or stored in _pendingStop, and
 * FinishExecution applies that stored stop when the outer call unwinds.
 */
using System;
using System.Threading;
using PRIRONOR.Foundation.Public.Movement;

namespace PRIRONOR.Foundation.Movement;

internal sealed class MovementCoordinator : IMovementService, IDisposable
{
    private readonly IMovementContext _context;
    private readonly Action<Exception> _reportFailure;
    /// <summary>
    /// This id is captured at construction, and AssertThread checks each entry point against it.
    /// </summary>
    private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;
    private Lease _active;
    private bool _executing;
    private bool _disposed;
    private MovementStopReason? _pendingStop;

    internal MovementCoordinator(IMovementContext context, Action<Exception> reportFailure)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _reportFailure = reportFailure ?? throw new ArgumentNullException(nameof(reportFailure));
    }

    public bool HasActiveMovement => _active != null;

    public bool TryStart(MovementRequest request, out IMovementToken token)
    {
        AssertThread();
        token = null;
        if (_disposed) { throw new ObjectDisposedException(nameof(MovementCoordinator)); }
        if (request.Operation == null) { throw new ArgumentException("A movement operation is required.", nameof(request)); }
        if (request.Priority < 0) { throw new ArgumentOutOfRangeException(nameof(request)); }
        if (_executing) { return false; }
        if (!_context.CanStart) { return false; }
        // Starting the same operation object again returns the existing lease if the priority
        // matches and refuses otherwise, so this call can never change the priority.
        if (_active != null && ReferenceEquals(_active.Operation, request.Operation))
        {
            if (_active.Priority != request.Priority) { return false; }
            token = _active;
            return true;
        }
        if (_active != null && !MovementPriorityRules.CanReplace(request.Priority, _active.Priority))
        {
            return false;
        }
        Lease lease = new(this, request.Operation, request.Priority);
        _executing = true;
        try
        {
            // The old operation is stopped with Replaced before the new one binds. If that Stop
            // throws, the start fails and nothing is left active.
            if (!EndActive(MovementStopReason.Replaced)) { return false; }
            // The old operation's Stop may have disposed the coordinator, queued a cancel or
            // invalidated the context, and any of these abandons the new lease.
            if (_disposed || _pendingStop.HasValue || !_context.CanStart) { return false; }
            _context.Bind();
            _active = lease;
            token = lease;
            return true;
        }
        finally
        {
            FinishExecution();
        }
    }

    internal void Tick(float deltaTime)
    {
        AssertThread();
        if (_disposed || _executing || _active == null) { return; }
        // NaN, infinite, zero and negative deltas are rejected before the operation is stepped.
        if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(deltaTime));
        }
        _executing = true;
        try
        {
            if (!_context.IsValid)
            {
                EndActive(MovementStopReason.Interrupted);
                return;
            }
            bool active;
            try { active = _active.Operation.Step(deltaTime); }
            catch (Exception error)
            {
                EndActive(MovementStopReason.Faulted);
                _reportFailure(error);
                return;
            }
            // If Step requested a stop, the pending reason wins, and FinishExecution ends the
            // operation with that reason instead of Completed.
            if (!active && !_pendingStop.HasValue) { EndActive(MovementStopReason.Completed); }
        }
        finally
        {
            FinishExecution();
        }
    }

    internal void Cancel(MovementStopReason reason)
    {
        AssertThread();
        if (_executing)
        {
            // While a call is executing, the first stop reason recorded is kept and later reasons
            // are ignored.
            if (!_pendingStop.HasValue) { _pendingStop = reason; }
            return;
        }
        _executing = true;
        try { EndActive(reason); }
        finally { FinishExecution(); }
    }

    private bool EndActive(MovementStopReason reason)
    {
        Lease lease = _active;
        if (lease == null) { return true; }
        IMovementOperation operation = lease.Operation;
        // The lease is cleared and invalidated before Stop is called, so disposing the old token
        // or cancelling from inside Stop finds nothing to end.
        _active = null;
        lease.Invalidate(reason);
        _context.Release();
        try
        {
            operation.Stop(reason);
            return true;
        }
        catch (Exception error)
        {
            _reportFailure(error);
            return false;
        }
    }

    private void FinishExecution()
    {
        try
        {
            if (_pendingStop.HasValue)
            {
                MovementStopReason reason = _pendingStop.Value;
                _pendingStop = null;
                EndActive(reason);
            }
        }
        finally
        {
            // The finally block resets both flags even if applying the pending stop throws, so the
            // coordinator never stays locked in _executing.
            _pendingStop = null;
            _executing = false;
        }
    }

    private void Release(Lease lease)
    {
        AssertThread();
        // A lease that has already been replaced is not the active one and does nothing here.
        if (ReferenceEquals(_active, lease)) { Cancel(MovementStopReason.Cancelled); }
    }

    public void Dispose()
    {
        AssertThread();
        if (_disposed) { return; }
        // The flag is set before cancelling, so a TryStart called from within the operation's Stop
        // throws ObjectDisposedException.
        _disposed = true;
        Cancel(MovementStopReason.PluginDisabled);
    }

    private void AssertThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != _threadId)
        {
            throw new InvalidOperationException("Movement operations require the owning thread.");
        }
    }

    private sealed class Lease : IMovementToken
    {
        /// <summary>
        /// Nulled by Invalidate; this drives IsActive and makes later Dispose calls on an ended
        /// lease do nothing.
        /// </summary>
        private MovementCoordinator _owner;

        internal IMovementOperation Operation { get; private set; }
        internal int Priority { get; }
        public bool IsActive => _owner != null;
        public MovementStopReason? StopReason { get; private set; }

        internal Lease(MovementCoordinator owner, IMovementOperation operation, int priority)
        {
            _owner = owner;
            Operation = operation;
            Priority = priority;
        }

        public void Dispose() => _owner?.Release(this);

        internal void Invalidate(MovementStopReason reason)
        {
            _owner = null;
            Operation = null;
            StopReason = reason;
        }
    }
}
