/*
 * Adds a FireSnowTerrain component to each terrain modifier object as it awakes, unless the object
 * already has one.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(TerrainComp), "Awake")]
    internal static class FireSnowTerrainPatch
    {
        private static void Postfix(TerrainComp __instance)
        {
            if (__instance.GetComponent<FireSnowTerrain>() == null)
                __instance.gameObject.AddComponent<FireSnowTerrain>();
        }
    }
}
