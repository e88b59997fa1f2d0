/*
 * Harmony hooks on Humanoid keep empty-handed characters in the unarmed animation state and draw
 * non-player humanoids' sheathed items on their backs. A shared table of field accessors reaches
 * the private hand, hidden-hand, sync-animation and animator fields that both hooks read. The
 * stance reset runs after SetupAnimationState, and the back-item pass runs after
 * SetupVisEquipment.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    // With both hands empty, humanoid NPCs fall back to the unarmed stance, and their
    // hidden (sheathed) items are shown on the back.
    internal static class NpcHumanoidPostureFields
    {
        /// <summary>
        /// The accessors are resolved by field name once, at class load, and give read and write
        /// access to private Humanoid and Character fields.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        internal static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        internal static readonly AccessTools.FieldRef<Character, Animator> Animator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    }

    [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
    internal static class NpcHumanoidAnimationStatePatch
    {
        private static readonly int HashStatef = ZSyncAnimation.GetHash("statef");
        private static readonly int HashStatei = ZSyncAnimation.GetHash("statei");

        private static void Postfix(Humanoid __instance)
        {
            if (__instance == null) return;
            // Any item in either hand leaves the stance untouched. There is no player check here,
            // so empty-handed players are reset too.
            if (NpcHumanoidPostureFields.LeftItem(__instance) != null
                || NpcHumanoidPostureFields.RightItem(__instance) != null) return;
            ZSyncAnimation zanim = NpcHumanoidPostureFields.ZAnim((Character)(object)__instance);
            if (zanim != null)
            {
                // The ZSyncAnimation values and the local Animator are zeroed separately, so the
                // unarmed state is set even when one of them is missing.
                zanim.SetFloat(HashStatef, 0f);
                zanim.SetInt(HashStatei, 0);
            }
            Animator animator = NpcHumanoidPostureFields.Animator((Character)(object)__instance);
            if (animator != null)
            {
                animator.SetFloat(HashStatef, 0f);
                animator.SetInteger(HashStatei, 0);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class NpcHumanoidVisEquipmentPatch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (isRagdoll || __instance == null || visEq == null) return;
            // Only non-player humanoids whose VisEquipment is flagged as player-style show back
            // items, and never on ragdolls.
            if (((Character)(object)__instance).IsPlayer() || !visEq.m_isPlayer) return;
            ItemDrop.ItemData left = NpcHumanoidPostureFields.HiddenLeftItem(__instance);
            ItemDrop.ItemData right = NpcHumanoidPostureFields.HiddenRightItem(__instance);
            // A hidden item without a drop prefab has no name to hash, so it counts as none and
            // its slot gets hash 0.
            if (left != null && left.m_dropPrefab == null) left = null;
            if (right != null && right.m_dropPrefab == null) right = null;
            visEq.SetLeftBackItem(left != null ? left.m_dropPrefab.name.GetStableHashCode() : 0,
                left != null ? left.m_variant : 0, left != null ? left.m_quality : 0);
            // SetRightBackItem takes only the hash and the quality.
            visEq.SetRightBackItem(right != null ? right.m_dropPrefab.name.GetStableHashCode() : 0,
                right != null ? (int)right.m_quality : 0);
        }
    }
}
