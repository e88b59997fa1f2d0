/*
 * Size of the next stack: remaining, floored at 0 and capped at maximum, where maximum counts as
 * at least 1.
 */
using System;

namespace PRIRONOR.Foundation.Public.Loot
{
    public static class LootStackRules
    {
        public static int NextAmount(long remaining, int maximum)
        {
            return (int)Math.Min(Math.Max(0L, remaining), Math.Max(1, maximum));
        }
    }
}
