/*
 * Equips a night torch from the backpack onto an owned adventurer companion, then restores what
 * the torch displaced. Update first burns down the equipped torch, then asks TravelLightRules
 * whether a torch is wanted. If it is not wanted, Update calls Stop; if it is wanted and none is
 * held, Update remembers the current weapon and an equipped shield, unequips them and equips the
 * torch. Stop puts the remembered items back, and Burn calls Stop when durability reaches zero.
 * The three item fields are the state these steps share, and they are cleared together.
 */
using System.Collections.Generic;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Life;
using UnityEngine;
using static PRIRONOR.Foundation.Public.Npc.ValheimAi;

namespace PRIRONOR.Companions.Runtime;

/// <summary>
/// Gives a travelling companion a torch to carry at night.
/// </summary>
internal sealed class CompanionTravelLight
{
    private readonly CompanionNpc _owner;
    /// <summary>
    /// Non-null only while a torch equipped here is held; the weapon and shield fields are what to
    /// restore afterwards.
    /// </summary>
    private ItemDrop.ItemData _torch;
    private ItemDrop.ItemData _weapon;
    private ItemDrop.ItemData _shield;

    internal CompanionTravelLight(CompanionNpc owner) => _owner = owner;

    internal bool IsLit => _torch != null;

    internal void Update(bool activityAllows, float dt)
    {
        var body = _owner.Body;
        if (!_owner.IsOwner || body == null || !_owner.IsAdventurer)
        {
            return;
        }

        // Burning runs before the rules check, so a torch emptied this frame reaches the rules
        // with zero durability.
        Burn(body, dt);

        ItemDrop.ItemData torch = _owner.Backpack?.TravelTorch;
        Player leader = _owner.Following ? _owner.Leader : null;
        // The sleeping input is true whenever the environment reports night.
        bool sleeping = EnvMan.instance != null && EnvMan.IsNight();
        float now = Time.time;
        bool want = TravelLightRules.ShouldEquip(
            sleeping,
            torch != null && torch.m_durability > 0f,
            activityAllows && !_owner.InFight(now),
            body.IsSwimming(),
            leader != null && leader.IsCrouching(),
            body.InAttack() || _owner.Channeling(now));
        if (!want)
        {
            Stop();
            return;
        }

        if (_torch != null)
        {
            return;
        }

        Inventory inventory = body.GetInventory();
        // The backpack's torch must be in the body's own inventory to be equipped.
        if (!inventory.ContainsItem(torch))
        {
            return;
        }

        _weapon = body.GetCurrentWeapon();
        // Neither the torch itself nor the unarmed weapon is remembered for restoring.
        if (ReferenceEquals(_weapon, torch) || ReferenceEquals(_weapon, body.m_unarmedWeapon?.m_itemData))
        {
            _weapon = null;
        }

        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            // Only the first equipped shield found is taken off and remembered.
            if (items[i].m_equipped && items[i].m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                _shield = items[i];
                body.UnequipItem(_shield, false);
                break;
            }
        }

        // A one-handed weapon stays equipped beside the torch; any other remembered weapon is
        // unequipped.
        if (_weapon != null && _weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            body.UnequipItem(_weapon, false);
        }

        _torch = torch;
        // If equipping fails, Stop re-equips the weapon and shield just removed.
        if (!body.EquipItem(torch, false))
        {
            Stop();
        }
    }

    private void Burn(Humanoid body, float dt)
    {
        ItemDrop.ItemData torch = _torch;
        if (torch == null || !torch.m_shared.m_useDurability || !body.IsItemEquiped(torch) || dt <= 0f)
        {
            return;
        }

        // Drain is the item's rate times the global durability rate times frame time, floored at
        // 0; drain 1, global rate 1 and dt 0.5 take 0.5 off.
        torch.m_durability = Mathf.Max(0f, torch.m_durability - torch.m_shared.m_durabilityDrain * Game.m_durabilityRate * dt);
        if (torch.m_durability > 0f)
        {
            return;
        }

        Stop();
        if (torch.m_shared.m_destroyBroken)
        {
            // A broken torch marked destroy-on-break is taken out of the inventory.
            body.GetInventory().RemoveItem(torch);
        }

        _owner.Backpack?.SaveTravelTorch();
    }

    internal void Stop()
    {
        ItemDrop.ItemData torch = _torch;
        ItemDrop.ItemData weapon = _weapon;
        ItemDrop.ItemData shield = _shield;
        // Fields are cleared before any early return, so later Updates start fresh even when the
        // body is gone or not owned.
        _torch = _weapon = _shield = null;

        Humanoid body = _owner.Body;
        if (!_owner.IsOwner || body == null)
        {
            return;
        }

        // With nothing tracked, a torch found in either hand is still unequipped.
        if (torch == null)
        {
            UnequipUntrackedTorch(body, LeftItem(body));
            UnequipUntrackedTorch(body, RightItem(body));
            return;
        }

        body.UnequipItem(torch, false);
        // A dead or swimming body loses the torch, but nothing is re-equipped.
        if (body.IsDead() || body.IsSwimming())
        {
            return;
        }

        Inventory inventory = body.GetInventory();
        // Remembered items are re-equipped only if they are still in the inventory.
        if (weapon != null && inventory.ContainsItem(weapon))
        {
            body.EquipItem(weapon, false);
        }

        if (shield != null && inventory.ContainsItem(shield))
        {
            body.EquipItem(shield, false);
        }
    }

    private static void UnequipUntrackedTorch(Humanoid body, ItemDrop.ItemData item)
    {
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
        {
            body.UnequipItem(item, false);
        }
    }
}
