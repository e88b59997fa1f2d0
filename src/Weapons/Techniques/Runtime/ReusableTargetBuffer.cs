/*
 * Fixed-capacity target list reused across frames. Callers reserve room with EnsureCapacity while
 * it is empty, add targets without growth, read or take them by index, and Clear before the next
 * fill. Clearing nulls the used slots, so no reference outlives the frame.
 */
using System;
using System.Runtime.CompilerServices;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>A reserved-capacity target list valid only within one frame.</summary>
    internal sealed class ReusableTargetBuffer<T> where T : class
    {
        private T[] _items;
        internal int Count { get; private set; }
        internal int Capacity { get { return _items.Length; } }
        internal ReusableTargetBuffer(int capacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            _items = new T[capacity];
        }
        internal void EnsureCapacity(int required)
        {
            if (required < 0) throw new ArgumentOutOfRangeException("required");
            if (required <= _items.Length) return;
            // Growing replaces the array, so it is allowed only while empty; otherwise filled
            // targets would be lost.
            if (Count != 0) throw new InvalidOperationException("Capacity must be reserved before filling targets.");
            int capacity = _items.Length;
            while (capacity < required) capacity = capacity <= int.MaxValue / 2 ? capacity * 2 : required;
            _items = new T[capacity];
        }
        internal void Add(T target)
        {
            if (target == null) throw new ArgumentNullException("target");
            // A full buffer throws instead of growing.
            if (Count == _items.Length) throw new InvalidOperationException("Target capacity was not reserved.");
            _items[Count++] = target;
        }
        internal T Get(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
            return _items[index];
        }
        internal T Take(int index)
        {
            // Take nulls the slot but keeps Count, so later Get calls at that index return null.
            T target = Get(index); _items[index] = null; return target;
        }
        internal void Clear()
        {
            // Only the used range needs clearing, since slots past Count are already null.
            Array.Clear(_items, 0, Count);
            Count = 0;
        }
    }
}
