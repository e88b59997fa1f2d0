/*
 * Holds at most one active chronicle service at a time. Register returns a registration whose
 * Dispose frees the slot so that another service can register. TryGet yields the service only
 * while that registration is active and the registry has not been disposed.
 */
using System;
using PRIRONOR.Foundation.Public.Journal;

namespace PRIRONOR.Foundation.Journal
{
    public sealed class JournalChronicleRegistry
        : IJournalChronicleRegistry, IDisposable
    {
        private Registration _registration;
        private bool _disposed;

        public IJournalChronicleRegistration Register(
            IJournalChronicleService service)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(JournalChronicleRegistry));
            if (service == null) throw new ArgumentNullException(nameof(service));
            // A registration that has already been disposed leaves IsActive false, so replacing it
            // is allowed; only a live registration blocks a new one.
            if (_registration?.IsActive == true)
                throw new InvalidOperationException(
                    "A journal chronicle service is already registered.");
            _registration = new Registration(this, service);
            return _registration;
        }

        public bool TryGet(out IJournalChronicleService service)
        {
            service = _disposed || _registration?.IsActive != true
                ? null : _registration.Service;
            return service != null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _registration?.Detach();
            _registration = null;
        }

        private void Release(Registration registration)
        {
            // Only the registration currently held may clear the slot.
            if (!ReferenceEquals(_registration, registration)) return;
            registration.Detach();
            _registration = null;
        }

        private sealed class Registration : IJournalChronicleRegistration
        {
            private JournalChronicleRegistry _owner;

            internal IJournalChronicleService Service { get; }
            public bool IsActive => _owner != null;

            internal Registration(
                JournalChronicleRegistry owner,
                IJournalChronicleService service)
            {
                _owner = owner;
                Service = service;
            }

            /// <summary>
            /// Clearing the owner makes IsActive false and turns later Dispose calls into no-ops.
            /// </summary>
            internal void Detach() => _owner = null;
            public void Dispose() => _owner?.Release(this);
        }
    }
}
