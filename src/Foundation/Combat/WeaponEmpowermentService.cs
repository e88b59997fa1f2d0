/*
 * Holds at most one weapon empowerment provider behind a disposable lease and answers IsActive
 * queries through it. Disposing the lease, or the service, empties the slot. A provider that
 * throws during a query loses its lease, and the error goes to the report callback.
 */
using System.Collections.Concurrent;

namespace PRIRONOR.Foundation.Combat
{
    internal sealed class WeaponEmpowermentService : PRIRONOR.Foundation.Public.Combat.IWeaponEmpowermentService, System.IDisposable
    {
        private readonly System.Action<System.Exception> _report;
        private Lease _lease;
        private bool _disposed;
        private bool _querying;
        internal WeaponEmpowermentService(System.Action<System.Exception> report) { _report = report; }
        public System.IDisposable Register(PRIRONOR.Foundation.Public.Combat.IWeaponEmpowermentProvider provider)
        {
            if (_disposed) throw new System.ObjectDisposedException(nameof(WeaponEmpowermentService));
            if (provider == null) throw new System.ArgumentNullException(nameof(provider));
            // A second registration fails until the current lease is disposed.
            if (_lease != null) throw new System.InvalidOperationException("A weapon empowerment provider is already registered.");
            return _lease = new Lease(this, provider);
        }
        public bool IsActive(long playerId)
        {
            var lease = _lease;
            // _querying stops reentrant queries: a provider that calls IsActive while answering
            // gets false. Player id 0 is always inactive.
            if (_disposed || _querying || lease == null || playerId == 0L) return false;
            _querying = true;
            // The provider's true answer counts only if the same lease is still registered and the
            // service is still undisposed after the call returns.
            try { return lease.Provider.IsActive(playerId) && ReferenceEquals(_lease, lease) && !_disposed; }
            catch (System.Exception error) { lease.Dispose(); _report?.Invoke(error); return false; }
            finally { _querying = false; }
        }
        public void Dispose()
        {
            _disposed = true;
            _lease?.Dispose();
        }
        private sealed class Lease : System.IDisposable
        {
            private WeaponEmpowermentService _owner;
            internal readonly PRIRONOR.Foundation.Public.Combat.IWeaponEmpowermentProvider Provider;
            internal Lease(WeaponEmpowermentService owner, PRIRONOR.Foundation.Public.Combat.IWeaponEmpowermentProvider provider) { _owner = owner; Provider = provider; }
            public void Dispose()
            {
                var owner = _owner;
                _owner = null;
                // The lease clears only its own slot, and clearing _owner first makes a second
                // Dispose do nothing.
                if (owner != null && ReferenceEquals(owner._lease, this)) owner._lease = null;
            }
        }
    }
}
