/*
 * While Alt is held and the local player is unarmed or holds a sword, the mouse wheel cycles
 * through the swords in the inventory instead of zooming. A Harmony postfix on Player.Update calls
 * Tick every frame. A postfix on ZInput.GetMouseScrollWheel returns zero whenever ConsumesScroll
 * is true, so the camera zoom sees no scroll. Tick reads Unity's raw mouseScrollDelta rather than
 * ZInput, so that zeroing does not hide the wheel from it. The claim is registered with
 * MouseWheelClaims at priority 50, and a claim above 50 takes the wheel back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Input;
using UnityEngine;

namespace PRIRONOR.Weapons.Sword
{
    internal static class SwordScrollEquip
    {
        // While Alt is held with a sword drawn, the wheel is claimed by the sword.
        private static readonly IDisposable Claim =
            MouseWheelClaims.Register(50, Eligible);

        /// <summary>
        /// Scratch list reused and rebuilt on every scroll, so Tick does not allocate a new list
        /// each time.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Swords =
            new List<ItemDrop.ItemData>(8);
        /// <summary>
        /// Time.time before which Tick ignores the wheel. It is set 0.15 s ahead after each swap.
        /// </summary>
        private static float _next;

        // Alt with the sword drawn diverts the whole wheel (zoom included)
        // unless a higher claim holds it.
        internal static bool ConsumesScroll => Eligible() && !MouseWheelClaims.IsClaimedAbove(50);

        private static bool Eligible()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsOwner() || (player.IsDead() || player.IsTeleporting() || player.InPlaceMode()))
            {
                return false;
            }
            if (!UnityEngine.Input.GetKey(KeyCode.LeftAlt) && !UnityEngine.Input.GetKey(KeyCode.RightAlt))
            {
                return false;
            }
            if (InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() ||
                Chat.instance != null && Chat.instance.HasFocus() || TextInput.IsVisible())
            {
                return false;
            }
            // Magic weapons are left alone.
            if (Magical(player.GetCurrentWeapon()))
            {
                return false;
            }
            // Otherwise only while unarmed or with a sword drawn.
            ItemDrop.ItemData current = player.GetCurrentWeapon();
            // With no weapon, or only the unarmed weapon, this returns true. Otherwise the weapon
            // must use the Swords skill: an axe gives false.
            return current != null && current != player.m_unarmedWeapon?.m_itemData
                ? current.m_shared.m_skillType == Skills.SkillType.Swords
                : true;
        }

        private static bool Magical(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (item.m_shared.m_skillType == Skills.SkillType.ElementalMagic || item.m_shared.m_skillType == Skills.SkillType.BloodMagic);
        }

        internal static void Tick(Player player)
        {
            // The checks run before the wheel is read, so a closed menu or a released Alt costs
            // nothing.
            if (player != Player.m_localPlayer || !ConsumesScroll || Time.time < _next)
            {
                return;
            }
            float delta = UnityEngine.Input.mouseScrollDelta.y;
            // A swap is refused during an attack or a stagger. _next is not advanced, so the next
            // frame checks again.
            if (delta == 0f || player.InAttack() || player.IsStaggering())
            {
                return;
            }

            // Deterministic, UI-independent order: inventory grid (row, column).
            Swords.Clear();
            // Every equipable sword in the inventory counts, equipped or not.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Swords && item.IsEquipable())
                {
                    Swords.Add(item);
                }
            }
            if (Swords.Count == 0)
            {
                return;
            }
            Swords.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
                : a.m_gridPos.x.CompareTo(b.m_gridPos.x));

            // Stays -1 when no listed sword is equipped, for example while unarmed.
            int current = -1;
            for (int i = 0; i < Swords.Count; i++)
            {
                if (player.IsItemEquiped(Swords[i]))
                {
                    current = i;
                    break;
                }
            }

            // Scroll up selects the previous sword, scroll down the next one.
            int step = delta > 0f ? -1 : 1;
            // With 3 swords and the first equipped, scrolling up gives ((0 − 1) % 3 + 3) % 3 = 2,
            // which wraps to the last sword. With no sword equipped, scrolling down picks the
            // first sword and scrolling up picks the last.
            int target = current < 0 ? (step > 0 ? 0 : Swords.Count - 1) : ((current + step) % Swords.Count + Swords.Count) % Swords.Count;
            // This happens only when the one sword in the list is already equipped. Nothing is
            // equipped and the throttle is not set.
            if (target == current)
            {
                return;
            }
            _next = Time.time + 0.15f;
            player.EquipItem(Swords[target]);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class SwordScrollEquipTickPatch
    {
        private static void Postfix(Player __instance)
        {
            // Runs for every Player instance; Tick ignores all but the local player.
            SwordScrollEquip.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class SwordScrollZoomPatch
    {
        private static void Postfix(ref float __result)
        {
            // Only a nonzero wheel value is zeroed.
            if (__result != 0f && SwordScrollEquip.ConsumesScroll)
            {
                __result = 0f;
            }
        }
    }
}
