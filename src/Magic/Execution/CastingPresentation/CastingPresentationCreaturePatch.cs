/*
 * After every Character's Start, gives non-player humanoids whose prefab name begins with one of a
 * fixed set of stems a CastingPresentationView through CastingPresentationView.For. Players and
 * characters that are not humanoids are skipped.
 */
using HarmonyLib;
using System;

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    [HarmonyPatch(typeof(Character), "Start")]
    internal static class CastingPresentationCreaturePatch
    {
        private static void Postfix(Character __instance)
        {
            Humanoid humanoid = __instance as Humanoid;
            if (humanoid == null || humanoid is Player)
            {
                return;
            }

            string prefab = Utils.GetPrefabName(humanoid.gameObject);
            // The match is a case-insensitive prefix test, so any prefab name that continues after
            // one of these stems also matches.
            if (prefab.StartsWith("Greydwarf_Shaman", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Greydwarf_Elite", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("GoblinShaman", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Fenring_Cultist", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Surtling", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Hatchling", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("StoneGolem", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Charred_Mage", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Charred_Warlock", StringComparison.OrdinalIgnoreCase))
            {
                CastingPresentationView.For(humanoid);
            }
        }
    }
}
