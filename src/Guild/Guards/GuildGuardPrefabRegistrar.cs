/*
 * Registers four friendly guard creatures with Jotunn, each cloned from the vanilla Skeleton:
 * infantry, archer, captain and the guild master. Create builds and registers the clone. It
 * applies the Foundation human body when that service exists, sets the localized name and adds the
 * interaction component. Each Register method then sets health and speeds, tunes MonsterAI, and
 * binds a combat role and an equipment occupation. The master also gets GuildMasterBehaviour. If
 * the Skeleton prefab is missing, nothing is registered, and a failed Create skips only that one
 * creature.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Guards {
    internal static class GuildGuardPrefabRegistrar {
        internal static void Register(ManualLogSource logger) {
            // If the vanilla Skeleton cannot be found, no guard is registered at all.
            GameObject skeleton = PrefabManager.Instance.GetPrefab("Skeleton");
            if (skeleton == null) {
                logger.LogWarning("Could not register Guild guards: vanilla Skeleton prefab is unavailable.");
                return;
            }
            // Each registration checks its own result, so one failed creature does not stop the
            // others.
            RegisterInfantry(skeleton, logger);
            RegisterArcher(skeleton, logger);
            RegisterCaptain(skeleton, logger);
            RegisterMaster(skeleton, logger);
        }

        private static void RegisterInfantry(GameObject skeleton, ManualLogSource logger) {
            GameObject prefab = Create("MT_Guild_Guard_Infantry", "guild_guard_infantry", skeleton, logger);
            if (prefab == null) return;
            // Stats are set only when the clone carries a Humanoid. Health ranges from 380 for the
            // archer to 1200 for the master.
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h != null) {
                h.m_health = 480f;
                h.m_speed = 5.2f;
                h.m_runSpeed = 9.5f;
                h.m_faction = Character.Faction.Players;    // Friendly
            }
            ConfigureCombatAI(prefab);
            AttachBrain(prefab, NpcCombatantRole.Melee);
            AttachEquipment(prefab, GuildGuardOccupation.Infantry);
        }

        private static void RegisterArcher(GameObject skeleton, ManualLogSource logger) {
            GameObject prefab = Create("MT_Guild_Guard_Archer", "guild_guard_archer", skeleton, logger);
            if (prefab == null) return;
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h != null) {
                h.m_health = 380f;
                h.m_speed = 5.2f;
                h.m_runSpeed = 10.0f;
                h.m_faction = Character.Faction.Players;    // Friendly
            }
            ConfigureCombatAI(prefab);
            // The archer is the only guard bound to the ranged role; the others are melee.
            AttachBrain(prefab, NpcCombatantRole.Ranged);
            AttachEquipment(prefab, GuildGuardOccupation.Archer);
        }

        private static void RegisterCaptain(GameObject skeleton, ManualLogSource logger) {
            GameObject prefab = Create("MT_Guild_Guard_Captain", "guild_guard_captain", skeleton, logger);
            if (prefab == null) return;
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h != null) {
                h.m_health = 680f;
                h.m_speed = 5.5f;
                h.m_runSpeed = 10.5f;
                h.m_faction = Character.Faction.Players;    // Friendly
            }
            ConfigureCombatAI(prefab);
            AttachBrain(prefab, NpcCombatantRole.Melee);
            AttachEquipment(prefab, GuildGuardOccupation.Captain);
        }

        private static void RegisterMaster(GameObject skeleton, ManualLogSource logger) {
            GameObject prefab = Create("MT_Guild_Master", "guild_master", skeleton, logger);
            if (prefab == null) return;
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h != null) {
                h.m_health = 1200f;
                h.m_speed = 5.8f;
                h.m_runSpeed = 11.0f;
                h.m_faction = Character.Faction.Players;    // Friendly
            }
            ConfigureCombatAI(prefab);
            AttachBrain(prefab, NpcCombatantRole.Melee);
            AttachEquipment(prefab, GuildGuardOccupation.Master);
            // Add the swordsman mastery behavior 
            if (prefab.GetComponent<GuildMasterBehaviour>() == null) {
                prefab.AddComponent<GuildMasterBehaviour>();
            }
        }

        private static GameObject Create(string prefabId, string nameKey, GameObject skeleton,
            ManualLogSource logger) {
            // Every guard shares the Players faction and the MTGuildGuards group, and the display
            // name comes from the same localization token used for m_name below.
            Jotunn.Configs.CreatureConfig config = new Jotunn.Configs.CreatureConfig {
                Name = PRIRONOR.Guild.Localization.Tr.Token(nameKey),
                Faction = Character.Faction.Players,    // Always friendly to the player
                Group = "MTGuildGuards"
            };
            // The clone is made by Jotunn from the vanilla prefab named "Skeleton".
            Jotunn.Entities.CustomCreature creature = new Jotunn.Entities.CustomCreature(prefabId, "Skeleton", config);
            GameObject prefab = creature.Prefab;
            if (prefab == null) {
                logger.LogWarning("Could not create Guild guard prefab " + prefabId + ".");
                return null;
            }
            // Reuse the validated Foundation humanoid rig. A failed custom visual
            // leaves the skeleton body intact instead of risking its game model.
            INpcHumanoidVisualService visuals;
            if (MTFoundationPlugin.TryGetNpcHumanoidVisuals(out visuals)) {
                if (!visuals.ApplyHumanBody(prefab)) logger.LogWarning("Could not apply the player body to " + prefabId + "; its existing Skeleton visual remains.");
            } else {
                logger.LogWarning("Foundation's NPC humanoid visual service is unavailable; Guild guard keeps the vanilla Skeleton visual.");
            }
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h != null) h.m_name = PRIRONOR.Guild.Localization.Tr.Token(nameKey);
            // The interaction component is added only if it is missing, so the prefab holds one
            // copy.
            if (prefab.GetComponent<GuildGuardInteraction>() == null)
                prefab.AddComponent<GuildGuardInteraction>();
            // The creature is handed to CreatureManager after its visual, name and interaction are
            // set up.
            CreatureManager.Instance.AddCreature(creature);
            logger.LogInfo("Registered Guild guard prefab " + prefabId + ".");
            return prefab;
        }

        private static void ConfigureCombatAI(GameObject prefab) {
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai == null) return;
            ai.m_viewRange = 30f;    // Higher sight
            ai.m_hearRange = 25f;    // Alert hearing
            // m_attackPlayerObjects is false, so guards do not attack objects players have built.
            ai.m_attackPlayerObjects = false;
            ai.m_maxChaseDistance = 28f;    // Extended chase range
            // Zero interval and duration turn off MonsterAI's circling around a target.
            ai.m_circleTargetInterval = 0f;
            ai.m_circleTargetDuration = 0f;
        }

        private static void AttachBrain(GameObject prefab, NpcCombatantRole role) {
            GuildGuardIntentBinding binding = prefab.GetComponent<GuildGuardIntentBinding>();
            // Gets or adds a single binding; calling again only overwrites its role.
            // AttachEquipment below works the same way for the occupation.
            if (binding == null) binding = prefab.AddComponent<GuildGuardIntentBinding>();
            binding.Role = role;
        }

        private static void AttachEquipment(GameObject prefab, GuildGuardOccupation occupation) {
            GuildGuardEquipment equipment = prefab.GetComponent<GuildGuardEquipment>();
            if (equipment == null) equipment = prefab.AddComponent<GuildGuardEquipment>();
            equipment.Occupation = occupation;
        }
    }
}
