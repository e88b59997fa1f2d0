/*
 * An immutable reward offer whose amount is floored at zero and whose chance is clamped to 0..1.
 */
using System;

namespace PRIRONOR.Foundation.Public.Loot
{
    public sealed class LootReward
    {
        public readonly string Prefab;
        public readonly int Amount;
        public readonly float Chance;
        public readonly int Priority;

        public LootReward(string prefab, int amount, float chance, int priority = 0)
        {
            Prefab = prefab;
            Amount = Math.Max(0, amount);
            // A NaN chance becomes 0; for example, 1.5 becomes 1 and -0.2 becomes 0.
            Chance = float.IsNaN(chance) ? 0f : Math.Max(0f, Math.Min(1f, chance));
            Priority = priority;
        }
    }
}
