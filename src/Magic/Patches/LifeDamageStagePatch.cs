/*
 * Rewrites Character.RPC_Damage with a transpiler so that two native calls are routed through this
 * class. The AddFrostDamage call becomes ResolveFrost, which receives the HitData as an extra last
 * argument and drops native frost for this mod's chill and ice lance hashes. The ApplyPushback
 * call becomes ResolveAndPush, which runs ice, melt, vital link, rebirth and animal buff steps on
 * the hit and then calls native pushback. Each rewrite must match exactly one call site, or
 * patching throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.SupportParity;
using WorldWaterIce = PRIRONOR.Magic.Execution.WorldParity.WorldWaterIce;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class LifeDamageStagePatch
    {
        /// <summary>
        /// These delegates let the rerouted code still call the private native methods after the
        /// rewrite.
        /// </summary>
        private static readonly Action<Character, float, short> NativeFrost =
            AccessTools.MethodDelegate<Action<Character, float, short>>(
                AccessTools.Method(typeof(Character), "AddFrostDamage",
                    new[] { typeof(float), typeof(short) }));
        private static readonly Action<Character, HitData> Pushback =
            AccessTools.MethodDelegate<Action<Character, HitData>>(
                AccessTools.Method(typeof(Character), "ApplyPushback", new[] { typeof(HitData) }));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var pushback = AccessTools.Method(typeof(Character), "ApplyPushback",
                new[] { typeof(HitData) });
            var frost = AccessTools.Method(typeof(Character), "AddFrostDamage",
                new[] { typeof(float), typeof(short) });
            int stages = 0;
            int frostStages = 0;
            MethodInfo frostTarget = AccessTools.Method(typeof(LifeDamageStagePatch),
                nameof(ResolveFrost));
            MethodInfo pushbackTarget = AccessTools.Method(typeof(LifeDamageStagePatch),
                nameof(ResolveAndPush));
            for (int index = 0; index < code.Count; index++)
            {
                // Calls that already point at ResolveFrost or ResolveAndPush are counted but left
                // unchanged, so code that was already rewritten still passes the exactly-one
                // checks.
                if (code[index].Calls(frostTarget))
                {
                    frostStages++;
                    continue;
                }
                if (code[index].Calls(pushbackTarget))
                {
                    stages++;
                    continue;
                }
                if (code[index].Calls(frost))
                {
                    // Ldarg_2 supplies the HitData that ResolveFrost takes as its last parameter.
                    var bypassToken = new CodeInstruction(OpCodes.Ldarg_2);
                    // Labels and exception blocks move to the inserted load, so branches that
                    // targeted the call now reach the load first and the stack stays balanced.
                    bypassToken.labels.AddRange(code[index].labels);
                    code[index].labels.Clear();
                    bypassToken.blocks.AddRange(code[index].blocks);
                    code[index].blocks.Clear();
                    code.Insert(index, bypassToken);
                    index++;
                    // The native call becomes a static call, and the instance already on the stack
                    // becomes ResolveFrost's first parameter.
                    code[index].opcode = OpCodes.Call;
                    code[index].operand = AccessTools.Method(typeof(LifeDamageStagePatch),
                        nameof(ResolveFrost));
                    frostStages++;
                    continue;
                }
                if (!code[index].Calls(pushback)) continue;
                stages++;
                code[index].opcode = OpCodes.Call;
                code[index].operand = AccessTools.Method(typeof(LifeDamageStagePatch),
                    nameof(ResolveAndPush));
            }
            // Zero matches or several matches throw, so patching fails loudly instead of leaving
            // the routing partly applied.
            if (stages != 1)
                throw new InvalidOperationException(
                    "Life protection requires exactly one RPC_Damage ApplyPushback stage.");
            if (frostStages != 1)
                throw new InvalidOperationException(
                    "PRIRONOR ice requires exactly one native AddFrostDamage stage.");
            return code;
        }

        private static void ResolveFrost(Character victim, float damage, short variant,
            HitData hit)
        {
            // Native frost is skipped only for this mod's chill and ice lance hashes; any other
            // hit, including ordinary frost, keeps it.
            if (hit.m_statusEffectHash != IceChillStatusEffect.Hash &&
                !IceLanceStatusEffect.IsHash(hit.m_statusEffectHash))
                NativeFrost(victim, damage, variant);
        }

        private static void ResolveAndPush(Character victim, HitData hit)
        {
            // These steps act on the same HitData in this order before native pushback, so later
            // steps see any changes made by earlier ones.
            IceChillStatusEffect.PreserveWaterHit(victim, hit);
            FrozenImpactAuthority.Shatter(victim, hit);
            FrozenImpactAuthority.Melt(victim, hit);
            // Fire damage of any amount melts world water ice within 3.5 units of the victim's
            // centre.
            if (hit.m_damage.m_fire > 0f)
                WorldWaterIce.MeltNear(victim.GetCenterPoint(), 3.5f);
            VitalLinkSession.BeforeMitigation(victim, hit);
            SupportDefense.ProtectRebirth(victim, hit);
            // An active animal buff scales every damage type to 85 percent; for example, 40
            // becomes 34.
            if (AlliedAnimalBuff.Active(victim)) hit.m_damage.Modify(0.85f);
            Pushback(victim, hit);
        }
    }
}
