/*
 * Per-kill state that CreatureLoot passes to contributors and the policy: the creature, its prefab
 * name, the drop list being built, the rewards offered so far, and flags the contributors can set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Loot
{
    public sealed class CreatureLootContext
    {
        public readonly Character Character;
        public readonly string Prefab;
        public readonly List<KeyValuePair<GameObject, int>> Drops;
        public readonly List<LootReward> Rewards = new List<LootReward>();
        public bool StackDrops;
        public bool SuppressRewards;

        internal CreatureLootContext(Character character, string prefab,
            List<KeyValuePair<GameObject, int>> drops)
        {
            Character = character;
            Prefab = prefab;
            // Drops is the caller's list, and Award appends to it directly.
            Drops = drops;
        }

        public void Offer(string prefab, int amount, float chance, int priority = 0)
        {
            // Offers with no amount, no chance, or a prefab the item database does not know are
            // ignored without notice.
            if (amount <= 0 || chance <= 0f || ObjectDB.instance == null
                || ObjectDB.instance.GetItemPrefab(prefab) == null) return;
            Rewards.Add(new LootReward(prefab, amount, chance, priority));
        }

        public void Award(LootReward reward)
        {
            // Award adds the drop without rolling the chance. It looks the prefab up again and
            // skips the drop if the prefab is missing or the amount is zero.
            var item = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(reward.Prefab) : null;
            if (item != null && reward.Amount > 0)
                Drops.Add(new KeyValuePair<GameObject, int>(item, reward.Amount));
        }
    }
}
