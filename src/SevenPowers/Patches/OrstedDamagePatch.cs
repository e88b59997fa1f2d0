using HarmonyLib;
using PRIRONOR.SevenPowers.Orsted;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Patches
{
    /// <summary>
    /// Porta do Dragao: enquanto a DragonGate esta ativa, o dano a distancia que entra
    /// em Character.RPC_Damage do Orsted e absorvido. Com o Orsted aliado, dano vindo
    /// de jogadores e ignorado.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class OrstedDamagePatch
    {
        /// <summary>
        /// Returning false skips the original damage entirely.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return true;
            var brain = __instance.GetComponent<PRIRONOR.SevenPowers.Orsted.OrstedBrain>();
            if (brain == null) return true; // nao e Orsted: dano segue normal
            if (brain.IsAllied)
            {
                var source = hit.GetAttacker();
                // While allied, all player damage is dropped, including ranged hits the gate would
                // not have absorbed.
                if (source is Player || (source != null && source.m_faction == Character.Faction.Players)) return false;
            }
            var gate = __instance.GetComponent<DragonGate>();
            return gate == null || !gate.Absorb(hit);
        }
    }

    internal static class OrstedStructurePatches
    {
        private static bool IsOrsted(Character c) => c != null && c.GetComponent<Orsted.OrstedBrain>() != null;

        // com duelo carregado, o Orsted nao escolhe estruturas como alvo prioritario.
        [HarmonyPatch(typeof(BaseAI), "FindClosestStaticPriorityTarget")]
        private static class StaticPriority
        {
            private static bool Prefix(BaseAI __instance, ref StaticTarget __result)
            {
                // These prefixes apply only while a duel is loaded, and other AIs are left
                // untouched.
                if (Orsted.OrstedDuel.Loaded.Count == 0 || __instance == null) return true;
                if (!IsOrsted(__instance.GetComponent<Character>())) return true;
                __result = null;
                return false;
            }
        }

        // nem alvo estatico aleatorio pode ser escolhido.
        [HarmonyPatch(typeof(BaseAI), "FindRandomStaticTarget", typeof(float))]
        private static class RandomStatic
        {
            private static bool Prefix(BaseAI __instance, ref StaticTarget __result)
            {
                if (Orsted.OrstedDuel.Loaded.Count == 0 || __instance == null) return true;
                if (!IsOrsted(__instance.GetComponent<Character>())) return true;
                __result = null;
                return false;
            }
        }

        // barreira dura: se o atacante e Orsted, dano em estrutura e ignorado.
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage", typeof(long), typeof(HitData))]
        private static class WearDamage
        {
            /// <summary>
            /// Any hit credited to Orsted is dropped, whether or not a duel is loaded.
            /// </summary>
            private static bool Prefix(HitData hit) => hit == null || !IsOrsted(hit.GetAttacker());
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage", typeof(long), typeof(HitData))]
        private static class DestructibleDamage
        {
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                // dano do Orsted em destrutivel que faz parte de uma construcao e ignorado.
                return hit == null || !IsOrsted(hit.GetAttacker()) || __instance == null ||
                       __instance.GetComponentInParent<Piece>() == null;
            }
        }
    }

    /// <summary>Oculta os equipamentos visuais quando o modelo proprio e usado; no ombro,
    /// com a capa do Orsted, fica apenas a CapeFeather.</summary>
    [HarmonyPatch]
    internal static class OrstedArmorVisualPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] methods =
            {
                "SetChestEquipped", "SetLegEquipped", "SetHelmetEquipped",
                "SetShoulderEquipped", "SetUtilityEquipped", "SetTrinketEquipped",
                "SetHairEquipped", "SetBeardEquipped"
            };
            foreach (string name in methods)
            {
                var method = HarmonyLib.AccessTools.Method(typeof(VisEquipment), name);
                // Methods missing in this game build are skipped rather than failing the patch.
                if (method != null) yield return method;
            }
        }

        private static void Prefix(VisEquipment __instance, ref int hash, System.Reflection.MethodBase __originalMethod)
        {
            if (!PowerOwnModel.Owns(__instance)) return;
            // Hash 0 clears the slot; the shoulder keeps the feather only while the cape component
            // is present.
            hash = __originalMethod.Name == "SetShoulderEquipped" &&
                   __instance.GetComponent<Orsted.OrstedCape>() != null
                ? "CapeFeather".GetStableHashCode() : 0;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class OrstedBodyVisualPatch
    {
        private static void Postfix(VisEquipment __instance)
        {
            // Hides the vanilla body mesh so only the custom model is rendered.
            if (__instance.m_bodyModel != null && PowerOwnModel.Owns(__instance)) __instance.m_bodyModel.enabled = false;
        }
    }
}
