/*
 * Registers four craftable eye items by cloning a base item, keeps track of which of them the
 * local player has equipped, and lowers their durability when they are used. CreateItem records
 * each item's display-name token in NameToPrefab, and the equipment lookups rely on that map to
 * recognise these items among the player's equipped items. RefreshEquipped runs at most once every
 * 0.15 seconds of game time and keeps EquippedOrder ordered from oldest to newest. When more than
 * two non-Forehead eyes are equipped, it unequips the oldest. Each item's equip status is an
 * EyeEquipStatus, whose icon text shows the remaining durability.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Eyes.Durability;
using PRIRONOR.Eyes.Localization;
using PRIRONOR.Eyes.Models;
using UnityEngine;

namespace PRIRONOR.Eyes.Items;

public static class EyeItems
{
    /// <summary>
    /// Prefab names. They are the values stored in NameToPrefab and the entries kept in
    /// EquippedOrder.
    /// </summary>
    public const string Foresight = "MT_EyeForesight";
    public const string FarSight = "MT_EyeFarSight";
    public const string Identification = "MT_EyeIdentification";
    public const string Forehead = "MT_EyeForehead";

    /// <summary>
    /// Maps an item's shared m_name (its name token, such as "$mteyes_item_eye_foresight") to its
    /// prefab name. CreateItem fills it, and equipped items are matched against it by their
    /// m_shared.m_name.
    /// </summary>
    private static readonly Dictionary<string, string> NameToPrefab = new();
    // Visible eye equip order (max 2 among eye1..eye3; eye4 does not consume a slot).
    private static readonly List<string> EquippedOrder = new(4);
    /// <summary>
    /// Game time before which RefreshEquipped returns at once and leaves the cached state
    /// unchanged.
    /// </summary>
    private static float _nextEquippedCheck;
    /// <summary>
    /// Forehead is tracked only here and never enters EquippedOrder, so it does not count toward
    /// the two-eye limit.
    /// </summary>
    private static bool _foreheadEquipped;

    /// <summary>
    /// Reading this property can refresh the cache, and that refresh may unequip an eye.
    /// </summary>
    public static bool IsForeheadEquipped
    {
        get
        {
            RefreshEquipped();
            return _foreheadEquipped;
        }
    }

    /// <summary>
    /// The answer comes from the throttled cache, so an eye equipped within the last 0.15 s can
    /// still read as not equipped.
    /// </summary>
    public static bool IsEquipped(string prefab)
    {
        RefreshEquipped();
        return EquippedOrder.Contains(prefab);
    }

    /// <summary>
    /// Runs when Jotunn raises OnVanillaPrefabsAvailable, because the crafting requirements refer
    /// to vanilla items.
    /// </summary>
    public static void Register()
    {
        try
        {
            CreateItem(Identification, "$mteyes_item_eye_identification", "$mteyes_item_eye_identification_desc",
                "ojo_identificacion", CraftingStations.Workbench, 2,
                new RequirementConfig("GreydwarfEye", 5),
                new RequirementConfig("LeatherScraps", 3),
                new RequirementConfig("Resin", 5));
            CreateItem(FarSight, "$mteyes_item_eye_farsight", "$mteyes_item_eye_farsight_desc",
                "ojo_vista_lejana", CraftingStations.Forge, 2,
                new RequirementConfig("Iron", 2),
                new RequirementConfig("GreydwarfEye", 5),
                new RequirementConfig("TrollHide", 2));
            CreateItem(Foresight, "$mteyes_item_eye_foresight", "$mteyes_item_eye_foresight_desc",
                "ojo_prevision", CraftingStations.Forge, 3,
                new RequirementConfig("Silver", 4),
                new RequirementConfig("Crystal", 3),
                new RequirementConfig("TrophyHatchling", 1));
            // Only Forehead has its item type changed, to Trinket, through the returned
            // SharedData. The other eyes keep the type of the base item.
            CreateItem(Forehead, "$mteyes_item_eye_forehead", "$mteyes_item_eye_forehead_desc",
                "ojo_frente", CraftingStations.Forge, 2,
                new RequirementConfig("Ruby", 1),
                new RequirementConfig("Silver", 2),
                new RequirementConfig("GreydwarfEye", 5)).m_itemType = ItemDrop.ItemData.ItemType.Trinket;
        }
        finally
        {
            // Unsubscribes itself so that later raises of the event do not register the items
            // again. It sits in finally so this also happens when a registration throws.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }
    }

    /// <summary>
    /// Builds an EyeEquipStatus for one eye, names it "SE_" plus the prefab (for example
    /// "SE_MT_EyeForesight"), and registers it with Jotunn.
    /// </summary>
    private static StatusEffect CreateEquipStatus(string prefab, string nameKey, string descKey, Sprite? icon)
    {
        var status = ScriptableObject.CreateInstance<EyeEquipStatus>();
        status.Prefab = prefab;
        status.name = "SE_" + prefab;
        status.m_name = nameKey;
        status.m_tooltip = descKey;
        status.m_icon = icon;
        status.m_ttl = 0f;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
        return status;
    }

    /// <summary>
    /// Clones the base item, replaces its name, durability, icon, status and mesh, and registers
    /// it. It returns the SharedData so the caller can adjust it further.
    /// </summary>
    private static ItemDrop.ItemData.SharedData CreateItem(string prefab, string nameKey, string descKey,
        string modelName, string station, int minLevel, params RequirementConfig[] requirements)
    {
        // CustomItem needs a base prefab to clone; BeltStrength always exists with the vanilla values.
        var item = new CustomItem(prefab, "BeltStrength", new ItemConfig
        {
            Name = nameKey,
            Description = descKey,
            CraftingStation = station,
            MinStationLevel = minLevel,
            Requirements = requirements
        });
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        NameToPrefab[shared.m_name] = prefab;
        // Clears the set-bonus fields inherited from the base item.
        shared.m_setStatusEffect = null;
        shared.m_setName = string.Empty;
        shared.m_setSize = 0;
        shared.m_useDurability = true;
        // Max durability is 100, with 50 added per quality level.
        shared.m_maxDurability = 100f;
        shared.m_durabilityPerLevel = 50f;
        shared.m_canBeReparied = true;
        shared.m_destroyBroken = false;
        // There is no passive drain while the item is equipped. ConsumeDurability lowers
        // durability instead.
        shared.m_durabilityDrain = 0f;
        // A newly created item starts at full durability.
        item.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
        Sprite? icon = EyeModelAssets.LoadIcon(modelName);
        // If the icon resource is missing, the base item's icons are kept.
        if (icon is not null)
        {
            shared.m_icons = new[] { icon };
        }
        // The "eye meter" is the durability percentage shown as this status icon's text.
        shared.m_equipStatusEffect = CreateEquipStatus(prefab, nameKey, descKey, icon);

        // The mesh is replaced only when one was parsed. The materials are replaced only when some
        // were built, and on a headless host none are.
        EyeModelAssets.Model? model = EyeModelAssets.LoadAtRegistration(modelName);
        if (model is not null && model.Mesh is not null)
        {
            MeshFilter? filter = item.ItemPrefab.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer? renderer = item.ItemPrefab.GetComponentInChildren<MeshRenderer>(true);
            if (filter is not null)
            {
                filter.sharedMesh = model.Mesh;
            }
            if (renderer is not null && model.Materials.Length != 0)
            {
                renderer.sharedMaterials = model.Materials;
            }
        }
        // The item is added after all edits to its prefab.
        ItemManager.Instance.AddItem(item);
        return shared;
    }

    /// <summary>
    /// Returns the first equipped item that maps to the given prefab. It returns null when there is
    /// no local player, no inventory, or no match.
    /// </summary>
    public static ItemDrop.ItemData? GetEquippedItem(string prefab)
    {
        Player? player = Player.m_localPlayer;
        if (player is null)
        {
            return null;
        }
        Inventory inventory = player.GetInventory();
        if (inventory is null)
        {
            return null;
        }
        List<ItemDrop.ItemData> equipped = inventory.GetEquippedItems();
        for (int i = 0; i < equipped.Count; i++)
        {
            ItemDrop.ItemData item = equipped[i];
            if (NameToPrefab.TryGetValue(item.m_shared.m_name, out string? mapped) && mapped == prefab)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Needs both the cached equip state and a live equipped item whose durability
    /// EyeDurabilityRules accepts.
    /// </summary>
    public static bool IsOperational(string prefab)
    {
        if (!IsEquipped(prefab))
        {
            return false;
        }
        ItemDrop.ItemData? item = GetEquippedItem(prefab);
        return item is not null && EyeDurabilityRules.IsOperational(item.m_durability);
    }

    /// <summary>
    /// A non-positive amount changes nothing. Durability is clamped at 0: for example, 3 − 5 gives
    /// 0, and that triggers the worn-out message.
    /// </summary>
    public static void ConsumeDurability(string prefab, float amount)
    {
        if (amount <= 0f)
        {
            return;
        }
        ItemDrop.ItemData? item = GetEquippedItem(prefab);
        if (item is null)
        {
            return;
        }
        item.m_durability = Math.Max(0f, item.m_durability - amount);
        // The message is shown on every call that leaves durability at or below 0.001.
        if (item.m_durability <= 0.001f)
        {
            Player? player = Player.m_localPlayer;
            if (player is not null)
            {
                // The message text gets the item's localized name inserted into it.
                player.Message(MessageHud.MessageType.TopLeft, string.Format(Tr.Get("worn_out_repair_its_station"), Tr.Localize(item.m_shared.m_name)));
            }
        }
    }

    // Tracks which eyes are equipped. If a third one is equipped, take off the one equipped earliest.
    private static void RefreshEquipped()
    {
        // Throttle: the whole scan runs at most once per 0.15 s of game time.
        if (UnityEngine.Time.time < _nextEquippedCheck)
        {
            return;
        }
        _nextEquippedCheck = UnityEngine.Time.time + 0.15f;
        Player? player = Player.m_localPlayer;
        if (player is null)
        {
            // With no local player, the order and the Forehead flag are reset.
            EquippedOrder.Clear();
            _foreheadEquipped = false;
            return;
        }
        Inventory inventory = player.GetInventory();
        // A missing inventory returns early and keeps the previous state.
        if (inventory is null)
        {
            return;
        }
        _foreheadEquipped = false;
        // Holds the first equipped item found for each prefab. Items not found in NameToPrefab are
        // skipped.
        var currentlyEquipped = new Dictionary<string, ItemDrop.ItemData>();
        List<ItemDrop.ItemData> equipped = inventory.GetEquippedItems();
        for (int i = 0; i < equipped.Count; i++)
        {
            ItemDrop.ItemData item = equipped[i];
            if (!NameToPrefab.TryGetValue(item.m_shared.m_name, out string? prefab))
            {
                continue;
            }
            if (prefab == Forehead)
            {
                _foreheadEquipped = true;
                continue;
            }
            if (!currentlyEquipped.ContainsKey(prefab))
            {
                currentlyEquipped[prefab] = item;
            }
        }
        // Removes the eyes that are no longer equipped. The loop runs backwards so that RemoveAt
        // does not shift entries that have not been checked yet.
        for (int i = EquippedOrder.Count - 1; i >= 0; i--)
        {
            if (!currentlyEquipped.ContainsKey(EquippedOrder[i]))
            {
                EquippedOrder.RemoveAt(i);
            }
        }
        // Newly equipped eyes are appended, so index 0 always holds the oldest.
        foreach (KeyValuePair<string, ItemDrop.ItemData> pair in currentlyEquipped)
        {
            if (!EquippedOrder.Contains(pair.Key))
            {
                EquippedOrder.Add(pair.Key);
            }
        }
        // Example: the order is [Identification, FarSight] and Foresight gets equipped. The list
        // becomes [Identification, FarSight, Foresight], then Identification is removed and
        // unequipped.
        while (EquippedOrder.Count > 2)
        {
            string prefab = EquippedOrder[0];
            EquippedOrder.RemoveAt(0);
            if (currentlyEquipped.TryGetValue(prefab, out ItemDrop.ItemData? item))
            {
                player.UnequipItem(item);
                player.Message(MessageHud.MessageType.Center, Tr.Get("can_only_wear_2_eyes"));
            }
        }
    }
}

// Status effect whose icon text is the "eye meter" (durability percentage).
public sealed class EyeEquipStatus : StatusEffect
{
    /// <summary>
    /// Prefab name of the eye this status belongs to. CreateEquipStatus sets it.
    /// </summary>
    public string Prefab = "";

    /// <summary>
    /// Example: durability 37.2 out of a maximum of 150 gives 24.8, which rounds up to "25%". The
    /// text is empty when the eye is not equipped or its maximum durability is not positive.
    /// </summary>
    public override string GetIconText()
    {
        ItemDrop.ItemData? item = EyeItems.GetEquippedItem(Prefab);
        if (item is null || item.GetMaxDurability() <= 0f)
        {
            return string.Empty;
        }
        return Mathf.CeilToInt(100f * item.m_durability / item.GetMaxDurability()) + "%";
    }
}
