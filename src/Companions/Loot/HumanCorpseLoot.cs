/*
 * Turns a human's remains into a lootable corpse inventory. When NpcRemains raises Created,
 * Capture marks the ragdoll's ZDO and attaches this component, whose Awake builds a child
 * Container and registers its Inventory for Find. Capture then fills that inventory with
 * equippable items and coins, records the starting equipment count and saves everything to the
 * ZDO. The inventory patches use Find and CanTake, which compares that recorded count with what is
 * left, while Restored reattaches the component to marked remains on load. CloseLoot sets the
 * closed flag, empties and saves the inventory, and burns the remains.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Loot;

/// <summary>
/// Human-only corpse inventory.
///
/// It adds a native Container to the remains and routes hover and interaction
/// through it. Only the human corpse carries this class.
/// </summary>
internal sealed class HumanCorpseLoot : MonoBehaviour, Hoverable, Interactable
{
    internal const string Marker = "mt_corpse_loot_v1";
    /// <summary>
    /// Non-coin units present right after Capture; units taken so far equal this minus what the
    /// inventory still holds.
    /// </summary>
    private const string InitialKey = "mt_corpse_equipment_total";
    private const string ClosedKey = "mt_corpse_loot_closed";
    // Exact inventory to corpse identity.
    private static readonly Dictionary<Inventory, HumanCorpseLoot> Inventories
        = new Dictionary<Inventory, HumanCorpseLoot>();

    private Ragdoll _ragdoll;
    private ZNetView _view;
    private Container _container;
    private Inventory _inventory;
    /// <summary>
    /// True only while Capture fills the inventory, so CanTake refuses every move during that
    /// window.
    /// </summary>
    private bool _building;
    /// <summary>
    /// These three cache HoverText's last title, hint and result.
    /// </summary>
    private string _hoverSource;
    private string _hoverHint;
    private string _hoverText;

    internal static void Enable()
    {
        // Removing before adding keeps a repeated Enable from subscribing the handlers twice.
        NpcRemains.Created -= Capture;
        NpcRemains.Created += Capture;
        NpcRemains.Restored -= Restore;
        NpcRemains.Restored += Restore;
    }

    internal static void Disable()
    {
        NpcRemains.Created -= Capture;
        NpcRemains.Restored -= Restore;
    }

    // Exact inventory identity, not distance to the ragdoll.
    internal static HumanCorpseLoot Find(Inventory inventory)
    {
        if (inventory == null || !Inventories.TryGetValue(inventory, out var loot))
        {
            return null;
        }
        return loot;
    }

    internal static bool IsCoins(ItemDrop.ItemData item)
    {
        // Items without a drop prefab never count as coins, so they count toward the equipment
        // limit.
        return item?.m_dropPrefab != null && item.m_dropPrefab.name == "Coins";
    }

    private static int EquipmentCount(Inventory inventory)
    {
        int total = 0;
        var items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            if (!IsCoins(items[i]))
            {
                // Whole stacks are counted, so a stack of 3 arrows counts as 3 units.
                total += items[i].m_stack;
            }
        }
        return total;
    }

    internal bool CanTake(ItemDrop.ItemData item, int amount)
    {
        // Only the ZDO owner decides; non-owners, closed corpses and a corpse still being built
        // refuse every take.
        if (_building || _view == null || !_view.IsValid() || !_view.IsOwner()
            || _view.GetZDO().GetBool(ClosedKey, false))
        {
            return false;
        }

        // Example: recorded 5, inventory now holds 3 non-coin units, so alreadyTaken is 2; taking
        // 1 passes (1 <= 3 - 2), taking 2 does not. The Max clamps to 0 if the inventory holds
        // more than was recorded.
        int alreadyTaken = Mathf.Max(0, _view.GetZDO().GetInt(InitialKey, 0)
            - EquipmentCount(_inventory));
        bool accepted = CorpseLootRules.CanTake(alreadyTaken, amount, IsCoins(item));
        if (!accepted)
        {
            // The message goes to the local player of the machine running this check.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, PRIRONOR.Companions.Localization.Tr.Get("corpse_limit"));
        }
        return accepted;
    }

    private static void Capture(Humanoid body, Ragdoll remains)
    {
        var view = remains.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()
            || view.GetZDO().GetBool(Marker, false))
        {
            return;
        }

        // Mark before adding so a deferred retry can never duplicate this corpse.
        view.GetZDO().Set(Marker, true);
        // Read before Attach, because Awake on the owner sets the drop count to 0.
        int nativeGold = NativeGold(view.GetZDO());
        var loot = Attach(remains);
        loot._building = true;

        // Turns off the body's own drops, since its coins and gear go into the corpse instead.
        body.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
        var retained = body.GetInventory().GetAllItems();
        int totalCoins = 0;
        for (int i = 0; i < retained.Count; i++)
        {
            var item = retained[i];
            if (IsCoins(item))
            {
                totalCoins += item.m_stack;
            }
            else if (item.IsEquipable() && item.m_dropPrefab != null)
            {
                // The corpse gets its own copy, flagged as not equipped.
                var copy = item.Clone();
                copy.m_equipped = false;
                loot._inventory.AddItem(copy);
            }
        }

        var backpack = body.GetComponent<PRIRONOR.Companions.Backpack.CompanionBackpack>();
        // Takes the larger of body coins plus native drop coins (capped at int.MaxValue) and the
        // backpack's corpse gold; the two are not added.
        int gold = Mathf.Max((int)System.Math.Min(int.MaxValue, (long)totalCoins + nativeGold),
            backpack != null ? backpack.CorpseGold : 0);
        var coin = ObjectDB.instance?.GetItemPrefab("Coins");
        if (coin != null)
        {
            int stack = coin.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            // Ceiling division: 2500 gold with a stack size of 999 gives 3 piles. Rows are (items
            // + piles + 7) / 8, so 70 items and 3 piles give 10 rows.
            int piles = (int)(((long)gold + stack - 1) / stack);
            // Never shrink below the default height.
            loot._inventory.SetHeight(Mathf.Max(8, (retained.Count + piles + 7) / 8));
        }
        if (coin != null)
        {
            while (gold > 0)
            {
                int amount = Mathf.Min(gold, coin.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                if (!loot._inventory.AddItem(coin, amount))
                {
                    // A failed add stops the loop, and any gold still counted is left out of the
                    // corpse.
                    break;
                }
                gold -= amount;
            }
        }
        // Recorded after the coins are in; EquipmentCount skips coins, so only gear is counted.
        view.GetZDO().Set(InitialKey, EquipmentCount(loot._inventory));
        loot.Save();

        // The backpack transfer is committed only after the corpse inventory is saved.
        backpack?.CommitCorpseTransfer();
        loot._building = false;
    }

    // Coins the native drop list would have spawned for this corpse.
    private static int NativeGold(ZDO zdo)
    {
        long total = 0;
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        for (int i = 0; i < count; i++)
        {
            var prefab = ZNetScene.instance?.GetPrefab(zdo.GetInt("drop_hash" + i, 0));
            if (prefab != null && prefab.name == "Coins")
            {
                total += Mathf.Max(0, zdo.GetInt("drop_amount" + i, 0));
            }
        }
        return (int)System.Math.Min(int.MaxValue, total);
    }

    private static void Restore(Ragdoll remains)
    {
        var view = remains != null ? remains.GetComponent<ZNetView>() : null;
        // Ownership is not required, so every client reattaches the component and gets the corpse
        // hover and interaction.
        if (view == null || !view.IsValid() || !view.GetZDO().GetBool(Marker, false))
        {
            return;
        }

        Attach(remains);
        if (view.GetZDO().GetBool(ClosedKey, false))
        {
            // A corpse already closed before the reload is burned again rather than offered for
            // looting.
            NpcRemains.Burn(remains);
        }
    }

    private static HumanCorpseLoot Attach(Ragdoll remains)
    {
        // Reusing an existing component keeps Capture and Restore from stacking two on one
        // ragdoll.
        return remains.GetComponent<HumanCorpseLoot>() ?? remains.gameObject.AddComponent<HumanCorpseLoot>();
    }

    private void Awake()
    {
        _ragdoll = GetComponent<Ragdoll>();
        _view = GetComponent<ZNetView>();
        // Cancel the ragdoll's own timed removal; closing the loot owns cleanup.
        _ragdoll.CancelInvoke("DestroyNow");
        if (_view.IsOwner())
        {
            // Clearing the drop count means the native drop path spawns nothing for this corpse.
            _view.GetZDO().Set(ZDOVars.s_drops, 0);
        }

        var body = _ragdoll.GetComponentInChildren<Rigidbody>();
        var inventory = new GameObject("MT_CorpseInventory");
        inventory.transform.SetParent(body != null ? body.transform : transform, false);
        // Container.Awake runs here, and the setup patch reads the marker from the parent view;
        // Capture sets the marker before Attach so the patch already sees it.
        _container = inventory.AddComponent<Container>();
        _inventory = _container.GetInventory();
        // Registered so Find maps this exact inventory back to its corpse.
        Inventories[_inventory] = this;
    }

    public string GetHoverName()
    {
        return _container != null ? _container.GetHoverName() : string.Empty;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        if (_container == null || Closed)
        {
            return string.Empty;
        }
        return _container.GetHoverText();
    }

    public bool Interact(Humanoid actor, bool hold, bool alt)
    {
        // A closed corpse refuses interaction before the container is asked.
        return !Closed && _container != null && _container.Interact(actor, hold, alt);
    }

    public bool UseItem(Humanoid actor, ItemDrop.ItemData item)
    {
        return false;
    }

    internal string HoverText(string source)
    {
        if (Closed)
        {
            return string.Empty;
        }

        // One reusable string; rebuilt only when the title or the hint changes.
        string close = PRIRONOR.Companions.Localization.Tr.Get("corpse_close");
        if (_hoverSource != source || _hoverHint != close)
        {
            _hoverSource = source;
            _hoverHint = close;
            _hoverText = global::Localization.instance.Localize(source
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open")
                + "\n" + close;
        }
        return _hoverText;
    }

    /// <summary>
    /// An invalid or missing view also counts as closed.
    /// </summary>
    private bool Closed => _view == null || !_view.IsValid() || _view.GetZDO().GetBool(ClosedKey, false);

    internal bool AuthorizeOpen(long sender, long playerId)
    {
        // Only the owner can grant an open; others refuse without sending a response.
        if (_view == null || !_view.IsValid() || !_view.IsOwner())
        {
            return false;
        }

        foreach (var player in Player.GetAllPlayers())
        {
            // Only the first living player with the requested id is checked; the break below
            // denies the request if that player fails.
            if (player == null || player.GetPlayerID() != playerId || player.IsDead())
            {
                continue;
            }

            // Six metres; owner plus live corpse alone is not a distance check.
            var playerView = player.GetComponent<ZNetView>();
            if (!Closed && playerView != null && playerView.IsValid()
                && playerView.GetZDO().GetOwner() == sender
                && (player.transform.position - _container.transform.position).sqrMagnitude <= 36f)
            {
                return true;
            }
            break;
        }

        // Since the prefix then skips the native handler, the requester is sent the refusal here.
        _view.InvokeRPC(sender, "RPC_OpenResponse", false);
        return false;
    }

    private void Save()
    {
        var package = new ZPackage();
        _inventory.Save(package);
        _view.GetZDO().Set(ZDOVars.s_items, package.GetArray());
    }

    internal void CloseLoot()
    {
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || _view.GetZDO().GetBool(ClosedKey, false))
        {
            return;
        }
        // Closing drops whatever loot is left and removes the remains.
        _view.GetZDO().Set(ClosedKey, true);
        _inventory.RemoveAll();
        // Saving after RemoveAll stores an empty item list in the ZDO.
        Save();
        NpcRemains.Burn(_ragdoll);
    }

    private void OnDestroy()
    {
        if (_inventory != null)
        {
            // Unregistering stops Find from returning a destroyed component.
            Inventories.Remove(_inventory);
        }
    }
}
