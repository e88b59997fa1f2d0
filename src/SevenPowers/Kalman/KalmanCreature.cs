/*
 * Registers the MT_Kalman creature with Jotunn. It clones Skeleton, or Draugr when Skeleton is
 * missing, and places it in the player faction. It gives the creature a human body when the
 * foundation's visual service is available, then sets health, speed and fixed gear. Hair and
 * colours are applied, and the gravity-blade, KalmanMaster and intent-binding components are
 * attached before the creature is handed to CreatureManager.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.HumanPower;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Kernel;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kalman
{
    internal static class KalmanCreature
    {
        internal const string PrefabName = "MT_Kalman";

        internal static void Register()
        {
            string donor = PrefabManager.Instance.GetPrefab("Skeleton") != null
                ? "Skeleton" : "Draugr";
            // If neither donor prefab exists, no Kalman creature is registered at all.
            if (PrefabManager.Instance.GetPrefab(donor) == null) return;
            var creature = new CustomCreature(PrefabName, donor, new CreatureConfig
            {
                Name = Tr.Token("kalman_name"),
                Faction = Character.Faction.Players,
                Group = "PotenciasMundiales"
            });
            GameObject prefab = creature.Prefab;
            if (MTFoundationPlugin.TryGetNpcHumanoidVisuals(out INpcHumanoidVisualService visuals))
                visuals.ApplyHumanBody(prefab);
            var human = prefab.GetComponent<Humanoid>();
            if (human != null)
            {
                human.m_name = Tr.Token("kalman_name");
                // The configured health is read once, here at registration.
                human.m_health = SevenPowersConfig.KalmanHealth;
                human.m_speed = 5.5f;
                human.m_runSpeed = 10.5f;
                human.m_boss = false;
                // The null helmet names leave the head slot empty.
                HumanPowerEquipment.Equip(human, "MT_EspadaReyDragon", "SwordBlackmetal",
                    "ArmorCarapaceChest", "ArmorPaddedCuirass", "ArmorCarapaceLegs",
                    "ArmorPaddedGreaves", null, null, "CapeFeather", "CapeWolf");
            }
            HumanPowerLook.Configure(prefab, "Hair13", "BeardNone", new Vector3(0.08f, 0.07f, 0.06f), new Vector3(0.97f, 0.92f, 0.88f));
            // Each component is added only when the cloned prefab lacks it, so none is duplicated.
            if (prefab.GetComponent<NpcGravityBlade>() == null)
                prefab.AddComponent<NpcGravityBlade>();
            if (prefab.GetComponent<KalmanMaster>() == null)
                prefab.AddComponent<KalmanMaster>();
            if (prefab.GetComponent<HumanPowerIntentBinding>() == null)
                prefab.AddComponent<HumanPowerIntentBinding>();
            CreatureManager.Instance.AddCreature(creature);
        }
    }
}
