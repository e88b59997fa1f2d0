using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Companions.Backpack;

/// <summary>
/// Extends the companion gear classifiers for modded equipment:
///
///   1. <b>Slot resolvers</b>: equipment slot and two-handedness are read from the item's
///      <b>own</b> ItemDrop data through <see cref="EquipmentRules.DynamicSlotResolver"/> and
///      <see cref="EquipmentRules.DynamicTwoHandedResolver"/>.
///
///   2. <b>Armor catalog</b>: every craftable helmet/chest/legs (except the village rags, leather
///      and deer capes) is banded into a stage by its armor value and sorted into the Mage
///      (Eitr regen), Heavy (movement ≤ -0.04) or Medium lists. Entries are only appended when absent.
///
/// The catalog is built once, as soon as the ObjectDB holds items and recipes.
/// </summary>
internal static class EquipmentModCatalog
{
	private static bool _modCatalogBuilt;
	private static bool _resolversHooked;

	// Hook the resolvers before the scene loads; idempotent. (EnsureModCatalog also calls Initialize as
	// a fallback.)
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	internal static void Initialize()
	{
		// Later calls return here, so the assigned resolver delegates are never replaced after the
		// first hook.
		if (_resolversHooked)
			return;
		EquipmentRules.DynamicSlotResolver = ResolveSlot;
		EquipmentRules.DynamicTwoHandedResolver = ResolveTwoHanded;
		EquipmentRules.DynamicCatalogScanner = EnsureModCatalog;
		// Adventurer sets check prefab names against the live ObjectDB.
		AdventurerArmorSets.Exists = name => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) != null;
		_resolversHooked = true;
	}

	// ItemData.ItemType of a prefab → equipment slot; -1 when unknown.
	private static int ResolveSlot(string prefab)
	{
		if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null)
			return -1;
		GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
		ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
		if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
			return -1;
		// Slot codes: 0 weapon or torch, 1 helmet, 2 chest, 3 legs, 4 shoulder, 5 shield, 6 ammo;
		// any other type gives -1.
		switch (drop.m_itemData.m_shared.m_itemType)
		{
			case ItemDrop.ItemData.ItemType.Helmet: return 1;
			case ItemDrop.ItemData.ItemType.Chest: return 2;
			case ItemDrop.ItemData.ItemType.Legs: return 3;
			case ItemDrop.ItemData.ItemType.Shoulder: return 4;
			case ItemDrop.ItemData.ItemType.Shield: return 5;
			case ItemDrop.ItemData.ItemType.Ammo:
			case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 6;
			case ItemDrop.ItemData.ItemType.OneHandedWeapon:
			case ItemDrop.ItemData.ItemType.Bow:
			case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
			case ItemDrop.ItemData.ItemType.Torch:
			case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return 0;
		}
		return -1;
	}

	/// <summary>
	/// Bows count as two-handed, and so does the left-hand two-hander type; an unknown or missing
	/// prefab gives false.
	/// </summary>
	private static bool ResolveTwoHanded(string weapon)
	{
		if (string.IsNullOrEmpty(weapon) || ObjectDB.instance == null)
			return false;
		GameObject go = ObjectDB.instance.GetItemPrefab(weapon);
		ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
		if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
			return false;
		switch (drop.m_itemData.m_shared.m_itemType)
		{
			case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
			case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
			case ItemDrop.ItemData.ItemType.Bow:
				return true;
		}
		return false;
	}

	internal static void EnsureModCatalog()
	{
		// The resolvers must be wired before the produced-set scan runs, so a call that arrives
		// before scene load still hooks them first.
		Initialize(); // safety: produced-set scan must never run before the resolver is wired
		if (_modCatalogBuilt)
			return;
		if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
			return;
		// The produced-set scan below needs recipes, so while the catalog is still recipe-less we
		// return and retry on the next call. Once recipes are present, build once.
		if (ObjectDB.instance.m_recipes == null || ObjectDB.instance.m_recipes.Count == 0)
			return;
		// The flag is set before scanning, so items or recipes added to the ObjectDB later are
		// never catalogued.
		_modCatalogBuilt = true;

		// Set of item names produced by enabled recipes.
		HashSet<string> produced = new HashSet<string>(StringComparer.Ordinal);
		for (int r = 0; r < ObjectDB.instance.m_recipes.Count; r++)
		{
			Recipe recipe = ObjectDB.instance.m_recipes[r];
			if (recipe != null && recipe.m_item != null && recipe.m_enabled)
				produced.Add(recipe.m_item.name);
		}

		for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
		{
			GameObject go = ObjectDB.instance.m_items[i];
			if (go == null)
				continue;
			string pname = go.name;
			// Only items made by an enabled recipe are catalogued; loot-only and disabled-recipe
			// armor is ignored.
			if (!produced.Contains(pname))
				continue;
			// Village armor is skipped.
			if (pname == "ArmorRagsChest" || pname == "ArmorRagsLegs" ||
				pname == "ArmorLeatherChest" || pname == "ArmorLeatherLegs" ||
				pname == "CapeDeerHide" || pname == "CapeDeer")
				continue;
			ItemDrop drop = go.GetComponent<ItemDrop>();
			if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
				continue;
			var sh = drop.m_itemData.m_shared;
			ItemDrop.ItemData.ItemType type = sh.m_itemType;
			if (type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs)
				continue;
			int stage = StageFromArmorValue(sh.m_armor);

			// Class from the item's own ItemDrop stats: Eitr-positive gear → Mage;
			// otherwise movement ≤ -0.04 → Heavy; else Medium (helmets also count as Heavy).
			const float heavyMove = 0.04f;
			// Eitr regen wins over movement: gear with both positive Eitr regen and a movement
			// penalty goes to Mage only.
			bool mageHelm = sh.m_eitrRegenModifier > 0f;
			bool heavyHelm = !mageHelm && sh.m_movementModifier <= -heavyMove;
			// A Medium helmet is added to both the Heavy and Medium helmet lists, so Heavy sets
			// always have a helmet candidate.
			if (type == ItemDrop.ItemData.ItemType.Helmet)
			{
				if (mageHelm) { AddUnique(EquipmentRules.DynMageHelmets[stage], pname); }
				else if (heavyHelm) { AddUnique(EquipmentRules.DynHeavyHelmets[stage], pname); }
				else { AddUnique(EquipmentRules.DynHeavyHelmets[stage], pname); AddUnique(EquipmentRules.DynMediumHelmets[stage], pname); }
				continue;
			}
			if (type == ItemDrop.ItemData.ItemType.Chest)
			{
				if (mageHelm) { AddUnique(EquipmentRules.DynMageChests[stage], pname); }
				else if (heavyHelm) { AddUnique(EquipmentRules.DynHeavyChests[stage], pname); }
				else { AddUnique(EquipmentRules.DynMediumChests[stage], pname); }
				continue;
			}
			if (mageHelm) { AddUnique(EquipmentRules.DynMageLegs[stage], pname); }
			else if (heavyHelm) { AddUnique(EquipmentRules.DynHeavyLegs[stage], pname); }
			else { AddUnique(EquipmentRules.DynMediumLegs[stage], pname); }
		}

	}

	// Armor value → stage index 0..7.
	private static int StageFromArmorValue(float armor)
	{
		// Bounds are inclusive: armor 8 gives stage 1, 8.5 gives stage 2, and anything above 34
		// gives stage 7.
		if (armor <= 2f) return 0;
		if (armor <= 8f) return 1;
		if (armor <= 12f) return 2;
		if (armor <= 15f) return 3;
		if (armor <= 21f) return 4;
		if (armor <= 27f) return 5;
		if (armor <= 34f) return 6;
		return 7;
	}

	// Append only when absent.
	private static void AddUnique(List<string> list, string item)
	{
		// Repeat calls and vanilla entries already in the list add no duplicates.
		if (!list.Contains(item))
			list.Add(item);
	}
}
