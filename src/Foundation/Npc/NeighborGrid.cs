/*
 * Buckets integer items by the grid cell of their x and z coordinates and answers radius queries
 * with every item in the covered cells. Entries live in two parallel arrays indexed by insertion
 * slot. A dictionary maps each packed cell key to the newest slot in that cell, whose _next link
 * leads to older ones. Clear keeps the arrays, so refilling allocates only when the count passes
 * the earlier capacity.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Npc
{
    // Uniform XZ grid with per-cell linked lists; query results come back sorted.
    internal sealed class NeighborGrid
    {
        /// <summary>
        /// Clamped cells stay two inside int range, so the padded window bounds and the loop
        /// counters never overflow.
        /// </summary>
        private const int MinCell = -2147483646;
        private const int MaxCell = 2147483645;

        private readonly float _cell;
        private int _count;
        private readonly Dictionary<long, int> _heads = new Dictionary<long, int>(256);
        private int[] _next = new int[256];
        private int[] _items = new int[256];

        internal NeighborGrid(float cellSize)
        {
            // The negated test also rejects NaN.
            if (!(cellSize > 0f)) throw new ArgumentOutOfRangeException(nameof(cellSize));
            _cell = cellSize;
        }

        internal int Count => _count;

        internal void Clear()
        {
            _heads.Clear();
            _count = 0;
        }

        internal void Add(int item, float x, float z)
        {
            if (_count == _items.Length)
            {
                Array.Resize(ref _items, _items.Length * 2);
                Array.Resize(ref _next, _next.Length * 2);
            }
            long key = Key(Cell(x), Cell(z));
            _items[_count] = item;
            _next[_count] = _heads.TryGetValue(key, out int head) ? head : -1;
            _heads[key] = _count;
            _count++;
        }

        internal void Query(float x, float z, float radius, List<int> results)
        {
            results.Clear();
            if (_count == 0) return;
            if (radius < 0f || float.IsNaN(radius)) radius = 0f;

            // The window is padded by one cell on each side and nothing is distance-checked, so
            // callers receive candidates only; cell size 10, x 25 and radius 5 give columns 1 to
            // 4.
            int minX = Cell(x - radius) - 1;
            int maxX = Cell(x + radius) + 1;
            int minZ = Cell(z - radius) - 1;
            int maxZ = Cell(z + radius) + 1;
            // Computed in double so a huge window cannot overflow the product.
            double cells = ((double)maxX - minX + 1) * ((double)maxZ - minZ + 1);

            // Scanning every item is cheaper once the cell window is as large as the item count.
            if (float.IsInfinity(radius) || float.IsNaN(x) || float.IsNaN(z) || cells >= _count)
            {
                for (int i = 0; i < _count; i++) results.Add(_items[i]);
            }
            else
            {
                for (int cellX = minX; cellX <= maxX; cellX++)
                {
                    for (int cellZ = minZ; cellZ <= maxZ; cellZ++)
                    {
                        if (!_heads.TryGetValue(Key(cellX, cellZ), out int index)) continue;
                        while (index >= 0)
                        {
                            results.Add(_items[index]);
                            index = _next[index];
                        }
                    }
                }
            }
            results.Sort();
        }

        private int Cell(float value)
        {
            double cell = Math.Floor(value / _cell);
            if (double.IsNaN(cell)) return 0;
            if (cell <= MinCell) return MinCell;
            if (cell >= MaxCell) return MaxCell;
            return (int)cell;
        }

        /// <summary>
        /// x fills the high 32 bits and z, as unsigned, the low ones, so each pair packs to a
        /// distinct key.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    }
}
