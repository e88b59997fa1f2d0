/*
 * Three Harmony transpilers, on VisEquipment's UpdateBaseModel, SetChestEquipped and
 * SetLegEquipped, route every Material.GetTexture(int) call through a wrapper that returns null
 * when the material lacks that property. Each transpiler hands its instruction stream to the one
 * shared Rewrite, which swaps call targets in place as it yields. If a method contains no such
 * call, Rewrite throws, so Harmony reports the patch as failed.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Monsters.Patches
{
    internal static class EquipmentTextureAccess
    {
        private static readonly MethodInfo NativeGetter = AccessTools.Method(typeof(Material), "GetTexture", new[] { typeof(int) });
        private static readonly MethodInfo CheckedGetter = AccessTools.Method(typeof(EquipmentTextureAccess), nameof(GetTexture));

        private static Texture GetTexture(Material material, int property)
        {
            return material.HasProperty(property) ? material.GetTexture(property) : null;
        }

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Calls already pointing at the wrapper are counted too, so a stream rewritten
                // earlier does not trip the zero-replacement check.
                if (instruction.Calls(CheckedGetter)) ++replaced;
                else if (instruction.Calls(NativeGetter))
                {
                    // Plain call is used because the wrapper is static, while the native getter
                    // may be emitted as callvirt.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = CheckedGetter;
                    ++replaced;
                }
                yield return instruction;
            }
            // The iterator is lazy, so this check runs only after the caller has read every
            // instruction.
            if (replaced == 0) throw new InvalidOperationException("VisEquipment texture calls changed; review shader compatibility.");
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateBaseModel")]
    internal static class EquipmentModelTexturePatch
    {
        /// <summary>
        /// First priority places this transpiler ahead of others on the same method at lower
        /// priority.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentTextureAccess.Rewrite(instructions);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
    internal static class EquipmentChestTexturePatch
    {
        [HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentTextureAccess.Rewrite(instructions);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
    internal static class EquipmentLegTexturePatch
    {
        [HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentTextureAccess.Rewrite(instructions);
    }
}
