/*
 * Schedules NPC decisions. Interval picks how often an NPC decides from its squared distance to
 * the nearest player, and Phase maps an id to a value in [0, 1) from the top 24 bits of a wrapped
 * product. NpcDecisionBudget caps how many decisions are admitted per frame. Clients that miss the
 * cap wait in an NpcDecisionQueue and are granted first in the next frame, ahead of newcomers.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    // Ring buffer that doubles its capacity when full.
    internal sealed class NpcDecisionQueue<T> where T : class
    {
        private T[] _items;
        private int _head;
        private int _count;
        /// <summary>
        /// Capacity is at least 4, so doubling always grows it.
        /// </summary>
        internal NpcDecisionQueue(int capacity) { _items = new T[Math.Max(4, capacity)]; }
        internal int Count => _count;
        internal void Enqueue(T item)
        {
            if (_count == _items.Length)
            {
                T[] resized = new T[_items.Length * 2];
                // Copying from _head in order unwraps the ring, so FIFO order survives the resize.
                for (int i = 0; i < _count; i++) resized[i] = _items[(_head + i) % _items.Length];
                _items = resized;
                _head = 0;
            }
            _items[(_head + _count) % _items.Length] = item;
            _count++;
        }
        internal bool TryDequeue(out T item)
        {
            if (_count == 0) { item = null; return false; }
            // The slot is cleared so the queue keeps no reference to a dequeued item.
            item = _items[_head]; _items[_head] = null;
            _head = (_head + 1) % _items.Length;
            _count--;
            return true;
        }
        internal void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _head = _count = 0;
        }
    }

    internal sealed class NpcDecisionBudget
    {
        private int _frame = int.MinValue;
        private int _used;
        private readonly NpcDecisionQueue<INpcDecisionClient> _waiting =
            new NpcDecisionQueue<INpcDecisionClient>(64);

        internal NpcDecisionBudget(int perFrame) { PerFrame = perFrame; }
        internal int PerFrame { get; }
        internal int Waiting => _waiting.Count;

        internal bool TryAdmit(INpcDecisionClient client, int frame)
        {
            // The first call in a new frame hands queued clients their slots before anyone else is
            // admitted.
            if (frame != _frame) StartFrame(frame);
            if (client.DecisionGranted)
            {
                client.DecisionGranted = false; // consume only the wake-up the budget granted
                return true;
            }
            if (client.DecisionWaiting) return false; // still spending the event it already asked for
            // Direct admission needs an empty queue, so waiting clients keep priority. With
            // PerFrame 6, frame 10 admits six callers and queues the seventh and eighth; frame 11
            // grants those two first and admits four more directly.
            if (_waiting.Count == 0 && _used < PerFrame) { _used++; return true; }
            client.DecisionWaiting = true;
            _waiting.Enqueue(client);
            return false;
        }

        internal void Clear()
        {
            while (_waiting.TryDequeue(out INpcDecisionClient client)) client.DecisionWaiting = false;
            // Resetting the frame makes the next TryAdmit start a fresh frame.
            _frame = int.MinValue;
            _used = 0;
        }

        private void StartFrame(int frame)
        {
            _frame = frame;
            _used = 0;
            while (_used < PerFrame && _waiting.TryDequeue(out INpcDecisionClient client))
            {
                client.DecisionWaiting = false;
                // Dead clients are dropped without using a slot.
                if (!client.DecisionAlive) continue;
                client.DecisionGranted = true;
                _used++;
            }
        }
    }

    // Decision cadence by distance to the nearest player; near NPCs are never slowed.
    internal static class NpcDecisionRules
    {
        internal const float NearSeconds = 0.25f, MidSeconds = 0.5f, FarSeconds = 1f;
        internal const float NearMeters = 30f, FarMeters = 60f, SavingFactor = 2f;
        internal const int DecisionsPerFrame = 6;
        internal const float EventRadius = 30f;

        internal static float Interval(float sqrDistanceToNearestPlayer, bool saving)
        {
            // A NaN distance is treated as far.
            if (float.IsNaN(sqrDistanceToNearestPlayer)) return saving ? SavingFactor * FarSeconds : FarSeconds;
            float near = NearMeters * NearMeters, far = FarMeters * FarMeters;
            // Thresholds are squared to match the input. Under 900 gives 0.25 s even when saving;
            // under 3600 gives 0.5 s, otherwise 1 s, and both are doubled when saving. 45 m (2025)
            // gives 0.5 s, or 1 s when saving.
            if (sqrDistanceToNearestPlayer < near) return NearSeconds;
            float rate = sqrDistanceToNearestPlayer < far ? MidSeconds : FarSeconds;
            return saving ? rate * SavingFactor : rate;
        }

        // Deterministic phases prevent artificial lockstep; this is not security and needs no RNG.
        internal static float Phase(int id) => (((uint)(id * unchecked((int)0x9E3779B1)) >> 8) / 16777216f);
    }
}
