/*
 * Cuts the drops from trees, logs, destructibles and rocks that are damaged by high-tier elemental
 * magic hits. Each damage hook's prefix raises a static depth counter for a magic hit, and its
 * finalizer lowers it again, even if the method throws. Drop-table postfixes that run while the
 * depth is positive trim the list, or each stack, to a third rounded up. Because the counter is
 * shared static state, only drops produced inside those calls are affected.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    internal static class MagicLootThinning
    {
        /// <summary>
        /// This is the fraction kept; Thinned rounds up and never goes below one.
        /// </summary>
        internal const float Keep = 1f / 3f;

        /// <summary>
        /// Counts the magic damage calls in progress; at zero, drops are left untouched.
        /// </summary>
        private static int _depth;

        internal static bool IsMagic(HitData hit) =>
            hit != null && hit.m_skill == Skills.SkillType.ElementalMagic && hit.m_toolTier >= 10;

        internal static void Enter(HitData hit, ref bool state)
        {
            state = IsMagic(hit);
            // The state flag records whether this call raised the counter, so Exit lowers it only
            // for matching calls.
            if (state) _depth++;
        }

        internal static void Exit(bool state)
        {
            // The positive check keeps the counter from going negative.
            if (state && _depth > 0) _depth--;
        }

        /// <summary>
        /// For example, 7 becomes ceil(2.33) = 3, 2 becomes 1, and counts of 1 or 0 stay as they
        /// are.
        /// </summary>
        internal static int Thinned(int count) =>
            count <= 1 ? count : Mathf.Max(1, Mathf.CeilToInt(count * Keep));

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { })]
        private static class DropListPatch
        {
            private static void Postfix(System.Collections.Generic.List<GameObject> __result)
            {
                if (_depth <= 0 || __result == null || __result.Count <= 1) return;
                int kept = Thinned(__result.Count);
                // Trailing entries are removed, so the first kept entries stay in their order.
                __result.RemoveRange(kept, __result.Count - kept);
            }
        }

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems))]
        private static class DropListItemsPatch
        {
            private static void Postfix(System.Collections.Generic.List<ItemDrop.ItemData> __result)
            {
                if (_depth <= 0 || __result == null) return;
                for (int i = 0; i < __result.Count; i++)
                    if (__result[i] != null) __result[i].m_stack = Thinned(__result[i].m_stack);
            }
        }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage))]
        private static class TreeLogPatch
        {
            private static void Prefix(HitData hit, ref bool __state) => Enter(hit, ref __state);
            /// <summary>
            /// A finalizer runs even when the damage method throws, which keeps the depth balanced.
            /// </summary>
            private static void Finalizer(bool __state) => Exit(__state);
        }

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
        private static class TreeBasePatch
        {
            private static void Prefix(HitData hit, ref bool __state) => Enter(hit, ref __state);
            private static void Finalizer(bool __state) => Exit(__state);
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
        private static class DestructiblePatch
        {
            private static void Prefix(HitData hit, ref bool __state) => Enter(hit, ref __state);
            private static void Finalizer(bool __state) => Exit(__state);
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
        private static class MineRock5Patch
        {
            private static void Prefix(HitData hit, ref bool __state) => Enter(hit, ref __state);
            private static void Finalizer(bool __state) => Exit(__state);
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
        private static class MineRockPatch
        {
            private static void Prefix(HitData hit, ref bool __state) => Enter(hit, ref __state);
            private static void Finalizer(bool __state) => Exit(__state);
        }
    }
}
