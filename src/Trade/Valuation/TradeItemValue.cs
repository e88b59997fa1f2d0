/*
 * Prices items in coins for trading. PrefabValue serves each id from a cache, or asks Calculate,
 * which takes the first source that applies. The order is the game's own value unless overridden,
 * then the BaseValues table, then recipe cost weighed against combat stats, then a mead base
 * share, trophy creature health, food stats, fish, and finally a fallback. Recipe ingredients are
 * priced recursively through PrefabValue, with the Calculating set breaking cycles, and results
 * stay cached until ClearCache. Value adds quality scaling on top, while CategoryOf and Condition
 * classify items and measure durability for callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Trade.Valuation
{
    public static class TradeItemValue
    {
        // Base prices for raw resources and materials.
        private static readonly Dictionary<string, float> BaseValues = new Dictionary<string, float>
        {
            {"ArrowWood",3f},{"ArrowFlint",4f},{"ArrowFire",4f},{"ArrowBronze",5f},{"ArrowIron",6f},
            {"ArrowObsidian",5f},{"ArrowPoison",7f},{"ArrowFrost",8f},{"ArrowSilver",8f},{"ArrowNeedle",8f},
            {"ArrowCarapace",10f},{"BoltBone",4f},{"BoltIron",6f},{"BoltBlackmetal",8f},{"BoltCarapace",10f},
            {"Wood",1f},{"Stone",1f},{"Resin",1f},{"Flint",1f},{"LeatherScraps",1f},{"Feathers",1f},
            {"DeerHide",2f},{"Honey",2f},{"GreydwarfEye",2f},{"BoneFragments",1f},{"Raspberry",1f},{"Mushroom",1f},
            {"Blueberries",1f},{"RawMeat",2f},{"DeerMeat",2f},{"NeckTail",2f},{"Dandelion",1f},{"Thistle",2f},
            {"Carrot",2f},{"CarrotSeeds",1f},{"FineWood",2f},{"RoundLog",2f},{"Coal",1f},{"CopperOre",2f},
            {"TinOre",2f},{"Copper",4f},{"Tin",4f},{"Bronze",8f},{"SurtlingCore",10f},{"TrollHide",4f},
            {"AncientSeed",4f},{"HardAntler",6f},{"ElderBark",2f},{"Guck",3f},{"Bloodbag",3f},{"Entrails",1f},
            {"Ooze",2f},{"Root",3f},{"IronScrap",4f},{"Iron",8f},{"Chain",12f},{"Turnip",2f},{"TurnipSeeds",1f},
            {"WitheredBone",3f},{"Obsidian",3f},{"Crystal",5f},{"WolfPelt",5f},{"WolfFang",4f},{"FreezeGland",5f},
            {"SilverOre",6f},{"Silver",12f},{"DragonEgg",50f},{"Onion",2f},{"OnionSeeds",1f},{"Flax",2f},
            {"Barley",2f},{"LinenThread",4f},{"Needle",4f},{"LoxPelt",8f},{"LoxMeat",4f},{"BlackMetalScrap",8f},
            {"BlackMetal",18f},{"Tar",4f},{"GoblinTotem",20f},{"Chitin",4f},{"BugMeat",3f},{"Carapace",8f},
            {"Eitr",12f},{"Sap",4f},{"Softtissue",6f},{"YggdrasilWood",3f},{"BlackMarble",2f},{"BlackCore",25f},
            {"Bilebag",6f},{"Mandible",8f},{"DvergrNeedle",8f},{"MechanicalSpring",15f},{"RoyalJelly",6f},{"Magecap",3f},
            {"JotunPuffs",3f},{"FlametalOre",15f},{"FlametalNew",30f},{"Flametal",30f},{"CharredBone",4f},{"Grausten",2f},{"Blackwood",3f},
            {"Ashwood",3f},{"AskHide",12f},{"MorgenSinew",15f},{"MorgenHeart",35f},{"CharredCogwheel",25f},
            {"MoltenCore",25f},{"ProustitePowder",8f},{"Sulfur",6f},{"CelestialFeather",40f},{"BellFragments",30f},
            {"GemStoneBlue",80f},{"GemStoneRed",80f},{"GemStoneGreen",80f},{"VoltureMeat",5f},{"VoltureEgg",8f},
            {"AsksvinMeat",6f},{"BonemawMeat",10f},{"BonemawTooth",12f},{"SmokePuff",3f},{"Fiddlehead",3f}
        };

        // Trophy prefab -> creature prefab when the name derives nothing.
        private static readonly Dictionary<string, string> TrophyOwners = new Dictionary<string, string>
        {
            {"TrophyTheElder", "gd_king"}, {"TrophyDragonQueen", "Dragon"}, {"TrophyGoblinKing", "GoblinKing"},
            {"TrophySeekerQueen", "SeekerQueen"}, {"TrophyFader", "Fader"}, {"TrophyBonemass", "Bonemass"},
            {"TrophyEikthyr", "Eikthyr"}, {"TrophyGreydwarfShaman", "Greydwarf_Shaman"}, {"TrophyGreydwarfBrute", "Greydwarf_Elite"},
            {"TrophySkeletonPoison", "Skeleton_Poison"}, {"TrophyGoblinShaman", "GoblinShaman"}, {"TrophyGoblinBrute", "GoblinBrute"}
        };

        /// <summary>
        /// Holds one result per prefab id, zeros included. SetValue drops only its own id, so items
        /// priced from that id keep their old cached price until ClearCache.
        /// </summary>
        private static readonly Dictionary<string, float> Cache = new Dictionary<string, float>();
        /// <summary>
        /// Ids whose Calculate call is in progress on the current call chain.
        /// </summary>
        private static readonly HashSet<string> Calculating = new HashSet<string>();
        // Ids given an explicit value through SetValue.
        private static readonly HashSet<string> Overrides = new HashSet<string>();

        public static void ClearCache()
        {
            Cache.Clear();
        }

        // Configurable override: explicit value for an item.
        public static void SetValue(string id, float valor)
        {
            // Non-positive values are ignored. The value is written into BaseValues, so a table
            // entry can be replaced, and Overrides makes it outrank the game's own value.
            if (string.IsNullOrEmpty(id) || valor <= 0f)
            {
                return;
            }
            BaseValues[id] = valor;
            Overrides.Add(id);
            Cache.Remove(id);
        }

        // Prefab name of an item instance: identifies the item regardless of locale.
        public static string Id(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
            {
                return null;
            }
            return item.m_dropPrefab.name;
        }

        // Value of a carried item: prefab value adjusted by quality. Coins are worth 0.
        public static float Value(ItemDrop.ItemData item)
        {
            string id = Id(item);
            if (id == null || id == CoinStack.CoinPrefab)
            {
                return 0f;
            }
            float value = PrefabValue(id);
            if (item.m_quality > 1)
            {
                // Each quality level above 1 adds 60% of the base; base 100 at quality 3 gives 100
                // × (1 + 0.6 × 2) = 220.
                value *= 1f + 0.6f * (item.m_quality - 1);
            }
            return value;
        }

        public static float PrefabValue(string id)
        {
            if (string.IsNullOrEmpty(id) || id == CoinStack.CoinPrefab)
            {
                return 0f;
            }
            float cached;
            if (Cache.TryGetValue(id, out cached))
            {
                return cached;
            }
            // The 0 returned here adds nothing to the outer recipe sum and is not cached for this
            // id.
            if (!Calculating.Add(id))
            {
                return 0f; // cycle guard
            }
            float result;
            try
            {
                // The finally removes the id even when Calculate throws, so later calls are not
                // left returning 0.
                result = Calculate(id);
            }
            finally
            {
                Calculating.Remove(id);
            }
            Cache[id] = result;
            return result;
        }

        private static float Calculate(string id)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = db != null ? db.GetItemPrefab(id) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData.m_shared : null;
            if (shared == null)
            {
                return 0f;
            }
            // Order of precedence: values set through SetValue, the game's own value, then the
            // table, then derived prices.
            if (shared.m_value > 0 && !Overrides.Contains(id))
            {
                // An overridden id skips the game value and reaches BaseValues, where SetValue
                // stored it.
                return shared.m_value;
            }
            float explicitValue;
            if (BaseValues.TryGetValue(id, out explicitValue))
            {
                return explicitValue;
            }

            float craft = 0f;
            // Ingredient cost plus 25%, divided by the recipe's output amount. For example, 2 Iron
            // at 8 plus 4 Wood at 1 is 20, and with an output of 1 that gives 25.
            Recipe recipe = db.GetRecipe(drop.m_itemData);
            if (recipe != null && recipe.m_resources != null && recipe.m_resources.Length > 0)
            {
                for (int i = 0; i < recipe.m_resources.Length; i++)
                {
                    Piece.Requirement resource = recipe.m_resources[i];
                    if (resource == null || resource.m_resItem == null)
                    {
                        continue;
                    }
                    craft += resource.m_amount * PrefabValue(resource.m_resItem.gameObject.name);
                }
                if (craft > 0f)
                {
                    craft = craft * 1.25f / Mathf.Max(1, recipe.m_amount);
                }
            }

            float combat = 0f;
            TradeItemCategory category = CategoryOf(drop.m_itemData);
            if (category == TradeItemCategory.Weapon && shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
            {
                float damage = CombatDamage(drop.m_itemData.GetDamage());
                if (damage > 0f)
                {
                    // Damage is summed over all damage types, tripled, and each point above 40
                    // adds 4.5 more, with a cap of 1200. Damage 50 gives 150 + 45 = 195.
                    combat = Mathf.Min(1200f, damage * 3f + (damage > 40f ? (damage - 40f) * 4.5f : 0f));
                }
            }
            else if (category == TradeItemCategory.Armor)
            {
                float armor = drop.m_itemData.GetArmor();
                if (armor > 0f)
                {
                    // Armor 20 gives 100 + 90 = 190, with a cap of 700. A shield with no armor is
                    // priced from block power times 2.5, capped at 450.
                    combat = Mathf.Min(700f, armor * 5f + (armor > 10f ? (armor - 10f) * 9f : 0f));
                }
                else if (shared.m_blockPower > 0f)
                {
                    float blockPower = shared.m_blockPower;
                    combat = Mathf.Min(450f, blockPower * 2.5f);
                }
            }

            // Applies only when no recipe cost was found. MeadX is priced from MeadBaseX by
            // dropping the four-letter prefix; a base worth 60 gives 60 / 6 × 1.25 = 12.5, with a
            // floor of 2.
            if (craft <= 0f && id.StartsWith("Mead") && !id.StartsWith("MeadBase"))
            {
                // One mead base yields six meads.
                float basePrice = PrefabValue("MeadBase" + id.Substring(4));
                if (basePrice > 0f)
                {
                    return Mathf.Max(2f, (basePrice / 6f) * 1.25f);
                }
            }

            if (craft > 0f)
            {
                // A crafted item is worth its ingredients, or a share of its combat value if higher.
                return Mathf.Max(craft, combat * 0.35f);
            }
            if (combat > 0f)
            {
                return combat;
            }
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return TrophyValue(id);
            }
            if (shared.m_food > 0f)
            {
                // Health, stamina and eitr are summed and divided by 15; 50 + 20 + 0 = 70 gives
                // 4.67, which rounds to 5, with a floor of 1.
                return Mathf.Max(1f, Mathf.Round((shared.m_food + shared.m_foodStamina + shared.m_foodEitr) / 15f));
            }
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
            {
                // Uses the prefab item's quality: 6 at quality 1, plus 3 for each level above.
                return 6f + 3f * Mathf.Max(0, drop.m_itemData.m_quality - 1);
            }
            if (shared.m_maxStackSize <= 1)
            {
                // With nothing else to go on, non-stackable items are worth 5 and stackable ones
                // 1.
                return 5f;
            }
            return 1f;
        }

        private static float CombatDamage(HitData.DamageTypes damage)
        {
            return damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost +
                   damage.m_lightning + damage.m_poison + damage.m_spirit;
        }

        // Trophy value from the owner creature's health; bosses are worth 60 to 400.
        private static float TrophyValue(string id)
        {
            string ownerId;
            if (!TrophyOwners.TryGetValue(id, out ownerId))
            {
                // Without a table entry the creature id is the trophy id minus its prefix, so
                // TrophyWolf looks up Wolf.
                ownerId = id.StartsWith("Trophy") ? id.Substring(6) : id;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ownerId) : null;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null)
            {
                // A trophy whose creature prefab has no Character is worth a flat 10.
                return 10f;
            }
            // A non-boss is worth health / 12 rounded and clamped to 3..150, so health 200 gives
            // 17. A boss is worth health / 20 clamped to 60..400, so health 5000 gives 250.
            float perSlot = Mathf.Clamp(Mathf.Round(character.m_health / 12f), 3f, 150f);
            if (!character.IsBoss())
            {
                return perSlot;
            }
            return Mathf.Max(60f, Mathf.Min(400f, character.m_health / 20f));
        }

        /// <summary>
        /// Looks the id up in ObjectDB; an unknown id, or one without ItemDrop, is Other.
        /// </summary>
        public static TradeItemCategory CategoryOf(string prefabId)
        {
            if (string.IsNullOrEmpty(prefabId))
            {
                return TradeItemCategory.Other;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabId) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return TradeItemCategory.Other;
            }
            return CategoryOf(drop.m_itemData);
        }

        public static TradeItemCategory CategoryOf(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null)
            {
                return TradeItemCategory.Other;
            }
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return TradeItemCategory.Weapon;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return TradeItemCategory.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return TradeItemCategory.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Consumables that give food count as Food; all other consumables count as
                    // Potion.
                    return shared.m_food > 0f ? TradeItemCategory.Food : TradeItemCategory.Potion;
                case ItemDrop.ItemData.ItemType.Fish:
                    return TradeItemCategory.Food;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return TradeItemCategory.Trophy;
                case ItemDrop.ItemData.ItemType.Tool:
                    return TradeItemCategory.Tool;
                case ItemDrop.ItemData.ItemType.Material:
                    // Materials with a game-set value above 0 are marked Valuable.
                    return shared.m_value > 0 ? TradeItemCategory.Valuable : TradeItemCategory.Material;
                default:
                    return TradeItemCategory.Other;
            }
        }

        // Durability ratio in [0,1]; non-degradable items return 1.
        public static float Condition(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability)
            {
                return 1f;
            }
            float max = item.GetMaxDurability();
            if (max <= 0f)
            {
                return 1f;
            }
            // For example, 150 durability out of a maximum of 200 gives 0.75.
            return Mathf.Clamp01(item.m_durability / max);
        }
    }
}
