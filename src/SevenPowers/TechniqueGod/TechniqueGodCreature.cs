/*
 * Registers the technique god as a player-faction humanoid creature built on the Skeleton prefab,
 * or on Draugr when Skeleton is absent. It follows the same sequence as the sword god: clone,
 * optional human body visuals, stats and equipment, hair and skin look, then TechniqueGodMaster
 * and HumanPowerIntentBinding. The creature manager receives it last. Nothing is registered when
 * neither base prefab can be found.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.SevenPowers.HumanPower;
using UnityEngine;

namespace PRIRONOR.SevenPowers.TechniqueGod
{
    internal static class TechniqueGodCreature
    {
        internal const string PrefabName = "MT_TechniqueGod";
        internal static void Register()
        {
            string baseCreature = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            if (PrefabManager.Instance.GetPrefab(baseCreature) == null) return;
            var custom = new CustomCreature(PrefabName, baseCreature, new CreatureConfig
            {
                Name = Localization.Tr.Token("technique_god_name"),
                Faction = Character.Faction.Players,
                Group = "PotenciasMundiales"
            });
            var gameObject = custom.Prefab;
            PRIRONOR.Foundation.Public.Npc.INpcHumanoidVisualService visuals;
            // The human body is applied only when the foundation plugin offers the visual service;
            // otherwise the clone keeps the base body.
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcHumanoidVisuals(out visuals)) visuals.ApplyHumanBody(gameObject);
            var humanoid = gameObject.GetComponent<Humanoid>();
            // Stats and equipment need the Humanoid; when it is missing they are skipped, while
            // the look and the components are still applied.
            if (humanoid != null)
            {
                humanoid.m_name = Localization.Tr.Token("technique_god_name");
                humanoid.m_health = Kernel.SevenPowersConfig.TechniqueGodHealth;
                humanoid.m_speed = 6f; humanoid.m_runSpeed = 12f; humanoid.m_boss = false;
                HumanPowerEquipment.Equip(humanoid, "MT_EspadaDiosDragon", "SwordNiedhogg", "ArmorFlametalChest", "ArmorCarapaceChest",
                    "ArmorFlametalLegs", "ArmorCarapaceLegs", null, null, "CapeAsh", "CapeFeather");
            }
            HumanPowerLook.Configure(gameObject, "Hair5", "BeardNone",
                hairColor: new Vector3(0.05f, 0.55f, 0.28f), skinColor: new Vector3(0.97f, 0.92f, 0.88f));
            if (gameObject.GetComponent<TechniqueGodMaster>() == null) gameObject.AddComponent<TechniqueGodMaster>();
            if (gameObject.GetComponent<HumanPowerIntentBinding>() == null) gameObject.AddComponent<HumanPowerIntentBinding>();
            // Registration comes last so the creature manager receives the prefab with every
            // component already attached.
            CreatureManager.Instance.AddCreature(custom);
        }
    }
}
