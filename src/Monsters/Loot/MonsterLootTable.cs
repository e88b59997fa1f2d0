/*
 * Maps monster prefab names to one of seven progression tiers and uses the tier to offer equipment
 * drops and to size coin rewards. Add offers each non-scroll item of the tier at a 1.5% base
 * chance times the level and rank multiplier, plus two staffs for GoblinShaman. Coins returns a
 * coin stack that always drops once awarded; its range comes from the tier only for mini-bosses.
 * Prefabs not in the map get no tier items and are paid from the first tier.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Loot;

namespace PRIRONOR.Monsters.Loot
{
    internal static class MonsterLootTable
    {
        private sealed class Tier
        {
            internal readonly int MinCoins;
            internal readonly int MaxCoins;
            internal readonly string[] Items;
            internal Tier(int min, int max, params string[] items) { MinCoins = min; MaxCoins = max; Items = items; }
        }

        // Ordered weakest to strongest.
        private static readonly Tier[] Tiers =
        {
            new Tier(5, 10, "MT_MagicScroll"),
            new Tier(10, 20, "MT_MagicScroll", "MT_BastonAprendiz", "MT_GrimorioRunico"),
            new Tier(20, 35, "MT_MagicScroll", "MT_BastonAdepto", "SwordIron"),
            new Tier(25, 45, "MT_MagicScroll", "MT_BastonAdepto", "SwordSilver"),
            new Tier(35, 60, "MT_MagicScroll", "SwordBlackmetal"),
            new Tier(45, 80, "MT_MagicScroll", "SwordMistwalker"),
            new Tier(60, 100, "MT_MagicScroll", "MT_BastonArchimago", "MT_BastonTempestad"),
        };

        /// <summary>
        /// Values index Tiers, so each must stay within 0 to 6; names match only exactly and
        /// case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, int> Species = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "Neck", 0 }, { "Boar", 0 },
            { "Greydwarf", 1 }, { "Greydwarf_Elite", 1 }, { "Greydwarf_Shaman", 1 }, { "Troll", 1 }, { "Skeleton", 1 },
                { "Skeleton_Poison", 1 }, { "Ghost", 1 },
            { "Draugr", 2 }, { "Draugr_Elite", 2 }, { "Draugr_Ranged", 2 }, { "Blob", 2 }, { "BlobElite", 2 },
                { "Surtling", 2 }, { "Wraith", 2 },
            { "Wolf", 3 }, { "Fenring", 3 }, { "Fenring_Cultist", 3 }, { "Ulv", 3 }, { "StoneGolem", 3 },
            { "Goblin", 4 }, { "GoblinBrute", 4 }, { "GoblinShaman", 4 },
                { "Lox", 4 }, { "BlobTar", 4 },
            { "Seeker", 5 }, { "SeekerBrood", 5 }, { "SeekerBrute", 5 }, { "Gjall", 5 }, { "Tick", 5 },
            { "Charred_Melee", 6 }, { "Charred_Archer", 6 }, { "Charred_Mage", 6 }, { "Charred_Twitcher", 6 },
                { "Asksvin", 6 }, { "Morgen", 6 }, { "BonemawSerpent", 6 },
        };

        internal static void Add(CreatureLootContext context, int level, int rank)
        {
            if (!Species.TryGetValue(context.Prefab, out int heading)) return;
            Tier tier = Tiers[heading];
            float scale = MonsterLootRules.RareMultiplier(level, rank);

            for (int i = 0; i < tier.Items.Length; i++)
            {
                string item = tier.Items[i];
                // The scroll is listed in every tier but is never offered from here.
                if (item == "MT_MagicScroll") continue;
                // At level 1 and rank 0 the chance is 0.015; at the 2.75 maximum multiplier it
                // reaches about 0.041, with priority 40.
                context.Offer(item, 1, 0.015f * scale, 40);
            }

            if (context.Prefab == "GoblinShaman")
            {
                context.Offer("MT_BastonMaestro", 1, 0.025f * scale, 50);
                context.Offer("MT_BastonSilfide", 1, 0.015f * scale, 50);
            }
        }

        internal static LootReward Coins(string prefab, bool miniBoss)
        {
            int heading, index;
            // Unknown prefabs fall back to the first tier.
            index = Species.TryGetValue(prefab, out heading) ? heading : 0;
            Tier tier = Tiers[index];
            // Integer UnityEngine.Random.Range excludes its upper bound, hence the +1; e.g. a
            // tier-3 mini-boss pays 25 to 45, while ordinary creatures always get 5 to 10.
            var amount = miniBoss ? UnityEngine.Random.Range(tier.MinCoins, tier.MaxCoins + 1)
                : UnityEngine.Random.Range(5, 11);
            return new LootReward("Coins", amount, 1f, 0);
        }
    }
}
