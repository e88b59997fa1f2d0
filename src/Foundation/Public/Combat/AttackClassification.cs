/*
 * Tracks two pieces of combat bookkeeping: veto callbacks that can deny a player the basic-attack
 * status, and a weak side table that marks single HitData objects as derived and stores an attack
 * id for them. Registering a veto returns a disposable lease, and disposing it removes that veto.
 * IsBasic is true only for a non-null player that no current veto rejects. The derived marks live
 * in a ConditionalWeakTable, so they do not keep a hit alive and go away with it.
 */
using System;
using System.Runtime.CompilerServices;

namespace PRIRONOR.Foundation.Public.Combat
{
    internal sealed class AttackVetoRegistry<T>
    {
        internal IDisposable Register(Func<T, bool> veto)
        {
            if (veto == null) throw new ArgumentNullException("veto");
            var lease = new Lease { Veto = veto, Owner = this };
            _leases.Add(lease);
            return lease;
        }

        internal bool Allows(T actor)
        {
            // Vetoes run in registration order, and the first one that returns true ends the
            // check. With no vetoes registered, every actor is allowed.
            for (int i = 0; i < _leases.Count; i++)
                if (_leases[i].Veto(actor)) return false;
            return true;
        }

        private sealed class Lease : IDisposable
        {
            internal Func<T, bool> Veto;
            internal AttackVetoRegistry<T> Owner;
            public void Dispose()
            {
                // Veto is cleared after the first Dispose, so a second Dispose does nothing.
                if (Veto == null) return;
                Owner._leases.Remove(this);
                Veto = null;
                Owner = null;
            }
        }
        private readonly System.Collections.Generic.List<Lease> _leases =
            new System.Collections.Generic.List<Lease>();
    }

    public static class BasicAttackClassification
    {
        public static IDisposable RegisterVeto(Func<Player, bool> veto)
        {
            return Vetoes.Register(veto);
        }

        public static bool IsBasic(Player actor)
        {
            return actor != null && Vetoes.Allows(actor);
        }

        public static void MarkDerived(HitData hit, long attackId)
        {
            if (hit == null) return;
            // ConditionalWeakTable.Add throws on a key that is already present, so any old entry
            // is removed first. Marking the same hit again replaces its attack id.
            DerivedHits.Remove(hit);
            DerivedHits.Add(hit, new Derived { AttackId = attackId });
        }

        public static bool IsDerived(HitData hit)
        {
            Derived value;
            return hit != null && DerivedHits.TryGetValue(hit, out value);
        }

        public static long AttackId(HitData hit)
        {
            Derived value;
            // A null or unmarked hit gives 0, which looks the same as a hit marked with attack id
            // 0.
            return hit != null && DerivedHits.TryGetValue(hit, out value) ? value.AttackId : 0L;
        }

        private static readonly AttackVetoRegistry<Player> Vetoes =
            new AttackVetoRegistry<Player>();
        private static readonly ConditionalWeakTable<HitData, Derived> DerivedHits =
            new ConditionalWeakTable<HitData, Derived>();
        private sealed class Derived { internal long AttackId; }
    }
}
