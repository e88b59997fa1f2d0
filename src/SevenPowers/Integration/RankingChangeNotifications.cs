/*
 * Raises a parameterless Changed event through Harmony postfixes. It fires whenever the server
 * sends global keys (ZoneSystem.SendGlobalKeys) or a client receives them (RPC_GlobalKeys), so
 * subscribers can refresh after any global-key update.
 */
using System;
using HarmonyLib;

namespace PRIRONOR.SevenPowers.Integration
{
    internal static class RankingChangeNotifications
    {
        internal static event Action Changed;

        internal static void Notify() => Changed?.Invoke();
    }

    [HarmonyPatch(typeof(ZoneSystem), "SendGlobalKeys")]
    internal static class RankingServerKeysPatch
    {
        private static void Postfix() => RankingChangeNotifications.Notify();
    }

    [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
    internal static class RankingClientKeysPatch
    {
        private static void Postfix() => RankingChangeNotifications.Notify();
    }
}
