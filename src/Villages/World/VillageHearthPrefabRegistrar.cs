/*
 * Registers two Jotunn prefabs by cloning vanilla ones: the hearth, which carries the
 * VillageHearth and VillageFarm behaviours, and the alarm bell. Each registration first looks up
 * its prefab name, so repeated calls return true without cloning again; false means the vanilla
 * source could not be cloned.
 */
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    // Registers the hearth anchor, cloned from vanilla fire_pit, and the alarm bell piece.
    internal static class VillageHearthPrefabRegistrar
    {
        internal static bool Register(ManualLogSource logger)
        {
            // When the hearth is already registered, this returns before RegisterAlarmBell is
            // reached.
            if (PrefabManager.Instance.GetPrefab("MT_Village_Hearth_v2") != null)
            {
                return true;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("MT_Village_Hearth_v2", "fire_pit");
            if (prefab == null)
            {
                logger.LogWarning("Village hearth could not be cloned from vanilla fire_pit.");
                return false;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // Marked non-removable, so players cannot take the hearth down as a piece.
                piece.m_canBeRemoved = false;
            }

            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                // Infinite fuel, so the hearth fire never needs feeding.
                fireplace.m_infiniteFuel = true;
            }

            // Both behaviours sit on every hearth instance, so the farm always shares the hearth's
            // ZNetView and ZDO.
            prefab.AddComponent<VillageHearth>();
            prefab.AddComponent<VillageFarm>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            logger.LogInfo("Registered village hearth anchor.");
            // Runs only after a fresh hearth registration, and its result does not change this
            // method's return value.
            RegisterAlarmBell(logger);
            return true;
        }

        internal static bool RegisterAlarmBell(ManualLogSource logger)
        {
            if (PrefabManager.Instance.GetPrefab("MT_Village_AlarmBell") != null)
            {
                return true;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("MT_Village_AlarmBell", "piece_groundtorch_wood");
            if (prefab == null)
            {
                logger.LogWarning("Village alarm bell could not be cloned from piece_groundtorch_wood.");
                return false;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_canBeRemoved = false;
            }

            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                // With the Fireplace and Light removed, the clone neither burns fuel nor lights
                // its surroundings.
                Object.Destroy(fireplace);
            }

            Light light = prefab.GetComponentInChildren<Light>();
            if (light != null)
            {
                Object.Destroy(light);
            }

            prefab.AddComponent<VillageAlarmBellPiece>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            logger.LogInfo("Registered village alarm bell piece.");
            return true;
        }
    }
}
