/*
 * Registers the mission board prefab once. It is cloned from the game's sign with the Sign
 * component removed, given the tablon_gremio model through GuildPieceModel and made usable by
 * GuildMissionBoard. GuildCampLocationRegistrar requires this prefab name, so this must succeed
 * before the camp location is registered.
 */
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Guild.Models;

namespace PRIRONOR.Guild.World
{
    internal static class GuildMissionBoardPrefabRegistrar
    {
        internal const string PrefabName = "MT_Guild_Mission_Board_v2";

        internal static bool Register(ManualLogSource logger)
        {
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return true;
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "sign");
            if (clone == null)
            {
                logger.LogWarning("Guild mission board could not be cloned from the vanilla sign prefab.");
                return false;
            }
            var sign = clone.GetComponent<Sign>();
            // Removed immediately, so the clone has no Sign before GuildMissionBoard is added.
            if (sign != null) Object.DestroyImmediate(sign);
            GuildPieceModel.Apply(clone, "tablon_gremio", true, logger, false);
            clone.AddComponent<GuildMissionBoard>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
            logger.LogInfo("Registered Guild mission board with its existing v2 identity.");
            return true;
        }
    }
}
