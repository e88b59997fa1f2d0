/*
 * Attaches intent providers to NPCs and hands back one lease per registration. Register reuses an
 * arbitrator component on the AI's GameObject when the lifetime rules allow, or else adds one,
 * then registers the provider there. Disposing the lease, or the whole service, unregisters it
 * again. NpcIntentPrecedenceRules supplies the order the arbitrator keeps its providers in.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    internal static class NpcIntentPrecedenceRules
    {
        /// <summary>
        /// Kind outranks priority, and priority only breaks ties within a kind; equal values never
        /// precede, which keeps insertion stable.
        /// </summary>
        internal static bool ShouldPrecede(NpcIntentKind candidateKind, int candidatePriority, NpcIntentKind currentKind, int currentPriority)
        {
            if (candidateKind != currentKind)
            {
                return candidateKind > currentKind;
            }
            return candidatePriority > currentPriority;
        }
    }

    internal sealed class NpcIntentService : INpcIntentService, IDisposable
    {
        private readonly List<ProviderLease> _leases = new List<ProviderLease>(32);
        private bool _disposed;

        public IDisposable Register(
            MonsterAI ai,
            INpcIntentProvider provider)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("NpcIntentService");
            }
            if (ai == null)
            {
                throw new ArgumentNullException("ai");
            }
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            NpcIntentArbitrator arbitrator = FindReusableArbitrator(ai);
            if (arbitrator == null)
            {
                arbitrator = ai.gameObject.AddComponent<NpcIntentArbitrator>();
            }
            // RegisterProvider also returns false for a retiring or disposed arbitrator, and each
            // false ends in this exception.
            if (!arbitrator.RegisterProvider(provider))
            {
                throw new InvalidOperationException(
                    "The provider is already registered for this NPC.");
            }

            var lease = new ProviderLease(this, arbitrator, provider);
            _leases.Add(lease);
            return lease;
        }

        /// <summary>
        /// Returns the first component that NpcArbitratorLifetimeRules.CanReuse accepts given its
        /// retiring flag, or null so that Register adds a new one.
        /// </summary>
        private static NpcIntentArbitrator FindReusableArbitrator(MonsterAI ai)
        {
            var components = ai.GetComponents<NpcIntentArbitrator>();
            for (int index = 0; index < components.Length; index++)
            {
                NpcIntentArbitrator candidate = components[index];
                if (candidate != null && NpcArbitratorLifetimeRules.CanReuse(true, candidate.IsRetiring))
                {
                    return candidate;
                }
            }

            return null;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Walked backwards because Release removes each lease from _leases as it goes.
            for (int index = _leases.Count - 1; index >= 0; index--)
            {
                Release(_leases[index]);
            }
            _leases.Clear();
        }

        private void Release(ProviderLease lease)
        {
            // A detached lease has a null Owner, so disposing a lease twice, or after the service
            // has disposed, does nothing.
            if (lease == null || !ReferenceEquals(lease.Owner, this))
            {
                return;
            }

            NpcIntentArbitrator arbitrator = lease.Arbitrator;
            INpcIntentProvider provider = lease.Provider;
            // The lease is detached before unregistering, so a re-entrant Dispose during
            // UnregisterProvider returns early.
            lease.Detach();
            _leases.Remove(lease);
            if (arbitrator == null)
            {
                return;
            }

            arbitrator.UnregisterProvider(provider);
        }

        /// <summary>
        /// Disposing calls back into the owning service; Detach nulls all three references so a
        /// released lease holds nothing.
        /// </summary>
        private sealed class ProviderLease : IDisposable
        {
            internal NpcIntentService Owner { get; private set; }
            internal NpcIntentArbitrator Arbitrator { get; private set; }
            internal INpcIntentProvider Provider { get; private set; }

            internal ProviderLease(
                NpcIntentService owner,
                NpcIntentArbitrator arbitrator,
                INpcIntentProvider provider)
            {
                Owner = owner;
                Arbitrator = arbitrator;
                Provider = provider;
            }

            internal void Detach()
            {
                Owner = null;
                Arbitrator = null;
                Provider = null;
            }

            public void Dispose()
            {
                Owner?.Release(this);
            }
        }
    }
}
