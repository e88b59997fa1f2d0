/*
 * Wraps Attack.DoMeleeAttack for the local player's equipped fists. The prefix binds the plugin
 * and records the weapon's durability, the rank's wear share and the original attack range. It
 * then arms the runtime with BeginSwing and widens the reach. The finalizer runs even when the
 * melee attack throws: it ends the swing, restores the range, refunds part of the durability loss
 * and passes the exception through.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    // While the local player's bare-handed swing runs, the fist runtime is
    // armed, reach is extended and part of the durability loss is given back.
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class FistSwingPatch
    {
        /// <summary>
        /// Field references give read access to the attack's private character and weapon fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        internal struct Scope
        {
            internal FistRuntime Runtime;
            internal ItemDrop.ItemData Weapon;
            internal float Durability;
            internal float Wear;
            internal float Range;
            internal Attack Attack;
        }

        private static void Prefix(Attack __instance, bool __runOriginal, out Scope __state)
        {
            __state = default;
            // Skipped when another prefix has already cancelled the native attack.
            if (!__runOriginal || Actor(__instance) != Player.m_localPlayer ||
                !FistRuntime.Equipped(Player.m_localPlayer))
            {
                return;
            }
            PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Bind(Player.m_localPlayer);
            FistRuntime runtime = PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Session?.Fists;
            if (runtime == null || !runtime.Valid)
            {
                return;
            }
            ItemDrop.ItemData weapon = Weapon(__instance);
            __state = new Scope
            {
                Runtime = runtime,
                Weapon = weapon,
                Durability = weapon.m_durability,
                Wear = FistRules.Wear(runtime.Rank),
                Attack = __instance,
                Range = __instance.m_attackRange
            };
            runtime.BeginSwing();
            // The reach bonus is applied before the native melee attack runs.
            __instance.m_attackRange += runtime.ReachBonus;
        }

        private static Exception Finalizer(Scope __state, Exception __exception)
        {
            // A default scope means the prefix did no work, so there is nothing to undo.
            if (__state.Runtime == null)
            {
                return __exception;
            }
            try
            {
                // EndSwing is told the swing succeeded only when no exception occurred.
                __state.Runtime.EndSwing(__exception == null);
            }
            finally
            {
                // Restored in finally, so the range comes back even if EndSwing throws.
                __state.Attack.m_attackRange = __state.Range;
                // Only the rank's share of the swing's durability loss is kept.
                if (__state.Weapon?.m_shared?.m_useDurability == true)
                {
                    float loss = (__state.Durability - __state.Weapon.m_durability);
                    if (loss > 0f)
                    {
                        // Example: durability drops from 100 to 98 with wear 0.25, so 1.5 is
                        // refunded and a net loss of 0.5 remains.
                        __state.Weapon.m_durability += loss * (1f - __state.Wear);
                    }
                }
            }
            return __exception;
        }
    }
}
