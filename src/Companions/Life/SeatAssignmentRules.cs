/*
 * Assigns companions (rows of cost) to seats (columns) by exhaustive search, seating as many as
 * possible and, among those, choosing the lowest total cost. Only the first 6 rows and 24 columns
 * are considered. Rows left unseated or beyond the limit keep -1.
 */
namespace PRIRONOR.Companions.Life
{
    using System;

    internal static class SeatAssignmentRules
    {
        internal const int MaxCompanions = 6;
        internal const int MaxSeats = 24;

        internal static int[] Assign(float[,] cost)
        {
            int n = cost.GetLength(0);
            int m = cost.GetLength(1);
            int[] best = new int[n];

            for (int i = 0; i < n; i++)
            {
                best[i] = -1;
            }

            if (n == 0 || m == 0)
            {
                return best;
            }

            n = Math.Min(n, MaxCompanions);
            m = Math.Min(m, MaxSeats);

            int target = Math.Min(n, m);
            int[] current = new int[n];
            bool[] used = new bool[m];
            float bestCost = float.MaxValue;
            int bestSeated = -1;

            Search(0, 0, 0f, cost, n, m, target, current, used, best, ref bestCost, ref bestSeated);
            return best;
        }

        private static void Search(int i, int seated, float sum, float[,] cost, int n, int m, int target, int[] current, bool[] used, int[] best, ref float bestCost, ref int bestSeated)
        {
            // Prunes a branch that can no longer seat the target count or already costs at least
            // the best found.
            if (seated + (n - i) < target || sum >= bestCost)
            {
                return;
            }

            if (i == n)
            {
                if (seated >= bestSeated && sum < bestCost)
                {
                    bestSeated = seated;
                    bestCost = sum;
                    Array.Copy(current, best, n);
                }
                return;
            }

            // Each free seat is tried for row i, and then the row is left unseated. Example with
            // costs [[1,5],[2,3]]: 1 + 3 = 4 beats 5 + 2 = 7, so the result is [0, 1].
            for (int s = 0; s < m; s++)
            {
                if (used[s])
                {
                    continue;
                }

                used[s] = true;
                current[i] = s;
                Search(i + 1, seated + 1, sum + cost[i, s], cost, n, m, target, current, used, best, ref bestCost, ref bestSeated);
                used[s] = false;
            }

            current[i] = -1;
            Search(i + 1, seated, sum, cost, n, m, target, current, used, best, ref bestCost, ref bestSeated);
        }
    }
}
