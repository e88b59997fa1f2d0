/*
 * Records which players were near a boss when it died. A Harmony prefix on Character.OnDeath runs
 * for any character with a defeat global key, and only the peer that owns its net view sends the
 * boss's key and death position over a routed RPC. Each receiving peer runs Mark, which stores a
 * presence marker for its local player within 50 units. A Game.Start postfix registers the handler
 * once per router instance. Without a router, the death is marked locally instead.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class GuildBossPresencePatch
    {
        private const string RpcName = "MT_Guild_BossPresence_v1";
        /// <summary>
        /// Compared by reference, so a new router instance gets registered and the same one is
        /// never registered twice.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;

        private static void Prefix(Character __instance)
        {
            if (__instance == null || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey)) return;
            var view = __instance.GetComponent<ZNetView>();
            // Only the owner proceeds, which gives one broadcast per death.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var deathPoint = __instance.transform.position;
            var router = ZRoutedRpc.instance;
            if (router == null) { Mark(__instance.m_defeatSetGlobalKey, deathPoint); return; }
            // 0L is ZRoutedRpc.Everybody, so every peer, including the sender, receives the call.
            router.InvokeRoutedRPC(0L, RpcName, __instance.m_defeatSetGlobalKey, deathPoint);
        }

        private static void Mark(string key, Vector3 point)
        {
            var player = Player.m_localPlayer;
            // Keys longer than 64 characters are dropped.
            if (player == null || player.m_customData == null || string.IsNullOrEmpty(key) || key.Length > 64) return;
            const float evidenceRadius = 50f;
            // Compares squared distances (50² = 2500) to avoid a square root.
            if ((player.transform.position - point).sqrMagnitude > evidenceRadius * evidenceRadius) return;
            // Uses the same prefix as GuildAscent.BossSeenPrefix, which SawBoss reads.
            try { player.m_customData["PRIRONOR.Guild.BossSeen." + key] = "1"; }
            catch (Exception ex) { Debug.LogWarning("PRIRONOR Guild could not record boss presence: " + ex.GetType().Name); }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        internal static class RpcRegistrationPatch
        {
            private static void Postfix()
            {
                var router = ZRoutedRpc.instance;
                if (router == null || ReferenceEquals(router, _registeredRouter)) return;
                router.Register<string, Vector3>(RpcName, (_, key, point) => Mark(key, point));
                _registeredRouter = router;
            }
        }
    }
}
