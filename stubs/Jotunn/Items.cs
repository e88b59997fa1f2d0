// Stand-in for Jotunn's ItemManager: custom items (with recipes) and status effects go into ObjectDB and ZNetScene at world start, or at once when added later; fermenter conversions are kept.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        internal readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();
        internal readonly List<CustomItemConversion> Conversions = new List<CustomItemConversion>();
        private bool _worldStarted;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null) { Logger.LogWarning("Skipping an item without an ItemDrop prefab."); return false; }
            string name = customItem.ItemPrefab.name;
            if (Items.ContainsKey(name)) { Logger.LogWarning("Item " + name + " was already added."); return false; }
            Items[name] = customItem;
            if (_worldStarted) Register(customItem);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) return false;
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            { Logger.LogWarning("Status effect " + customStatusEffect.StatusEffect.name + " was already added."); return false; }
            StatusEffects.Add(customStatusEffect);
            if (_worldStarted) Register(customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            if (itemConversion?.Config == null) return false;
            // The conversion is only stored and never reaches a fermenter here, while Jotunn adds
            // it to the named station's Fermenter conversion list once the game's prefabs exist.
            Conversions.Add(itemConversion);
            return true;
        }

        internal void RegisterAll()
        {
            _worldStarted = true;
            foreach (var s in StatusEffects) Register(s);
            foreach (var i in Items.Values.ToList()) Register(i);
        }

        private static void Register(CustomStatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects.Contains(effect.StatusEffect)) return;
            db.m_StatusEffects.Add(effect.StatusEffect);
        }

        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            PrefabManager.Register(item.ItemPrefab);
            if (item.Recipe != null && !db.m_recipes.Contains(item.Recipe.Recipe))
            {
                item.Recipe.Resolve();
                db.m_recipes.Add(item.Recipe.Recipe);
            }
        }
    }
}
