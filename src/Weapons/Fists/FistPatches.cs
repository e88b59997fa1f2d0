/*
 * Hooks incoming damage and blocking on the local player to feed the fist Bastion runtime. The
 * RPC_Damage patch opens a hit scope before damage is applied and closes it in a finalizer,
 * reporting whether the original method threw. The BlockAttack patch snapshots blockable damage,
 * push force and whether the block was timed, runs the block, and then reports the blocked amounts
 * after a successful fist block.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Sword;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class FistBastionReceiptPatch
    {
        internal struct Scope { internal FistBastionRuntime Runtime; internal FistBastionRuntime.HitScope Hit; }

        static void Prefix(Character __instance, HitData hit, bool __runOriginal, out Scope __state)
        {
            __state = default;
            // Skips when an earlier prefix has cancelled the original, and for any character other
            // than the locally owned player. __state then stays default, so the finalizer does
            // nothing.
            if (!__runOriginal || __instance != Player.m_localPlayer || !__instance.IsOwner()) return;
            FistBastionRuntime runtime = MTSwordPlugin.Current?.Session?.Fists.Bastion;
            if (runtime == null) return;
            __state = new Scope { Runtime = runtime, Hit = runtime.Begin(hit) };
        }

        static Exception Finalizer(Scope __state, Exception __exception)
        {
            // Runs even if RPC_Damage throws. Returning the same exception lets it propagate, and
            // End still learns the hit failed.
            __state.Runtime?.End(__state.Hit, __exception == null);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class FistBastionBlockPatch
    {
        readonly static Func<Humanoid, ItemDrop.ItemData> Blocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        readonly static AccessTools.FieldRef<Humanoid, float> Timer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        internal static bool UsesFists(Humanoid actor)
        {
            // Counts as a fist block only when fists are equipped and the current blocker uses the
            // Unarmed skill.
            return FistRuntime.Equipped(actor as Player) && Blocker(actor)?.m_shared?.m_skillType == Skills.SkillType.Unarmed;
        }

        internal struct BlockSnapshot { internal float Damage, Force; internal bool Perfect; }

        static void Prefix(Humanoid __instance, HitData hit, out BlockSnapshot __state)
        {
            __state = default;
            if (__instance != Player.m_localPlayer || !__instance.IsOwner() || hit == null || !UsesFists(__instance)) return;
            float timer = Timer(__instance);
            __state.Damage = hit.GetTotalBlockableDamage();
            __state.Force = hit.m_pushForce;
            // The block counts as timed when the block timer is in [0, 0.25) and the blocker's
            // timed-block bonus is above 1.
            __state.Perfect = timer >= 0f && timer < .25f && Blocker(__instance)?.m_shared?.m_timedBlockBonus > 1f;
        }

        static void Postfix(Humanoid __instance, HitData hit, bool __result, BlockSnapshot __state)
        {
            // When Prefix skipped, the snapshot damage is 0, so the difference test rejects the
            // call. Otherwise the block must have cut blockable damage by more than 0.001, and the
            // player must still have stamina and not be staggering.
            if (!__result || __instance != Player.m_localPlayer || hit == null || !__instance.HaveStamina(0f) || __instance.IsStaggering() ||
                __state.Damage - hit.GetTotalBlockableDamage() <= .001f) return;
            MTSwordPlugin.Current?.Session?.Fists.Bastion.Block(hit, __state.Perfect,
                FistBastionRules.Blocked(__state.Damage, hit.GetTotalBlockableDamage()), FistBastionRules.Blocked(__state.Force, hit.m_pushForce));
        }
    }
}
