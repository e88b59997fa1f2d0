/*
 * Runs registered defense callbacks on incoming hits in two stages: barriers through
 * BeforeStatusEffects and personal defenses through AfterStatusEffects. Each stage is a registry
 * that keeps its callbacks sorted by order and hands out a disposable lease for removal. Every
 * callback in a stage receives the same victim and HitData object in turn, so later callbacks see
 * any changes made by earlier ones. The callers of the two internal methods decide when each stage
 * runs.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Combat
{
    internal sealed class HitDefenseRegistry<TActor, THit>
    {
        internal IDisposable Register(int order, Action<TActor, THit> resolve)
        {
            if (resolve == null) throw new ArgumentNullException("resolve");
            var lease = new Lease(this, order, resolve);
            // The new lease goes after every lease with an equal or lower order, so ties run in
            // registration order. For example, with orders 0, 5, 5, a new order 5 is inserted at
            // index 3.
            int index = 0;
            while (index < _leases.Count && _leases[index].Order <= order) index++;
            _leases.Insert(index, lease);
            return lease;
        }

        internal void Resolve(TActor actor, THit hit)
        {
            // Callbacks run in ascending order; if none are registered, nothing happens.
            for (int i = 0; i < _leases.Count; i++)
                _leases[i].Resolve(actor, hit);
        }

        private sealed class Lease : IDisposable
        {
            private HitDefenseRegistry<TActor, THit> _owner;
            internal readonly int Order;
            internal readonly Action<TActor, THit> Resolve;

            internal Lease(HitDefenseRegistry<TActor, THit> owner, int order,
                Action<TActor, THit> resolve)
            {
                _owner = owner;
                Order = order;
                Resolve = resolve;
            }

            public void Dispose()
            {
                // _owner is cleared after the first Dispose, so a second Dispose does nothing.
                if (_owner == null) return;
                _owner._leases.Remove(this);
                _owner = null;
            }
        }
        private readonly List<Lease> _leases = new List<Lease>();
    }

    /// <summary>
    /// Defensas ante golpes entrantes: barreras antes de los efectos de estado y
    /// defensas personales, por orden, despues de ellos.
    /// </summary>
    public static class IncomingHitDefense
    {
        public static IDisposable RegisterBarrier(Action<Character, HitData> resolve)
        {
            // Every barrier uses order 0, so barriers run in the order they were registered.
            return Barriers.Register(0, resolve);
        }

        public static IDisposable RegisterPersonal(int order, Action<Character, HitData> resolve)
        {
            return Personal.Register(order, resolve);
        }

        internal static void BeforeStatusEffects(Character victim, HitData hit)
        {
            Barriers.Resolve(victim, hit);
        }

        internal static void AfterStatusEffects(Character victim, HitData hit)
        {
            Personal.Resolve(victim, hit);
        }

        private static readonly HitDefenseRegistry<Character, HitData> Barriers =
            new HitDefenseRegistry<Character, HitData>();
        private static readonly HitDefenseRegistry<Character, HitData> Personal =
            new HitDefenseRegistry<Character, HitData>();
    }
}
