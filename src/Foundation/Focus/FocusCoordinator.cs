/*
 * Keeps a stack of open mod windows that hold focus. Each window is tracked as a lease in a doubly
 * linked list whose tail is the top window, plus a map keyed by object identity to catch
 * duplicates. Input capture is entered when the first window acquires focus and exited when the
 * last lease is released, however that release happens. CloseTop and CloseAll release a lease
 * first and then ask its window to close, reporting the window's failures rather than rethrowing
 * them. Every operation except HasFocus must run on the thread that built the coordinator.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Focus;

namespace PRIRONOR.Foundation.Focus
{
    internal sealed class FocusCoordinator : IFocusService
    {
        private readonly IFocusInputGate _input;
        private readonly Action<Exception> _reportFailure;
        private readonly Dictionary<IModWindow, Lease> _windows =
            new Dictionary<IModWindow, Lease>(WindowIdentityComparer.Instance);
        /// <summary>
        /// Captured at construction; Acquire, CloseTop, CloseAll, Release and Dispose all compare
        /// the calling thread against it through AssertThread.
        /// </summary>
        private readonly int _threadId =
            System.Threading.Thread.CurrentThread.ManagedThreadId;
        private Lease _top;
        /// <summary>
        /// Set while CloseTop or CloseAll runs, so a window's Close callback cannot start a nested
        /// close or acquire focus mid-loop.
        /// </summary>
        private bool _closing;
        private bool _disposed;

        internal FocusCoordinator(
            IFocusInputGate input,
            Action<Exception> reportFailure)
        {
            _input = input ?? throw new ArgumentNullException(nameof(input));
            _reportFailure = reportFailure
                ?? throw new ArgumentNullException(nameof(reportFailure));
        }

        public bool HasFocus => _windows.Count != 0;

        public IFocusToken Acquire(IModWindow window)
        {
            AssertThread();
            if (window == null) throw new ArgumentNullException(nameof(window));
            if (_disposed) throw new ObjectDisposedException(nameof(FocusCoordinator));
            // Acquisition is refused while windows are being closed, including from a window's own
            // Close callback, so the close loop never meets a window added during it.
            if (_closing)
                throw new InvalidOperationException(
                    "A window cannot acquire focus during forced closure.");
            // Acquiring again for the same window object returns its existing lease and does not
            // move it to the top.
            if (_windows.TryGetValue(window, out Lease existing))
                return existing;

            var lease = new Lease(this, window);
            _windows.Add(window, lease);
            try
            {
                // Input capture is entered only on the zero-to-one transition; if Enter throws,
                // the new lease is removed and invalidated, so neither the map nor the stack
                // changes.
                if (_windows.Count == 1) _input.Enter();
            }
            catch
            {
                _windows.Remove(window);
                lease.Invalidate();
                throw;
            }
            // The lease is linked in only after Enter succeeds, so a failed acquisition never
            // appears in the stack.
            lease.Previous = _top;
            if (_top != null) _top.Next = lease;
            _top = lease;
            return lease;
        }

        internal bool CloseTop(FocusCloseReason reason)
        {
            AssertThread();
            if (_closing || _top == null) return false;
            _closing = true;
            try
            {
                CloseLease(_top, reason);
            }
            finally
            {
                _closing = false;
                // A Dispose made inside a window's Close finds _closing set, so its CloseAll
                // returns at once; the remaining windows are closed here once the guard is lifted.
                if (_disposed)
                    CloseAll(FocusCloseReason.PluginDisabled);
            }
            return true;
        }

        internal void CloseAll(FocusCloseReason reason)
        {
            AssertThread();
            if (_closing) return;
            _closing = true;
            try
            {
                // Each CloseLease releases the current top and moves _top to its predecessor, so
                // the loop closes windows from newest to oldest.
                while (_top != null)
                    CloseLease(_top, reason);
            }
            finally
            {
                _closing = false;
            }
        }

        private void CloseLease(Lease lease, FocusCloseReason reason)
        {
            IModWindow window = lease.Window;
            // Releasing before calling Close turns the window's own token Dispose inside Close
            // into a no-op, and a throwing Close cannot leave a lease behind.
            Release(lease);
            try
            {
                window.Close(reason);
            }
            catch (Exception error)
            {
                _reportFailure(error);
            }
        }

        private void Release(Lease lease)
        {
            AssertThread();
            // Leases that were already released or invalidated are ignored.
            if (!lease.IsActive) return;
            _windows.Remove(lease.Window);
            // Unlinking works anywhere in the list, so a lower window can dispose its token out of
            // order; _top moves only when the top lease itself leaves.
            if (lease.Previous != null) lease.Previous.Next = lease.Next;
            if (lease.Next != null) lease.Next.Previous = lease.Previous;
            if (ReferenceEquals(_top, lease)) _top = lease.Previous;
            lease.Invalidate();
            // Input capture is exited only when the last lease goes, whether by token Dispose or
            // by a forced close.
            if (_windows.Count == 0) _input.Exit();
        }

        public void Dispose()
        {
            AssertThread();
            if (_disposed) return;
            _disposed = true;
            CloseAll(FocusCloseReason.PluginDisabled);
        }

        private void AssertThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _threadId)
                throw new InvalidOperationException(
                    "Focus operations require the owning thread.");
        }

        private sealed class Lease : IFocusToken
        {
            private FocusCoordinator _owner;
            internal Lease Previous;
            internal Lease Next;
            internal IModWindow Window { get; private set; }
            public bool IsActive => _owner != null;

            internal Lease(FocusCoordinator owner, IModWindow window)
            {
                _owner = owner;
                Window = window;
            }

            /// <summary>
            /// After Invalidate clears the owner, any further Dispose call does nothing.
            /// </summary>
            public void Dispose() => _owner?.Release(this);

            internal void Invalidate()
            {
                _owner = null;
                Window = null;
                Previous = null;
                Next = null;
            }
        }

        /// <summary>
        /// Compares by object identity, so a window that overrides Equals or GetHashCode still gets
        /// exactly one lease per instance.
        /// </summary>
        private sealed class WindowIdentityComparer
            : IEqualityComparer<IModWindow>
        {
            internal static readonly WindowIdentityComparer Instance
                = new WindowIdentityComparer();

            public bool Equals(IModWindow left, IModWindow right) =>
                ReferenceEquals(left, right);

            public int GetHashCode(IModWindow window) =>
                System.Runtime.CompilerServices.RuntimeHelpers
                    .GetHashCode(window);
        }
    }
}
