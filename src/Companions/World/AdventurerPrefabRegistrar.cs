/*
 * Registers the adventurer creature once by cloning the Skeleton prefab through Jotunn, then
 * reshapes the clone into a player-faction human NPC. It returns early if the prefab already
 * exists or Skeleton is missing. Foundation's human body is applied when that service is
 * available. The skeleton's stats, gear tables and drops are replaced, and its AI is tuned. The
 * backpack, companion runtime, interaction and mission-group components are reused or attached
 * before CreatureManager receives the creature.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Companions.UI;
using PRIRONOR.Companions.Localization;
using UnityEngine;

namespace PRIRONOR.Companions.World
{
    internal static class AdventurerPrefabRegistrar
    {
        /// <summary>
        /// Prefab name that AdventurerRestSpawner also looks up when spawning camps.
        /// </summary>
        internal const string PrefabId = "MT_Aventurero";

        internal static void Register(ManualLogSource logger)
        {
            // A second call finds the prefab already registered and does nothing.
            if (PrefabManager.Instance.GetPrefab(PrefabId) != null) return;
            if (PrefabManager.Instance.GetPrefab("Skeleton") == null)
            {
                logger.LogWarning("Could not register adventurers: vanilla Skeleton prefab is unavailable.");
                return;
            }

            // The same localized name goes to both the creature config and the Humanoid.
            string name = Tr.Token("adventurer_name");
            CustomCreature creature = new CustomCreature(PrefabId, "Skeleton", new CreatureConfig
            {
                Name = name,
                Faction = Character.Faction.Players,
                Group = "MTCompanions"
            });
            GameObject prefab = creature.Prefab;
            if (prefab == null)
            {
                logger.LogWarning("Could not create adventurer prefab " + PrefabId + ".");
                return;
            }
            // A failed body swap is only logged; the adventurer still registers with the skeleton
            // look.
            if (!MTFoundationPlugin.TryGetNpcHumanoidVisuals(out PRIRONOR.Foundation.Public.Npc.INpcHumanoidVisualService visuals) || !visuals.ApplyHumanBody(prefab))
                logger.LogWarning("Foundation's human body is unavailable for " + PrefabId + "; it keeps the base visual.");

            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = name;
                humanoid.m_faction = Character.Faction.Players;
                humanoid.m_health = 500f;
                humanoid.m_speed = 5f;
                humanoid.m_runSpeed = 9f;
                humanoid.m_boss = false;
                humanoid.m_bossEvent = string.Empty;
                // Empty arrays replace the skeleton's gear tables so no inherited items spawn; the
                // backpack's AutoEquipment is enabled below.
                humanoid.m_defaultItems = new GameObject[0];
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
            }

            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_viewRange = 30f;
                ai.m_hearRange = 25f;
                ai.m_attackPlayerObjects = false;
                // A player's aim must not lock enemies onto the adventurer and keep
                // them circling far outside its leash.
                ai.m_circleTargetInterval = 0f;
                ai.m_circleTargetDuration = 0f;
                // A zero threshold keeps it from fleeing at low health.
                ai.m_fleeIfLowHealth = 0f;
            }
            CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
            // Removes the loot inherited from the skeleton.
            if (characterDrop != null) characterDrop.m_drops.Clear();

            // GetComponent ?? AddComponent reuses a component already on the clone rather than
            // adding a second one.
            CompanionBackpack backpack = prefab.GetComponent<CompanionBackpack>() ?? prefab.AddComponent<CompanionBackpack>();
            backpack.StartingGold = 30;
            backpack.AutoEquipment = true;
            CompanionNpc runtime = prefab.GetComponent<CompanionNpc>() ?? prefab.AddComponent<CompanionNpc>();
            runtime.Job = CompanionJob.Adventurer;
            runtime.IsAdventurer = true;
            runtime.Mercenary = true;
            runtime.BaseStage = 3;
            runtime.Leash = 25f;
            runtime.AnchorRadius = 20f;
            if (prefab.GetComponent<CompanionInteraction>() == null) prefab.AddComponent<CompanionInteraction>();
            // Every adventurer carries AdventurerMissionGroup; it does nothing until a group
            // number is set on its ZDO.
            if (prefab.GetComponent<AdventurerMissionGroup>() == null) prefab.AddComponent<AdventurerMissionGroup>();
            CreatureManager.Instance.AddCreature(creature);
            logger.LogInfo("Registered adventurer prefab " + PrefabId + ".");
        }
    }
}
