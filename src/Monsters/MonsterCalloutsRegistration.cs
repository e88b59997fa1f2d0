/*
 * Registers the callout RPC in a Harmony postfix that runs after every ZNet Awake.
 */
using Jotunn.Managers;
using HarmonyLib;

namespace PRIRONOR.Monsters
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class MonsterCalloutsRegistration
    {
        private static void Postfix()
        {
            MonsterCallouts.Register();
        }
    }
}
