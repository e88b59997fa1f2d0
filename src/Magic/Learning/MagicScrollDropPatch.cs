/*
 * Adds scroll drop offers to creature loot, using per-prefab chance tables matched by exact,
 * case-sensitive prefab name. Summoned creatures lose all drops and rewards, and tamed ones lose
 * rewards but keep their drops. Any other listed creature gets a spell scroll offer scaled by the
 * configured multiplier and, for three bosses, a gravity scroll offer at its table chance.
 */
using PRIRONOR.Foundation.Public.Loot;
using PRIRONOR.Magic.Kernel;
using UnityEngine;

namespace PRIRONOR.Magic.Learning
{
    internal static class MagicScrollDropPatch
    {
        /// <summary>
        /// Base chance per prefab before the multiplier; bosses list 1, so their effective chance
        /// equals the multiplier itself.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> SpellScrollChances =
            new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal)
            {
                { "Greydwarf", 0.02f },
                { "Greydwarf_Elite", 0.05f },
                { "Greydwarf_Shaman", 0.12f },
                { "Skeleton", 0.05f },
                { "Skeleton_Poison", 0.08f },
                { "Ghost", 0.08f },
                { "Draugr", 0.05f },
                { "Draugr_Elite", 0.08f },
                { "Wraith", 0.10f },
                { "Fenring_Cultist", 0.10f },
                { "Goblin", 0.03f },
                { "GoblinShaman", 0.12f },
                { "DvergerMage", 0.10f },
                { "DvergerMageFire", 0.10f },
                { "DvergerMageIce", 0.10f },
                { "DvergerMageSupport", 0.10f },
                { "Charred_Melee", 0.03f },
                { "Charred_Mage", 0.12f },
                { "Charred_Twitcher", 0.05f },
                { "Eikthyr", 1f },
                { "gd_king", 1f },
                { "Bonemass", 1f },
                { "Dragon", 1f },
                { "GoblinKing", 1f },
                { "SeekerQueen", 1f },
                { "Fader", 1f }
            };

        /// <summary>
        /// Only these three prefabs can offer a gravity scroll, each at a fixed chance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> GravityScrollChances =
            new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal)
            {
                { "Dragon", 0.50f },
                { "GoblinKing", 0.50f },
                { "SeekerQueen", 0.30f }
            };

        internal static void Contribute(CreatureLootContext context)
        {
            ZNetView view = context.Character.GetComponent<ZNetView>();
            // A nonzero mt_summoner value on the creature's ZDO marks it as summoned; its vanilla
            // drops are cleared as well as rewards suppressed.
            if (view != null && view.IsValid() && view.GetZDO().GetLong("mt_summoner", 0L) != 0L)
            {
                context.Drops.Clear();
                context.SuppressRewards = true;
                return;
            }

            if (context.Character.IsTamed())
            {
                context.SuppressRewards = true;
                return;
            }

            string prefab = context.Prefab;
            // Clamped to [0, 1], with 0.5 when there is no plugin instance. Example:
            // Greydwarf_Shaman at 0.5 gets 0.12 × 0.5 = 0.06.
            float multiplier = MTMagicPlugin.Current != null
                ? Mathf.Clamp01(MTMagicPlugin.Current.ScrollDropChanceMultiplier.Value)
                : 0.50f;
            AddDrop(prefab, SpellScrollChances, MagicLearningItems.SpellScrollId,
                multiplier, context);
            // Gravity never receives the global spell multiplier.
            AddDrop(prefab, GravityScrollChances, MagicLearningItems.GravityScrollId, 1f,
                context);
        }

        /// <summary>
        /// A prefab missing from the table gets no offer; each offer is for a single item.
        /// </summary>
        private static void AddDrop(string creatureId,
            System.Collections.Generic.Dictionary<string, float> table, string itemId,
            float multiplier, CreatureLootContext context)
        {
            if (table.TryGetValue(creatureId, out float baseChance))
            {
                context.Offer(itemId, 1, baseChance * multiplier, 10);
            }
        }
    }
}
