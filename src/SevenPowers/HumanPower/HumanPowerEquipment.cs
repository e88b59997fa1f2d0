/*
 * Builds a fixed loadout for a humanoid creature from five slots: weapon, chest, legs, helmet and
 * cape. Each slot resolves a prefab by name through Jotunn's PrefabManager and falls back to a
 * second name when the first is missing. Equip puts the resolved prefabs in the default item list.
 * It clears the random armor, shield, set and item pools, so the creature spawns with exactly this
 * gear.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.SevenPowers.HumanPower
{
    internal static class HumanPowerEquipment
    {
        internal static void Equip(Humanoid human, string primaryWeapon, string fallbackWeapon, string chest, string fallbackChest, string legs, string fallbackLegs, string helmet, string fallbackHelmet, string cape, string fallbackCape)
        {
            if (human == null) return;
            var defaults = new List<GameObject>(5);
            GameObject weapon = GetPrefab(primaryWeapon, fallbackWeapon);
            if (weapon != null) defaults.Add(weapon);
            GameObject armor = GetPrefab(chest, fallbackChest);
            if (armor != null) defaults.Add(armor);
            GameObject leg = GetPrefab(legs, fallbackLegs);
            if (leg != null) defaults.Add(leg);
            GameObject head = GetPrefab(helmet, fallbackHelmet);
            if (head != null) defaults.Add(head);
            GameObject cloak = GetPrefab(cape, fallbackCape);
            if (cloak != null) defaults.Add(cloak);
            human.m_defaultItems = defaults.ToArray();
            // The resolved weapon is also the only random-weapon entry, or there is none when
            // neither weapon name resolved.
            human.m_randomWeapon = weapon != null ? new[] { weapon } : new GameObject[0];
            human.m_randomArmor = new GameObject[0];
            human.m_randomShield = new GameObject[0];
            human.m_randomSets = new Humanoid.ItemSet[0];
            human.m_randomItems = new Humanoid.RandomItem[0];
        }

        private static GameObject GetPrefab(string name, string fallback)
        {
            // An empty primary name skips the slot even if a fallback is given; KalmanCreature
            // passes null for the helmet this way.
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab
                : string.IsNullOrEmpty(fallback) ? null
                : PrefabManager.Instance.GetPrefab(fallback);
        }
    }
}
