/*
 * Arms eligible non-player humanoids with player weapons and swaps their animator for the player
 * prefab's controller. Prepare attaches the component once per creature and stores its Humanoid
 * and ZNetView. Later Arm calls pick a weapon prefab, clone its item into the inventory and equip
 * it. The prefab comes from the name stored in the ZDO, or else from a biome pool seeded by the
 * ZDO id. Only the owner writes the chosen name back to the ZDO, so later calls that read it get
 * the same weapon. Bows also receive a full stack of arrows.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Monsters.Kernel;
using UnityEngine;

namespace PRIRONOR.Monsters.Armory
{
  internal sealed class MonsterArmory : MonoBehaviour
  {
    internal const string WeaponKey = "PRIRONOR.Monsters.Armory.Weapon";
    /// <summary>
    /// Cached after the first successful lookup. A null result is not cached, so the lookup runs
    /// again on the next Prepare.
    /// </summary>
    private static RuntimeAnimatorController _playerController;

    private Humanoid _body;
    private ZNetView _view;
    private ItemDrop.ItemData _given;
    private string _givenName;

    /// <summary>
    /// Does nothing for players, bosses, non-Humanoids, creatures already prepared, or prefab names
    /// MonsterArmoryRules rejects. If either the player controller or the creature's animator
    /// cannot be found, no component is added.
    /// </summary>
    internal static void Prepare(Character character)
    {
      if (!MonstersConfig.PlayerWeapons || !(character is Humanoid humanoid) ||
          character.IsPlayer() || character.IsBoss() || character.GetComponent<MonsterArmory>() != null)
      {
        return;
      }
      if (!MonsterArmoryRules.Eligible(Utils.GetPrefabName(character.gameObject)))
      {
        return;
      }
      RuntimeAnimatorController controller = PlayerController();
      Animator animator = character.GetComponentInChildren<Animator>(true);
      if (controller == null || animator == null)
      {
        return;
      }

      animator.runtimeAnimatorController = controller;
      MonsterArmory armory = character.gameObject.AddComponent<MonsterArmory>();
      armory._body = humanoid;
      armory._view = character.GetComponent<ZNetView>();
    }

    internal static void Arm(Humanoid humanoid)
    {
      MonsterArmory armory = humanoid != null ? humanoid.GetComponent<MonsterArmory>() : null;
      if (armory != null)
      {
        armory.Arm();
      }
    }

    private static RuntimeAnimatorController PlayerController()
    {
      if (_playerController != null)
      {
        return _playerController;
      }
      GameObject player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
      Animator animator = player != null ? player.GetComponentInChildren<Animator>(true) : null;
      _playerController = animator != null ? animator.runtimeAnimatorController : null;
      return _playerController;
    }

    /// <summary>
    /// Skipped while the body is dead or mid-attack or dodge. Also skipped when the network view is
    /// missing or invalid, or ObjectDB is not loaded.
    /// </summary>
    private void Arm()
    {
      if (_body == null || _body.IsDead() || _view == null || !_view.IsValid() ||
          ObjectDB.instance == null || _body.InAttack() || _body.InDodge())
      {
        return;
      }

      ZDO zdo = _view.GetZDO();
      string weapon = zdo.GetString(WeaponKey, string.Empty);
      Inventory inventory = _body.GetInventory();
      // Fast path: the previously given item is still in the inventory and the ZDO names it, or
      // names nothing yet. In that case the item is only re-equipped if something else is wielded,
      // and no new item is created.
      if (_given != null && inventory.ContainsItem(_given) && (weapon.Length == 0 || weapon == _givenName))
      {
        if (_body.GetCurrentWeapon() != _given)
        {
          _body.EquipItem(_given, triggerEquipEffects: false);
        }
        return;
      }

      // A name stored in the ZDO takes priority. Choose runs only when there is no name or its
      // prefab is unknown. A bow already in the inventory makes Choose draw from the bow pools.
      GameObject prefab = weapon.Length > 0 ? ObjectDB.instance.GetItemPrefab(weapon) : null;
      // Without a WorldGenerator the biome is 0, which the rule tables treat as Black Forest.
      int biome = WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(base.transform.position) : 0;
      if (prefab == null)
      {
        prefab = Choose(zdo, biome, HasBow(inventory));
      }

      ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null)
      {
        return;
      }

      // Existing weapons are removed only once a usable prefab has been found. A failed choice
      // therefore leaves the creature's gear untouched.
      RemoveWeapons(inventory);
      ItemDrop.ItemData item = drop.m_itemData.Clone();
      item.m_dropPrefab = prefab;
      item.m_stack = 1;
      item.m_durability = item.GetMaxDurability();
      if (!inventory.AddItem(item))
      {
        return;
      }

      _given = item;
      _givenName = prefab.name;
      // Only the owner writes the name, and only when it differs, which avoids a redundant ZDO
      // write on each re-arm.
      if (_view.IsOwner() && weapon != _givenName)
      {
        zdo.Set(WeaponKey, _givenName);
      }
      _body.EquipItem(item, triggerEquipEffects: false);

      if (MonsterArmoryRules.IsBow(_givenName))
      {
        AddArrows(inventory, biome);
      }
    }

    private static bool HasBow(Inventory inventory)
    {
      List<ItemDrop.ItemData> items = inventory.GetAllItems();
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Walks down the biome fallback chain until an arrow prefab exists. For example, Plains tries
    /// ArrowNeedle, then Mountain's ArrowObsidian, then Swamp, Black Forest and Meadows. The walk
    /// stops after Meadows, so no arrows are added if none of those exist.
    /// </summary>
    private static void AddArrows(Inventory inventory, int biome)
    {
      for (int b = biome; ; b = MonsterArmoryRules.Fallback(b))
      {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(MonsterArmoryRules.Arrow(b));
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
          ItemDrop.ItemData arrows = drop.m_itemData.Clone();
          arrows.m_dropPrefab = prefab;
          arrows.m_stack = arrows.m_shared.m_maxStackSize;
          inventory.AddItem(arrows);
          return;
        }
        if (b == MonsterArmoryRules.Meadows)
        {
          return;
        }
      }
    }

    private static GameObject Choose(ZDO zdo, int biome, bool archer)
    {
      // The seed depends only on the ZDO id, so repeated calls for the same creature start at the
      // same pool slot.
      int seed = zdo.m_uid.GetHashCode();
      for (int b = biome; ; b = MonsterArmoryRules.Fallback(b))
      {
        string[] pool = archer ? MonsterArmoryRules.BowPool(b) : MonsterArmoryRules.Pool(b);
        // The pool is scanned circularly from start, skipping names ObjectDB lacks or that have no
        // ItemDrop. With start 1 of 3, the order is 1, 2, 0. If the whole pool fails, the next
        // fallback biome is tried.
        int start = MonsterArmoryRules.Index(seed, pool.Length);
        for (int i = 0; i < pool.Length; i++)
        {
          GameObject prefab = ObjectDB.instance.GetItemPrefab(pool[(start + i) % pool.Length]);
          if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
          {
            return prefab;
          }
        }
        if (b == MonsterArmoryRules.Meadows)
        {
          return null;
        }
      }
    }

    /// <summary>
    /// Unequips and removes every melee weapon, torch, bow and ammo item. Other items stay.
    /// Iteration runs from the end of the list backward.
    /// </summary>
    private void RemoveWeapons(Inventory inventory)
    {
      List<ItemDrop.ItemData> items = inventory.GetAllItems();
      for (int i = items.Count - 1; i >= 0; i--)
      {
        ItemDrop.ItemData item = items[i];
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon &&
            type != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
            type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft &&
            type != ItemDrop.ItemData.ItemType.Torch &&
            type != ItemDrop.ItemData.ItemType.Bow &&
            type != ItemDrop.ItemData.ItemType.Ammo)
        {
          continue;
        }

        _body.UnequipItem(item, triggerEquipEffects: false);
        inventory.RemoveItem(item);
      }
    }
  }
}
