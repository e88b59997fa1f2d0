/*
 * Multiplies lightning by 2 and frost by 1.5 when a player hits a character that has the Wet
 * status; e.g. 10 lightning and 10 frost become 20 and 15.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.Spells;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Wet combo multipliers for lightning and frost damage.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WetComboPatch
    {
        private static readonly int Wet = "Wet".GetStableHashCode();

        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Does nothing when another prefix has already cancelled the original method.
            if (!__runOriginal || hit == null) return;
            if (hit.m_damage.m_lightning <= 0f && hit.m_damage.m_frost <= 0f) return;
            if (!(hit.GetAttacker() is Player)) return;

            SEMan seman = __instance.GetSEMan();
            if (seman == null || !seman.HaveStatusEffect(Wet)) return;

            hit.m_damage.m_lightning *= 2f;
            hit.m_damage.m_frost *= 1.5f;
        }
    }
}
