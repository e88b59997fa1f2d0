/*
 * Decides which owner presents each capability. Acquire adds a lease, and Release, reached through
 * the lease's Dispose, removes one. Both rerun SelectActive for that capability, which activates
 * exactly one of its leases: the lowest Priority, with ties going to the earliest acquired.
 * Disposing the registry deactivates and detaches every lease, so later lease disposals do
 * nothing.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Foundation.Presentation
{
    /// <summary>
    /// Runtime-instanced capability coordinator.
    /// </summary>
    internal sealed class PresentationLeaseRegistry : IPresentationLeaseService
    {
        private readonly List<Lease> _leases = new List<Lease>();
        private bool _disposed;
        private long _nextSequence;

        public IPresentationLease Acquire(
            string ownerId,
            PresentationCapability capability,
            int priority)
        {
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(ownerId))
                throw new ArgumentException("A presentation owner id is required.", nameof(ownerId));
            if (!Enum.IsDefined(typeof(PresentationCapability), capability))
                throw new ArgumentOutOfRangeException(nameof(capability));

            // An owner may hold each capability only once; the comparison is ordinal, so ids that
            // differ only in case count as different owners.
            foreach (var existing in _leases)
            {
                if (existing.Capability == capability &&
                    string.Equals(existing.OwnerId, ownerId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The presentation owner already holds this capability.");
                }
            }

            // The pre-incremented sequence starts at 1 and only increases, recording acquisition
            // order for tie-breaks.
            var lease = new Lease(
                this, ownerId, capability, priority, ++_nextSequence);
            _leases.Add(lease);
            // The new lease may take over: if A holds priority 5 and B arrives with priority 2, B
            // becomes active and A inactive.
            SelectActive(capability);
            return lease;
        }

        public bool HasActivePresenter(PresentationCapability capability)
        {
            if (_disposed) return false;
            foreach (var lease in _leases)
                if (lease.Capability == capability && lease.IsActive) return true;
            return false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var lease in _leases) lease.DeactivateAndDetach();
            _leases.Clear();
        }

        private void Release(Lease lease)
        {
            // Owner is null once a lease is detached, so a second Dispose of the same lease, or
            // one after the registry was disposed, returns here.
            if (lease == null || !ReferenceEquals(lease.Owner, this)) return;
            var capability = lease.Capability;
            lease.DeactivateAndDetach();
            _leases.Remove(lease);
            // Releasing the active lease promotes the next best one; in the example above,
            // releasing B reactivates A.
            if (!_disposed) SelectActive(capability);
        }

        private void SelectActive(PresentationCapability capability)
        {
            Lease selected = null;
            foreach (var lease in _leases)
            {
                if (lease.Capability != capability) continue;
                // Every lease of the capability is cleared first, so at most one ends up active,
                // and none if the capability has no leases left.
                lease.SetActive(false);
                if (selected == null ||
                    lease.Priority < selected.Priority ||
                    (lease.Priority == selected.Priority &&
                    lease.Sequence < selected.Sequence))
                {
                    selected = lease;
                }
            }
            selected?.SetActive(true);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PresentationLeaseRegistry));
        }

        private sealed class Lease : IPresentationLease
        {
            internal PresentationLeaseRegistry Owner { get; private set; }
            public string OwnerId { get; }
            public PresentationCapability Capability { get; }
            internal int Priority { get; }
            internal long Sequence { get; }
            public bool IsActive { get; private set; }

            internal Lease(
                PresentationLeaseRegistry owner,
                string ownerId,
                PresentationCapability capability,
                int priority,
                long sequence)
            {
                Owner = owner;
                OwnerId = ownerId;
                Capability = capability;
                Priority = priority;
                Sequence = sequence;
            }

            internal void SetActive(bool active) => IsActive = active;

            internal void DeactivateAndDetach()
            {
                IsActive = false;
                Owner = null;
            }

            /// <summary>
            /// A detached lease has no owner, so its disposal does nothing.
            /// </summary>
            public void Dispose() => Owner?.Release(this);
        }
    }
}
