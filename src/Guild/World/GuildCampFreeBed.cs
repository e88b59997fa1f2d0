/*
 * Lets the local player sleep in creator-less guild tents. IsFree picks out such tents by prefab
 * hash and a zero creator. Two Harmony prefixes then replace Bed's hover text and Interact for
 * those tents, and every other bed runs the original methods.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Guild.World;

/// <summary>Guild tents can be slept in by anyone without claiming ownership.</summary>
internal static class GuildCampFreeBed
{
    static readonly int TentHash = "MT_Gremio_carpa".GetStableHashCode();
    /// <summary>
    /// Bed's private enemy check, found by reflection. If it is not found, the check is skipped.
    /// </summary>
    static readonly MethodInfo CheckEnemies = AccessTools.Method(typeof(Bed), "CheckEnemies");
    public static bool IsFree(Bed bed)
    {
        var view = bed != null ? bed.GetComponent<ZNetView>() : null;
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && zdo.GetPrefab() == TentHash && zdo.GetLong(ZDOVars.s_creator) == 0L;
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    private static class HoverPatch
    {
        /// <summary>
        /// Skips the original and shows the piece name, or the generic bed name when there is no
        /// Piece, followed by a sleep prompt.
        /// </summary>
        private static bool Prefix(Bed __instance, ref string __result)
        {
            if (!IsFree(__instance)) return true;
            var piece = __instance.GetComponent<Piece>();
            var name = piece != null ? piece.m_name : "$piece_bed";
            __result = global::Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
            return false;
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    private static class InteractPatch
    {
        /// <summary>
        /// Skips the original and reports false for free tents. Only a first, non-repeated use by
        /// the local player goes on. It must be sleep time and the enemy check must pass. The
        /// player is then attached to the spawn point, or to the bed's transform if there is none,
        /// raised 0.5.
        /// </summary>
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            if (!IsFree(__instance)) return true;
            __result = false;
            if (!(human is Player player) || repeat || player != Player.m_localPlayer) return false;
            if (!EnvMan.CanSleep()) { human.Message(MessageHud.MessageType.Center, "$msg_cantsleep"); return false; }
            if (CheckEnemies != null && !(bool)CheckEnemies.Invoke(__instance, new object[] { player })) return false;
            var spawn = __instance.m_spawnPoint != null ? __instance.m_spawnPoint : __instance.transform;
            human.AttachStart(spawn, __instance.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
            return false;
        }
    }
}
