using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Patches
{
    // Un Touki despierto tala y pica mejor. Desde el nivel 4 el daño físico de un
    // golpe del jugador cuenta también como tala y pico, con un grado de herramienta
    // que sube con el nivel; con el Manto activo el daño a objetos crece aún más.
    [HarmonyPatch]
    internal static class ToukiObjectDamagePatch
    {
        internal const float ChopBase = 0.4f;
        internal const float ChopPerLevel = 0.06f;
        internal const float MantleObjectBonusPerLevel = 0.05f;
        internal const int SuperStrengthLevel = 4;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // A type without Damage(HitData) is skipped rather than failing the patch.
            foreach (var type in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
            {
                var method = AccessTools.Method(type, "Damage", new[] { typeof(HitData) });
                if (method != null) yield return method;
            }
        }

        private static void Prefix(HitData hit)
        {
            var player = Player.m_localPlayer;
            if (player == null || hit == null || hit.GetAttacker() != player || !ToukiState.HasTouki) return;

            var level = Mathf.Max(0, ToukiState.CombatLevel);
            if (level < SuperStrengthLevel) return;

            // All physical damage counts here, not only blunt.
            var blunt = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (blunt > 0f)
            {
                // Example: at level 4 the factor is 0.4 + 0.24 = 0.64, and it reaches the cap of 1
                // at level 10.
                var resource = Mathf.Min(1f, ChopBase + level * ChopPerLevel);
                // Max keeps a tool's own chop or pickaxe damage if it is already higher.
                hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, blunt * resource);
                hit.m_damage.m_pickaxe = Mathf.Max(hit.m_damage.m_pickaxe, blunt * resource);
                // Tool tier grows one per two levels: level 4 gives 3 and level 10 gives 6.
                hit.m_toolTier = (short)Mathf.Max(hit.m_toolTier, 1 + level / 2);
            }

            var mantle = ToukiState.MantlePower;
            if (mantle <= 0f) return;

            // Example: level 6 at full Manto gives 1 + 0.3 = 1.3. It also multiplies the chop and
            // pickaxe damage just added.
            var objectBonus = 1f + level * MantleObjectBonusPerLevel * mantle;
            hit.m_damage.m_chop *= objectBonus;
            hit.m_damage.m_pickaxe *= objectBonus;
            hit.m_damage.m_blunt *= objectBonus;
            hit.m_damage.m_slash *= objectBonus;
            hit.m_damage.m_pierce *= objectBonus;
        }
    }
}
