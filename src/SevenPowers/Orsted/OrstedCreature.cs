/*
 * Builds the Orsted creature from the Skeleton prefab, or Draugr when Skeleton is missing, and
 * registers it with the creature manager; nothing is registered when neither base exists. It tries
 * to apply a human body through the foundation's visual service, then sets name, health, speeds
 * and non-boss flags on the Humanoid, clears its random gear and gives it the first sword found
 * plus the feather cape when present. It stops the AI attacking player objects, adds the own model
 * only when body and skin both applied, and adds the cape, gate, brain and intent components once
 * each.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Orsted.Visual;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Registra al Orsted de los Siete Poderes Mundiales como criatura sobre la base
    /// Skeleton (o Draugr si falta): cuerpo humano, espada, capa y sus componentes propios.
    /// </summary>
    public static class OrstedCreature
    {
        public const string PrefabName = "MT_Orsted";

        /// <summary>
        /// Tried in this order; the first prefab found becomes his sword.
        /// </summary>
        private static readonly string[] Swords =
        {
            "SwordMistwalker", "SwordSilver", "SwordBlackmetal"
        };

        public static void Register()
        {
            var basePrefab = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return;

            var config = new CreatureConfig
            {
                Name = Tr.Token("orsted_name"),
                Faction = Character.Faction.Boss,
                Group = "PotenciasMundiales"
            };

            var creature = new CustomCreature(PrefabName, basePrefab, config);
            var prefab = creature.Prefab;

            // The aspect is applied before the statistics below but does not depend on
            // them, so the ordering is free.
            bool bodyApplied;
            PRIRONOR.Foundation.Public.Npc.INpcHumanoidVisualService bodyService;
            bodyApplied = PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcHumanoidVisuals(out bodyService) && bodyService.ApplyHumanBody(prefab);
            if (!bodyApplied)
                Debug.LogError("[PRIRONOR.SevenPowers] Orsted: the human body could not be prepared; he keeps the base body.");

            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = Tr.Token("orsted_name");
                humanoid.m_health = SevenPowersConfig.OrstedHealth;
                humanoid.m_speed = 6f;
                humanoid.m_runSpeed = 12f;
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";

                // Empties every random-gear array, so none of the base creature's random equipment
                // is carried over.
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
                humanoid.m_randomWeapon = new GameObject[0];

                GameObject sword = null;
                for (var i = 0; i < Swords.Length && sword == null; i++)
                    sword = PrefabManager.Instance.GetPrefab(Swords[i]);
                var capePrefab = PrefabManager.Instance.GetPrefab(OrstedCape.CapePrefab);
                // When no sword prefab is found, m_defaultItems keeps whatever the base creature
                // had and the cape is not added here either.
                if (sword != null)
                    humanoid.m_defaultItems = capePrefab != null ? new[] { sword, capePrefab } : new[] { sword };
            }

            // He does not attack player buildings.
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
                ai.m_attackPlayerObjects = false;

            // The own-model component needs both the human body and the skin to have applied;
            // otherwise he keeps whichever body he already has.
            if (bodyApplied && OrstedSkin.Apply(prefab) && prefab.GetComponent<OrstedOwnModel>() == null)
                prefab.AddComponent<OrstedOwnModel>();
            if (prefab.GetComponent<OrstedCape>() == null) prefab.AddComponent<OrstedCape>();
            if (prefab.GetComponent<DragonGate>() == null) prefab.AddComponent<DragonGate>();
            if (prefab.GetComponent<OrstedBrain>() == null) prefab.AddComponent<OrstedBrain>();
            if (prefab.GetComponent<OrstedIntentBinding>() == null)
                prefab.AddComponent<OrstedIntentBinding>();

            CreatureManager.Instance.AddCreature(creature);
        }
    }
}
