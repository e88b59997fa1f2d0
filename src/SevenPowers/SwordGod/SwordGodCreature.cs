/*
 * Registers a player-faction humanoid creature cloned from the Skeleton prefab, or from Draugr
 * when Skeleton is absent. It then dresses the clone, sets its hair and skin look and attaches its
 * behaviour components before handing it to the creature manager. Register must run once the base
 * prefabs can be looked up. If neither base exists it returns without registering anything.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.SevenPowers.HumanPower;
using UnityEngine;

namespace PRIRONOR.SevenPowers.SwordGod
{
    internal static class SwordGodCreature
    {
        internal const string PrefabName = "MT_SwordGod";
        internal static void Register()
        {
            string baseCreature = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            // Draugr is only checked here when Skeleton was missing, so a null result means
            // neither base prefab exists.
            if (PrefabManager.Instance.GetPrefab(baseCreature) == null) return;
            var custom = new CustomCreature(PrefabName, baseCreature, new CreatureConfig
            {
                Name = Localization.Tr.Token("sword_god_name"),
                Faction = Character.Faction.Players,
                Group = "PotenciasMundiales"
            });
            var gameObject = custom.Prefab;
            PRIRONOR.Foundation.Public.Npc.INpcHumanoidVisualService visuals;
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcHumanoidVisuals(out visuals)) visuals.ApplyHumanBody(gameObject);
            var humanoid = gameObject.GetComponent<Humanoid>();
            // Without a Humanoid the name, health, speeds and equipment are skipped, but the look,
            // the components and the registration below still go ahead.
            if (humanoid != null)
            {
                humanoid.m_name = Localization.Tr.Token("sword_god_name");
                humanoid.m_health = Kernel.SevenPowersConfig.SwordGodHealth;
                humanoid.m_speed = 6.2f; humanoid.m_runSpeed = 12.5f; humanoid.m_boss = false;
                HumanPowerEquipment.Equip(humanoid, "MT_EspadaDorada", "SwordMistwalker", "ArmorAshlandsMediumChest", "ArmorCarapaceChest",
                    "ArmorAshlandsMediumlegs", "ArmorCarapaceLegs", null, null, "CapeAsh", "CapeFeather");
            }
            HumanPowerLook.Configure(gameObject, "Hair10", "Beard3",
                hairColor: new Vector3(0.38f, 0.3f, 0.24f), skinColor: new Vector3(0.95f, 0.88f, 0.8f));
            // The guards stop the cloned prefab from carrying two copies of a component the base
            // may already have.
            if (gameObject.GetComponent<SwordGodMaster>() == null) gameObject.AddComponent<SwordGodMaster>();
            if (gameObject.GetComponent<HumanPowerIntentBinding>() == null) gameObject.AddComponent<HumanPowerIntentBinding>();
            CreatureManager.Instance.AddCreature(custom);
        }
    }
}
