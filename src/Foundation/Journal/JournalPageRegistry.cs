/*
 * Collects journal page providers and keeps them ordered by Priority, then by registration order.
 * On demand it builds a merged page list, sorted by each descriptor's Order, together with a map
 * from page id to the provider that supplies it. Both are memoized until a registration is added
 * or released, or until a provider raising PagesChanged triggers InvalidatePages. TryGetProvider
 * and RequestOpenPage rebuild through GetAllPages before any lookup, and RequestOpenPage raises
 * PageOpenRequested only for a page that some provider owns. Exceptions from providers and
 * handlers go to the optional report callback instead of propagating.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Journal;

namespace PRIRONOR.Foundation.Journal
{
    // Lazily rebuilt when a provider signals IJournalPageChangeSource or
    // registrations change.
    public sealed class JournalPageRegistry
        : IJournalPageRegistry, IJournalPageSnapshotRegistry, IDisposable
    {
        private readonly List<Registration> _registrations = new List<Registration>();
        private readonly Dictionary<string, IJournalPageProvider> _providers =
            new Dictionary<string, IJournalPageProvider>(StringComparer.Ordinal);
        private readonly Action<Exception> _report;
        private List<JournalPageDescriptor> _cachedPages;
        private bool _disposed;
        /// <summary>
        /// Increases with every Register and breaks Priority ties, so providers with equal priority
        /// keep the order in which they registered.
        /// </summary>
        private long _nextSequence;

        public event Action<string> PageOpenRequested;

        public JournalPageRegistry(Action<Exception> report = null)
        {
            _report = report;
        }

        public IJournalPageRegistration Register(IJournalPageProvider provider)
        {
            ThrowIfDisposed();
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            if (string.IsNullOrWhiteSpace(provider.ProviderId))
                throw new ArgumentException(
                    "A provider id is required.",
                    nameof(provider));
            // Provider ids must be unique under an exact, case-sensitive match; a released
            // registration is removed from the list, so its id can be reused afterwards.
            for (int i = 0; i < _registrations.Count; i++)
            {
                if (string.Equals(
                    _registrations[i].ProviderId,
                    provider.ProviderId,
                    StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "A journal page provider with the same id is already registered.");
            }
            var registration = new Registration(this, provider, ++_nextSequence);
            _registrations.Add(registration);
            // Dropping the cache forces the next GetAllPages call to include the new provider.
            _cachedPages = null;
            SortRegistrations();
            return registration;
        }

        // Drops the memoized page/provider index.
        public void InvalidatePages()
        {
            // The page-to-provider map is left as it is; it is rebuilt together with the list on
            // the next GetAllPages call.
            _cachedPages = null;
        }

        public IReadOnlyList<JournalPageDescriptor> GetAllPages()
        {
            if (_disposed) return Array.Empty<JournalPageDescriptor>();
            // The same cached list instance is handed to every caller until the next invalidation.
            if (_cachedPages != null) return _cachedPages;

            _providers.Clear();
            var pages = new List<JournalPageDescriptor>();
            for (int i = 0; i < _registrations.Count; i++)
            {
                Registration registration = _registrations[i];
                if (!registration.IsActive) continue;
                try
                {
                    IReadOnlyList<JournalPageDescriptor> descriptors =
                        registration.Provider.GetPages();
                    if (descriptors == null) continue;
                    for (int j = 0; j < descriptors.Count; j++)
                    {
                        JournalPageDescriptor descriptor = descriptors[j];
                        if (descriptor == null) continue;
                        pages.Add(descriptor);
                        // When two providers list the same PageId, both descriptors enter the page
                        // list, but the map keeps the first one, which comes from the provider
                        // earlier in Priority order.
                        if (!_providers.ContainsKey(descriptor.PageId))
                            _providers.Add(
                                descriptor.PageId,
                                registration.Provider);
                    }
                }
                catch (Exception error)
                {
                    // A throwing provider is reported and skipped for the rest of this rebuild;
                    // descriptors it added before throwing stay in the list, and the result is
                    // cached as it stands until the next invalidation.
                    _report?.Invoke(error);
                }
            }
            // List.Sort is not stable, so pages with the same Order have no guaranteed relative
            // order.
            pages.Sort((a, b) => a.Order.CompareTo(b.Order));
            _cachedPages = pages;
            return pages;
        }

        public bool TryGetProvider(string pageId, out IJournalPageProvider provider)
        {
            provider = null;
            if (_disposed || string.IsNullOrEmpty(pageId)) return false;
            // Called for its side effect, which rebuilds the provider map if the cache was
            // dropped.
            GetAllPages();
            return _providers.TryGetValue(pageId, out provider);
        }

        public bool RequestOpenPage(string pageId)
        {
            IJournalPageProvider provider;
            // Returns false without raising the event when nobody listens or no provider owns the
            // page.
            if (string.IsNullOrEmpty(pageId) || PageOpenRequested == null
                || !TryGetProvider(pageId, out provider))
                return false;
            try
            {
                PageOpenRequested(pageId);
                return true;
            }
            catch (Exception error)
            {
                // A throwing handler is reported and the request counts as failed; as with any
                // multicast delegate, handlers after it are not called.
                _report?.Invoke(error);
                return false;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Unsubscribes every provider's PagesChanged handler and clears each owner, so
            // registrations disposed later do nothing.
            for (int i = 0; i < _registrations.Count; i++)
                _registrations[i].DeactivateAndDetach();
            _registrations.Clear();
            _providers.Clear();
            _cachedPages = null;
            PageOpenRequested = null;
        }

        private void Release(Registration registration)
        {
            // Registrations from a disposed registry have no owner and are ignored here, as are
            // repeated Dispose calls.
            if (registration == null || registration.Owner != this) return;
            registration.DeactivateAndDetach();
            _registrations.Remove(registration);
            _cachedPages = null;
            if (!_disposed) SortRegistrations();
        }

        private void SortRegistrations()
        {
            _registrations.Sort((a, b) =>
            {
                // Example: A with priority 0 and sequence 1, B with priority 0 and sequence 2, and
                // C with priority -1 and sequence 3 sort as C, A, B.
                int order = a.Provider.Priority.CompareTo(b.Provider.Priority);
                return order != 0 ? order : a.Sequence.CompareTo(b.Sequence);
            });
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(JournalPageRegistry));
        }

        private sealed class Registration : IJournalPageRegistration
        {
            internal JournalPageRegistry Owner { get; private set; }
            internal IJournalPageProvider Provider { get; }
            internal long Sequence { get; }
            public string ProviderId => Provider?.ProviderId ?? string.Empty;
            public bool IsActive => Owner != null;

            internal Registration(
                JournalPageRegistry owner,
                IJournalPageProvider provider,
                long sequence)
            {
                Owner = owner;
                Provider = provider;
                Sequence = sequence;
                // Subscribes the registry's InvalidatePages, so a provider that reports changes
                // drops the cache without any further call.
                if (Provider is IJournalPageChangeSource source)
                    source.PagesChanged += Owner.InvalidatePages;
            }

            internal void DeactivateAndDetach()
            {
                // Unsubscribing needs Owner to rebuild an equal delegate, which is why Owner is
                // cleared only afterwards.
                if (Owner != null && Provider is IJournalPageChangeSource source)
                    source.PagesChanged -= Owner.InvalidatePages;
                Owner = null;
            }

            public void Dispose() => Owner?.Release(this);
        }
    }
}
