/*
 * Replaces the default items of non-player humanoids that carry this component with a uniform
 * chosen from world boss progress. A Harmony prefix on GiveDefaultItems calls Initialize instead
 * of the game's default items. Initialize registers the guard in a static humanoid-keyed map and
 * computes a requested tier. Patches on the global-key send and receive paths recompute that tier
 * for every registered guard. Applying a tier removes the previously generated items and adds the
 * new uniform. It is postponed while the guard is attacking or dodging or lacks a valid network
 * view, and the EquipBestWeapon prefix retries it later.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Guild.Guards
{
    public sealed class GuildGuardEquipment : MonoBehaviour
    {
        /// <summary>
        /// Order matters: progress becomes one plus the index of the last key here that is set, not
        /// the number of keys set.
        /// </summary>
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader", "defeated_frozenking_p3"
        };
        /// <summary>
        /// Every enabled instance, iterated when world keys change so each initialized guard
        /// recomputes its tier.
        /// </summary>
        private static readonly List<GuildGuardEquipment> Roster =
            new List<GuildGuardEquipment>();
        /// <summary>
        /// Filled only once Initialize has supplied the humanoid, so the EquipBestWeapon prefix
        /// finds only guards that can be equipped.
        /// </summary>
        private static readonly Dictionary<Humanoid, GuildGuardEquipment> ByHumanoid =
            new Dictionary<Humanoid, GuildGuardEquipment>();
        /// <summary>
        /// Only the items this component added, so a tier change removes exactly these and
        /// HasPersonalEquipment can tell them from items the guard carries itself.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _generatedItems =
            new List<ItemDrop.ItemData>(7);
        [SerializeField] private GuildGuardOccupation _occupation;
        private Humanoid _humanoid;
        private ZNetView _networkView;
        /// <summary>
        /// Starts at -1 so the first requested tier, which is at least 0, differs and gets applied.
        /// </summary>
        private int _appliedTier = -1;
        private int _requestedTier;
        private bool _initialized;

        public GuildGuardOccupation Occupation
        {
            get { return _occupation; }
            set { _occupation = value; }
        }

        private void OnEnable()
        {
            // Before Initialize there is no humanoid, so only the roster entry is made; after it
            // the map entry is restored and the tier recomputed.
            if (!Roster.Contains(this)) Roster.Add(this);
            if (_initialized)
            {
                ByHumanoid[_humanoid] = this;
                RequestCurrentUniform();
            }
        }

        private void OnDisable()
        {
            Roster.Remove(this);
            // ReferenceEquals bypasses Unity's overloaded null check, so the entry is still
            // removed when the humanoid's object has already been destroyed.
            if (!ReferenceEquals(_humanoid, null)) ByHumanoid.Remove(_humanoid);
        }

        private void OnDestroy() { OnDisable(); }

        /// <summary>
        /// Runs from the GiveDefaultItems prefix, which suppresses the game's default items for
        /// this humanoid.
        /// </summary>
        internal void Initialize(Humanoid humanoid)
        {
            _humanoid = humanoid;
            _networkView = humanoid.GetComponent<ZNetView>();
            _initialized = true;
            ByHumanoid[humanoid] = this;
            RequestCurrentUniform();
        }

        internal static bool TryGet(Humanoid humanoid,
                                    out GuildGuardEquipment equipment)
        {
            return ByHumanoid.TryGetValue(humanoid, out equipment);
        }

        internal static void OnWorldKeysReceived()
        {
            for (int index = 0; index < Roster.Count; index++)
                if (Roster[index] != null && Roster[index]._initialized)
                    Roster[index].RequestCurrentUniform();
        }

        private void RequestCurrentUniform()
        {
            // Example: eikthyr and bonemass keys set but gdking not, the loop ends with progress 3
            // (index 2 plus 1). Without a ZoneSystem, progress stays 0.
            int progress = 0;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null)
                for (int boss = 0; boss < BossKeys.Length; boss++)
                    if (zones.GetGlobalKey(BossKeys[boss])) progress = boss + 1;
            _requestedTier = GuildGuardEquipmentRules.EquipmentTier(
                _occupation, progress);
            ApplyRequestedUniform();
        }

        /// <summary>
        /// Safe to call repeatedly: it returns early when the tier is unchanged. _appliedTier is
        /// set only after a full pass, so a call blocked during an attack or dodge is redone by the
        /// EquipBestWeapon prefix.
        /// </summary>
        internal void ApplyRequestedUniform()
        {
            if (!_initialized ||
                _humanoid == null ||
                _humanoid.IsDead() ||
                _appliedTier == _requestedTier) return;
            ZNetView view = _networkView;
            if (view == null || !view.IsValid() ||
                _humanoid.InAttack() || _humanoid.InDodge()) return;
            Inventory inventory = _humanoid.GetInventory();
            for (int index = 0; index < _generatedItems.Count; index++)
            {
                ItemDrop.ItemData generated = _generatedItems[index];
                // Unequip before removing so a generated item is not left equipped once it leaves
                // the inventory.
                _humanoid.UnequipItem(generated, false);
                inventory.RemoveItem(generated);
            }
            _generatedItems.Clear();
            // Installed once so the rules class resolves aliases against prefabs actually loaded
            // in ObjectDB.
            if (GuildGuardEquipmentRules.ItemExists == null)
                GuildGuardEquipmentRules.ItemExists = id =>
                    ObjectDB.instance != null &&
                    ObjectDB.instance.GetItemPrefab(id) != null;
            string[] uniform = GuildGuardEquipmentRules.Uniform(
                _occupation, _requestedTier);
            for (int pieceIndex = 0; pieceIndex < uniform.Length; pieceIndex++)
            {
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(uniform[pieceIndex]) : null;
                ItemDrop drop = prefab != null
                    ? prefab.GetComponent<ItemDrop>() : null;
                // A missing prefab is logged and skipped; the remaining pieces are still handed
                // out.
                if (drop == null)
                {
                    UnityEngine.Debug.LogWarning(
                        "MT Guild guard uniform item is unavailable: " +
                        uniform[pieceIndex]);
                    continue;
                }
                if (HasPersonalEquipment(inventory,
                                         drop.m_itemData.m_shared.m_itemType))
                    continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // Stackable items such as arrows get min(100, max stack): a max of 50 gives 50, a
                // max of 200 gives 100; others get 1.
                item.m_stack = item.m_shared.m_maxStackSize > 1
                    ? Mathf.Min(100, item.m_shared.m_maxStackSize) : 1;
                item.m_durability = item.GetMaxDurability();
                // Only items that fit in the inventory are tracked and equipped.
                if (inventory.AddItem(item))
                {
                    _generatedItems.Add(item);
                    if (item.IsEquipable())
                        _humanoid.EquipItem(item, false);
                }
            }
            // Recorded even if pieces were skipped, so skipped pieces are not retried until the
            // tier changes.
            _appliedTier = _requestedTier;
        }

        private bool HasPersonalEquipment(
            Inventory inventory, ItemDrop.ItemData.ItemType type)
        {
            // True when any item of this type was not generated here, e.g. the guard's own shield
            // stops a generated shield from being added.
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int index = 0; index < items.Count; index++)
                if (items[index].m_shared.m_itemType == type &&
                    !_generatedItems.Contains(items[index])) return true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    internal static class GuildGuardDefaultEquipmentPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Returning true lets players and humanoids without this component receive their
            // normal default items.
            if (__instance == null || __instance.IsPlayer()) return true;
            GuildGuardEquipment equipment =
                __instance.GetComponent<GuildGuardEquipment>();
            if (equipment == null) return true;
            equipment.Initialize(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "SendGlobalKeys")]
    internal static class GuildGuardServerWorldProgressPatch
    {
        /// <summary>
        /// Server side: recompute after the global keys are sent.
        /// </summary>
        private static void Postfix() { GuildGuardEquipment.OnWorldKeysReceived(); }
    }

    [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
    internal static class GuildGuardClientWorldProgressPatch
    {
        /// <summary>
        /// Client side: recompute after global keys arrive.
        /// </summary>
        private static void Postfix() { GuildGuardEquipment.OnWorldKeysReceived(); }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
    internal static class GuildGuardDeferredEquipmentPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            // Retries a uniform change that ApplyRequestedUniform postponed earlier.
            if (__instance == null || __instance.IsPlayer()) return;
            GuildGuardEquipment equipment;
            if (GuildGuardEquipment.TryGet(__instance, out equipment))
                equipment.ApplyRequestedUniform();
        }
    }
}
