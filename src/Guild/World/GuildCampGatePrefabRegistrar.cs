/*
 * Registers a non-removable gate prefab once. It is cloned from the game's wood_gate, has its Door
 * removed and gets the open archway built into the clone. The GuildCampGate component added last
 * repeats that setup on every spawned instance.
 */
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    internal static class GuildCampGatePrefabRegistrar
    {
        internal const string PrefabName = "MT_Guild_Camp_Gate_v2";

        internal static bool Register(ManualLogSource logger)
        {
            // Returns success when the prefab already exists, so a second call adds nothing.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return true;
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "wood_gate");
            if (clone == null)
            {
                logger.LogWarning("Guild camp gate could not be cloned from vanilla wood_gate.");
                return false;
            }
            var door = clone.GetComponent<Door>();
            // Destroyed immediately rather than at frame end, so the archway pass that follows
            // finds no Door.
            if (door != null) Object.DestroyImmediate(door);
            var piece = clone.GetComponent<Piece>();
            if (piece != null) piece.m_canBeRemoved = false;
            GuildCampGate.ConfigureAsOpenArchway(clone, PrefabManager.Instance.GetPrefab("wood_pole2"),PrefabManager.Instance.GetPrefab("wood_beam"));
            clone.AddComponent<GuildCampGate>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
            logger.LogInfo("Registered Guild camp open timber archway for unobstructed player and guard access.");
            return true;
        }
    }
}
