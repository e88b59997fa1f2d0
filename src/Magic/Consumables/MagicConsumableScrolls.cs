/*
 * Adds three craftable scrolls and the two materials they are made from, handles using a scroll,
 * and charges eitr for crafting one. Register builds every item as a clone of the vanilla Resin
 * prefab through Jotunn, so it has to run once that prefab exists. The UseItem patch sends a used
 * scroll to Use, which checks and spends the cooldown for the scroll's category and then applies
 * healing, stamina or cleansing. The item is removed only when Use succeeds. The DoCrafting patch
 * deducts eitr before a scroll recipe is crafted.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Consumables;

public static class MagicConsumableScrolls
{
    public const string PaperId = "MT_PapelPergamino";
    public const string InkId = "MT_TintaMagica";
    public const string HealScrollId = "MT_PergaminoCuracion";
    public const string DetoxScrollId = "MT_PergaminoDesintoxicacion";
    public const string StaminaScrollId = "MT_PergaminoEstamina";
    private const float HealAmount = 30f;
    private const float StaminaAmount = 60f;
    private static bool _registered;

    public static void Register()
    {
        // If Resin is not loaded yet, this returns without setting the flag, so an early call does
        // nothing and a later call still registers the items. Once the flag is set, repeated calls
        // add nothing.
        if (_registered || PrefabManager.Instance.GetPrefab("Resin") == null) return;
        _registered = true;
        // Paper and ink are made two per craft at level 2 stations. Each scroll below takes one
        // paper, one ink and one herb ingredient.
        RegisterMaterial(PaperId, "papel_pergamino", "magia_papel_pergamino", 0.1f, 50,
            CraftingStations.Workbench, 2, 2, new RequirementConfig("LeatherScraps", 2, 0, true), new RequirementConfig("Resin", 1, 0, true));
        RegisterMaterial(InkId, "tinta_magica", "magia_tinta_magica", 0.3f, 20,
            CraftingStations.Cauldron, 2, 2, new RequirementConfig("Coal", 1, 0, true), new RequirementConfig("Blueberries", 2, 0, true), new RequirementConfig("GreydwarfEye", 1, 0, true));
        RegisterScroll(HealScrollId, "pergamino_curacion", "magia_pergamino_curacion", 0.2f, 10, new RequirementConfig(PaperId, 1, 0, true), new RequirementConfig(InkId, 1, 0, true), new RequirementConfig("Dandelion", 2, 0, true));
        RegisterScroll(DetoxScrollId, "pergamino_desintoxicacion", "magia_pergamino_desintoxicacion", 0.2f, 10, new RequirementConfig(PaperId, 1, 0, true), new RequirementConfig(InkId, 1, 0, true), new RequirementConfig("Thistle", 1, 0, true));
        RegisterScroll(StaminaScrollId, "pergamino_estamina", "magia_pergamino_estamina", 0.2f, 10, new RequirementConfig(PaperId, 1, 0, true), new RequirementConfig(InkId, 1, 0, true), new RequirementConfig("Honey", 2, 0, true));
    }

    /// <summary>
    /// Clones Resin, then overwrites weight, stack size, value and item type on the shared data, so
    /// those fields come from the arguments and not from resin. The amount argument is how many
    /// units one craft yields.
    /// </summary>
    private static void RegisterMaterial(string id, string iconId, string textKey, float weight, int stack, string station, int minStationLevel, int amount, params RequirementConfig[] recipe)
    {
        ItemConfig config = new() { Name = Tr.Token(textKey), Description = Tr.Token(textKey + "_d"), Icon = CreateIcon(iconId), CraftingStation = station, MinStationLevel = minStationLevel, Requirements = recipe, Amount = amount };
        CustomItem item = new(id, "Resin", config);
        var shared = item.ItemDrop.m_itemData.m_shared; shared.m_weight = weight; shared.m_maxStackSize = stack; shared.m_value = 0; shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        ItemManager.Instance.AddItem(item);
    }

    private static void RegisterScroll(string id, string iconId, string textKey, float weight, int stack, params RequirementConfig[] recipe)
    {
        ItemConfig config = new() { Name = Tr.Token(textKey), Description = Tr.Token(textKey + "_d"), Icon = CreateIcon(iconId), CraftingStation = CraftingStations.Workbench, Requirements = recipe, Amount = 1 };
        CustomItem item = new(id, "Resin", config);
        var shared = item.ItemDrop.m_itemData.m_shared; shared.m_weight = weight; shared.m_maxStackSize = stack; shared.m_value = 0; shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        ItemManager.Instance.AddItem(item);
    }

    /// <summary>
    /// Returns null when the icon service has no texture, which leaves the item without a custom
    /// icon. Otherwise it wraps the whole texture with a centred pivot at 100 pixels per unit.
    /// </summary>
    private static Sprite CreateIcon(string iconId)
    {
        var tex = IconService.GetIcon(iconId);
        return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
    }

    public static bool Use(Player player, string prefabId)
    {
        if (player == null || player.IsDead()) return false;
        // Any id other than the heal or stamina scroll falls to limpieza, which is where the detox
        // scroll lands. MagicPotions uses these same category strings, so a scroll and a potion of
        // one category are checked against the same cooldown key.
        string category = prefabId == HealScrollId ? "vida" : prefabId == StaminaScrollId ? "estamina" : "limpieza";
        if (!MagicConsumableCooldowns.IsReady(player, category)) return false;
        // The cooldown is spent before the effect is applied. The caller only passes ids that
        // IsConsumableScroll accepted.
        MagicConsumableCooldowns.Consume(category);
        if (prefabId == HealScrollId)
        {
            player.Heal(HealAmount, true);
            MagicFx.Visual("vfx_Potion_health_medium", player.GetCenterPoint());
            // Besides the instant heal of 30, this adds the status effect whose name hashes from
            // MT_Magic_Regeneration. The null-conditional skips it when the player has no status
            // manager.
            player.GetSEMan()?.AddStatusEffect("MT_Magic_Regeneration".GetStableHashCode(), true);
            player.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_scroll_heal_used"));
        }
        else if (prefabId == StaminaScrollId)
        {
            player.AddStamina(StaminaAmount);
            MagicFx.Visual("vfx_Potion_stamina_medium", player.GetCenterPoint());
            player.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_scroll_stamina_used"));
        }
        else if (prefabId == DetoxScrollId)
        {
            MagicCleansing.Cleanse(player, false);
            MagicFx.Visual("vfx_poison_shield", player.GetCenterPoint());
            player.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_scroll_detox_used"));
        }
        return true;
    }

    public static bool IsConsumableScroll(string prefabId) => prefabId == HealScrollId || prefabId == DetoxScrollId || prefabId == StaminaScrollId;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class MagicConsumableScrollUsePatch
{
    /// <summary>
    /// Runs before the vanilla UseItem. Items that are not scrolls return true and go on as normal.
    /// Scrolls always return false, so the vanilla use never runs for them, and one used by a
    /// humanoid other than the local player does nothing.
    /// </summary>
    private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
    {
        string prefabId = __1?.m_dropPrefab?.name;
        if (!MagicConsumableScrolls.IsConsumableScroll(prefabId)) return true;
        if (__instance is not Player player || player != Player.m_localPlayer) return false;
        // One scroll is removed only when Use succeeds, so a scroll used while on cooldown stays
        // in the inventory. A null inventory argument falls back to the player's own inventory.
        if (MagicConsumableScrolls.Use(player, prefabId)) (__0 ?? player.GetInventory()).RemoveOneItem(__1);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class MagicConsumableScrollCraftPatch
{
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipeRef =
        AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

    /// <summary>
    /// Reads the private selected recipe through the FieldRef and asks for 20 eitr, but only for
    /// scroll recipes. With 15 eitr the player is told that 20 is needed and crafting is blocked.
    /// With 25 eitr, 20 is spent and the vanilla crafting goes on.
    /// </summary>
    private static bool Prefix(InventoryGui __instance, Player player)
    {
        if (player == null || player != Player.m_localPlayer || __instance == null) return true;
        Recipe recipe = CraftRecipeRef(__instance);
        if (recipe == null || recipe.m_item == null) return true;
        if (!MagicConsumableScrolls.IsConsumableScroll(recipe.m_item.gameObject.name)) return true;
        const float manaCost = 20f;
        if (player.GetEitr() < manaCost)
        {
            player.Message(MessageHud.MessageType.TopLeft, Tr.Format("magia_scroll_need_mana", Mathf.CeilToInt(manaCost)));
            return false;
        }
        player.UseEitr(manaCost);
        return true;
    }
}
