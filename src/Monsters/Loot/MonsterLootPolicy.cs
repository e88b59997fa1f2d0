/*
 * Decides the loot of wild monsters on death. It declines creatures that are players, tamed, on
 * the player faction, carry an "MT_" prefab prefix or lack a MonsterAI. Bosses roll every offer
 * independently and keep the highest-priority successes up to the boss limit. Other creatures get
 * at most one material reward, chosen by weighted pick after their odds are scaled by level and
 * rank and tier items are added through MonsterLootTable, with coins as a fallback or extra. Rank
 * and pack membership come from the MiniBoss component or, failing that, from values on the
 * creature's ZDO.
 */
using PRIRONOR.Foundation.Public.Loot;
using PRIRONOR.Monsters.MiniBosses;

namespace PRIRONOR.Monsters.Loot
{
    internal sealed class MonsterLootPolicy : ICreatureLootPolicy
    {
        private static bool Wild(Character character)
        {
            return character != null && !character.IsPlayer() && !character.IsTamed() &&
                character.m_faction != Character.Faction.Players &&
                !Utils.GetPrefabName(character.gameObject).StartsWith("MT_", System.StringComparison.Ordinal) &&
                character.GetComponent<MonsterAI>() != null;
        }

        /// <summary>
        /// Wild non-boss creatures are reported at level 1 whatever their real level; bosses and
        /// non-wild creatures keep the given level.
        /// </summary>
        public int NativeLevel(Character character, int level)
        {
            return Wild(character) && !character.IsBoss() ? 1 : level;
        }

        public bool Resolve(CreatureLootContext context)
        {
            Character character = context.Character;
            // Returning false means this policy does not handle the drop and awards nothing here.
            if (!Wild(character))
            {
                return false;
            }

            if (character.IsBoss())
            {
                // Preserve Valheim's original boss loot and independent rolls (uncommon/rare/trophy splits).
                return Boss(context);
            }

            MiniBoss mini = MiniBoss.Of(character);
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Rank prefers the live MiniBoss component, then the ZDO integer; with no valid ZDO
            // the creature counts as rank 0, an ordinary monster.
            int rank = mini != null ? mini.Rank : zdo != null ? zdo.GetInt("mt_mj_rango", 0) : 0;
            bool pack = zdo != null && zdo.GetBool("mt_mj_subdito", false);
            int level = character.GetLevel();

            context.StackDrops = true;
            // A level-1 creature outside a pack gets a single weighted pick from the unscaled
            // offers, with no table items and no coins.
            if (rank == 0 && level <= 1 && !pack)
            {
                AwardOne(context, context.Rewards);
                return true;
            }

            // Each chance is scaled in place; e.g. level 3 at rank 0 gives 1 + 0.2*2 = 1.4, so a
            // 0.1 chance becomes 0.14.
            for (int i = 0; i < context.Rewards.Count; i++)
            {
                LootReward r = context.Rewards[i];
                context.Rewards[i] = new LootReward(r.Prefab, r.Amount, r.Chance * MonsterLootRules.RareMultiplier(level, rank), r.Priority);
            }

            // Table items are added after the scaling loop because Add applies the same multiplier
            // to its own chances, so they are not scaled twice.
            MonsterLootTable.Add(context, level, rank);

            // Rank-0 pack members pass a 10% gate (RewardChance with pack set); the other 90% of
            // the time they get nothing.
            if (rank == 0 && pack && UnityEngine.Random.value >=
                MonsterLootRules.RewardChance(level, rank, true))
            {
                return true;
            }

            // Material rewards are mutually exclusive.
            bool material = AwardOne(context, context.Rewards);

            // Mini-bosses get coins when no material dropped, and from rank 2 (ExtraLimit 2)
            // always; ordinary creatures get coins only without a material, always for pack
            // members and otherwise with the level-based RewardChance.
            if (rank > 0 ? !material || MonsterLootRules.ExtraLimit(false, rank) > 1
                : !material && (pack || UnityEngine.Random.value <
                MonsterLootRules.RewardChance(level, rank, false)))
            {
                context.Award(MonsterLootTable.Coins(context.Prefab, rank > 0));
            }
            return true;
        }

        /// <summary>
        /// First rolls whether anything drops, using the chance that at least one offer would
        /// succeed on its own, then picks one offer in proportion to its chance, so at most one
        /// reward is awarded.
        /// </summary>
        private static bool AwardOne(CreatureLootContext context, System.Collections.Generic.IList<LootReward> offers)
        {
            if (UnityEngine.Random.value >= MonsterLootRules.AnyChance(offers)) return false;
            LootReward selected = MonsterLootRules.Select(offers, UnityEngine.Random.value);
            if (selected == null) return false;
            context.Award(selected);
            return true;
        }

        private static bool Boss(CreatureLootContext context)
        {
            // Each reward is an independent roll of its own odds, so several can drop at once;
            // the highest-priority ones are awarded first.
            var awarded = new System.Collections.Generic.List<LootReward>();
            for (int i = 0; i < context.Rewards.Count; i++)
            {
                LootReward offer = context.Rewards[i];
                if (UnityEngine.Random.value < offer.Chance) awarded.Add(offer);
            }

            awarded.Sort((LootReward a, LootReward b) => b.Priority.CompareTo(a.Priority));
            // ExtraLimit(true, 0) is 2, so at most two successful rolls are kept; List.Sort is not
            // stable, so equal priorities keep no fixed order.
            int limit = MonsterLootRules.ExtraLimit(true, 0);
            for (int i = 0; i < awarded.Count && i < limit; i++) context.Award(awarded[i]);

            context.StackDrops = true;
            return true;
        }
    }
}
