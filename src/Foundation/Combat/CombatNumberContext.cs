/*
 * Harmony patches that tie combat number display to the damage path. RPC_Damage gets a prefix and
 * finalizer that open and close a native scope, passing the scope between them through __state.
 * Its transpiler swaps the SEMan.OnDamaged call for IncomingHitDefenseStage.Resolve. ApplyDamage
 * sets and restores the current kind the same way, and DamageText.ShowText reads that kind to
 * retype ordinary numbers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Combat;

namespace PRIRONOR.Foundation.Combat
{
    /// <summary>
    /// Opens a native custom-number scope around RPC_Damage and inserts the incoming defense
    /// stage into it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class CombatNumberNativeScopePatch
    {
        private static void Prefix(Character __instance, out CombatNumberContext.NativeScope __state)
        {
            __state = CombatNumberContext.BeginNative(__instance);
        }

        /// <summary>
        /// Priority.First puts this transpiler ahead of other transpilers on RPC_Damage. Rewrite
        /// also accepts code where Resolve is already in place.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return IncomingHitDefenseStage.Rewrite(instructions);
        }

        /// <summary>
        /// A finalizer runs whether or not RPC_Damage throws, so the scope always ends. Returning
        /// __exception unchanged lets any original exception continue.
        /// </summary>
        private static System.Exception Finalizer(CombatNumberContext.NativeScope __state, System.Exception __exception)
        {
            CombatNumberContext.EndNative(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Sets the custom-number kind for the duration of ApplyDamage and restores the previous
    /// kind afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class CombatNumberDamageScopePatch
    {
        private static void Prefix(Character __instance, HitData hit, out CombatNumberKind __state)
        {
            __state = CombatNumberContext.Enter(__instance, hit);
        }

        /// <summary>
        /// Restoring here also covers a throwing ApplyDamage, so a failure leaves no stale kind for
        /// later numbers.
        /// </summary>
        private static System.Exception Finalizer(CombatNumberKind __state, System.Exception __exception)
        {
            CombatNumberContext.Restore(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Maps ordinary damage numbers to the current custom kind, or to the general entry when none
    /// is set. The native blocked number keeps its native style.
    /// </summary>
    [HarmonyPatch(typeof(DamageText), "ShowText", new[] { typeof(DamageText.TextType), typeof(UnityEngine.Vector3), typeof(string), typeof(bool) })]
    internal static class CombatNumberTextPatch
    {
        // Current values of 1000 or more are used directly as custom text types. Anything lower
        // falls back to this general entry.
        private const int GeneralNumber = 1000;

        private static void Prefix(ref DamageText.TextType type)
        {
            // Example: with Current at 1003 a Normal number becomes type 1003, and with Current at
            // 0 it becomes 1000. Other types are left untouched.
            if (type == DamageText.TextType.Normal
                || type == DamageText.TextType.Weak
                || type == DamageText.TextType.Resistant)
                type = (DamageText.TextType)((int)CombatNumberContext.Current >= GeneralNumber
                    ? (int)CombatNumberContext.Current : GeneralNumber);
        }
    }

    /// <summary>
    /// Replaces the single SEMan.OnDamaged call in RPC_Damage with a stage that runs the incoming
    /// defense before and after the status effects.
    /// </summary>
    internal static class IncomingHitDefenseStage
    {
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var onDamaged = AccessTools.Method(typeof(SEMan), "OnDamaged", new[] { typeof(HitData), typeof(Character) });
            var replacement = AccessTools.Method(typeof(IncomingHitDefenseStage), "Resolve");
            int patched = 0;
            int alreadyPatched = 0;
            int calls = 0;
            // A call that already targets Resolve counts as already patched and is skipped. Call
            // and callvirt instructions are counted only for the error message.
            for (int index = 0; index < code.Count; index++)
            {
                if (code[index].Calls(replacement))
                {
                    alreadyPatched++;
                    continue;
                }
                if (code[index].opcode == OpCodes.Call || code[index].opcode == OpCodes.Callvirt) calls++;
                if (!code[index].Calls(onDamaged)) continue;
                // The original instance call left the manager, hit and attacker on the stack.
                // Pushing ldarg.0, the victim Character, supplies Resolve's fourth parameter, so
                // the static call consumes the same stack plus the victim.
                var argument = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the inserted instruction, so jumps and block
                // boundaries that targeted the call now reach the added argument first.
                argument.labels.AddRange(code[index].labels);
                code[index].labels.Clear();
                argument.blocks.AddRange(code[index].blocks);
                code[index].blocks.Clear();
                // The post-increment leaves index on the original call, which is then rewritten in
                // place as a static call to Resolve.
                code.Insert(index++, argument);
                code[index].opcode = OpCodes.Call;
                code[index].operand = replacement;
                patched++;
            }
            // Zero stages or several throw and fail the patch. Exactly one is required, whether
            // native or already patched.
            if (patched + alreadyPatched != 1)
                throw new System.InvalidOperationException("Incoming defense requires exactly one RPC_Damage SEMan.OnDamaged stage (found "
                    + patched + " native, " + alreadyPatched + " already patched, " + calls + " calls, " + code.Count + " instructions).");
            return code;
        }

        private static void Resolve(SEMan manager, HitData hit, Character attacker, Character victim)
        {
            // The same HitData passes through the before-stage, the original status-effect
            // handling and the after-stage, in that fixed order.
            IncomingHitDefense.BeforeStatusEffects(victim, hit);
            manager.OnDamaged(hit, attacker);
            IncomingHitDefense.AfterStatusEffects(victim, hit);
        }
    }
}
