/*
 * Builds villager prefabs by cloning the vanilla Skeleton through Jotunn's CustomCreature,
 * overriding its Humanoid stats, MonsterAI settings and drops, and then adding it to
 * CreatureManager. The public Register checks once that the base prefab exists and then runs the
 * per-role overload for every VillagerRole value. Roles whose prefab name is already known to
 * PrefabManager are skipped, so repeated calls do not duplicate creatures. The foundation's human
 * body replaces the visual when available.
 */
using BepInEx.Logging;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Villages.Localization;
using UnityEngine;

namespace PRIRONOR.Villages.Villagers
{
    /// <summary>
    /// Registers one humanoid NPC prefab per villager role from the Skeleton
    /// base. Each role gets its own clothing and a VillagerBrain.
    /// </summary>
    internal static class VillagerPrefabRegistrar
    {
        internal static void Register(ManualLogSource logger)
        {
            if (PrefabManager.Instance.GetPrefab("Skeleton") == null)
            {
                logger.LogWarning("Could not register villagers: vanilla Skeleton prefab is unavailable.");
                return;
            }
            foreach (VillagerRole role in System.Enum.GetValues(typeof(VillagerRole)))
                Register(role, logger);
        }

        private static void Register(VillagerRole role, ManualLogSource logger)
        {
            var prefabName = VillagerRoutineRules.PrefabFor(role);
            if (PrefabManager.Instance.GetPrefab(prefabName) != null) return;

            // The same localization token is used for the creature config name and for
            // Humanoid.m_name.
            var name = Tr.Token("name_" + VillagerRoutineRules.RoleKey(role));
            var villager = new CustomCreature(prefabName, "Skeleton", new CreatureConfig
            {
                Name = name,
                Faction = Character.Faction.Players,
                Group = "MTVillagers",
            });

            var prefab = villager.Prefab;
            if (prefab == null)
            {
                logger.LogWarning("Could not create villager prefab " + prefabName + ".");
                return;
            }
            // A failure here only logs a warning; the prefab is still configured and registered.
            if (!MTFoundationPlugin.TryGetNpcHumanoidVisuals(out var visuals) ||
                !visuals.ApplyHumanBody(prefab))
            {
                logger.LogWarning("Foundation's human body is unavailable for " +
                                  prefabName + "; it keeps the base visual.");
            }

            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = name;
                humanoid.m_faction = Character.Faction.Players;
                humanoid.m_health = 60f;
                humanoid.m_speed = 2.5f;
                humanoid.m_runSpeed = 6.5f;
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";
                // Each role's gear comes from Clothes.
                humanoid.m_defaultItems = Clothes(role);
                // Every random equipment list is emptied, so the role clothing is the only
                // equipment set on the prefab.
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
            }

            var ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                ai.m_fleeRange = 20f;
                ai.m_fleeIfLowHealth = 1.01f;
                ai.m_circleTargetInterval = 0f;
            }
            var drops = prefab.GetComponent<CharacterDrop>();
            // Clearing the drop table means a killed villager leaves no loot.
            if (drops != null) drops.m_drops.Clear();

            (prefab.GetComponent<VillagerBrain>() ?? prefab.AddComponent<VillagerBrain>()).Role = role;
            CreatureManager.Instance.AddCreature(villager);
            logger.LogInfo("Registered villager prefab " + prefabName + ".");
        }

        /// <summary>
        /// Every role gets rags chest and legs, and Elder, Innkeeper and Woodcutter get one extra
        /// piece. Prefabs that are not found are skipped and the array is sized to the found count,
        /// so a Farmer with both rags found gets a length-2 array with no null slots.
        /// </summary>
        private static GameObject[] Clothes(VillagerRole role)
        {
            var chest = PrefabManager.Instance.GetPrefab("ArmorRagsChest");
            var legs = PrefabManager.Instance.GetPrefab("ArmorRagsLegs");
            var over = role == VillagerRole.Elder ? PrefabManager.Instance.GetPrefab("CapeDeerHide")
                : role == VillagerRole.Innkeeper ? PrefabManager.Instance.GetPrefab("CapeLinen")
                : role == VillagerRole.Woodcutter ? PrefabManager.Instance.GetPrefab("HelmetLeather")
                : null;
            var result = new GameObject[(chest != null ? 1 : 0) + (legs != null ? 1 : 0) + (over != null ? 1 : 0)];
            var i = 0;
            if (chest != null) result[i++] = chest;
            if (legs != null) result[i++] = legs;
            // This is the last slot, so the index is not advanced.
            if (over != null) result[i] = over;
            return result;
        }
    }
}
