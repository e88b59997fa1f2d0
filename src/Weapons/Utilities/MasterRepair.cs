/*
 * Implements a rank-gated repair action that restores full durability to inventory items the
 * player has mastered. Known requires rank 10 in any sword style or any weapon mastery. CanRepair
 * also requires the owner to be out of combat. TryRepair then sets each qualifying item to maximum
 * durability and calls Inventory.Changed once if anything changed. Each outcome is reported as a
 * reason key.
 */
using System;
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Persistence;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;

namespace PRIRONOR.Weapons.Utilities
{
    internal static class MasterRepair
    {
        internal const string ActionId = "master_repair";
        internal const int RequiredRank = 10;
        internal const float ChannelSeconds = 3f;
        private delegate void InventoryChanged(Inventory inventory, bool success, bool cheated);
        /// <summary>
        /// Bound through reflection once, when the type is initialised. It is called only after all
        /// repairs are done.
        /// </summary>
        private static readonly InventoryChanged Changed = AccessTools.MethodDelegate<InventoryChanged>(AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));
        internal static bool Known(SwordPlayerSession session) => HighestRank(session) >= RequiredRank;
        internal static int HighestRank(SwordPlayerSession session)
        {
            int rank = 0;
            // Sword styles are read as enum values 0 to 2.
            for (int i = 0; i < 3; i++) rank = Math.Max(rank, session.Progress.RankFor((global::PRIRONOR.Weapons.Progression.SwordStyle)i));
            for (int i = 0; i < WeaponMasteryData.Count; i++) rank = Math.Max(rank, session.WeaponMastery.Rank((WeaponMasteryKind)i));
            return rank;
        }
        private static bool Mastered(SwordPlayerSession session, ItemDrop.ItemData item)
        {
            // Items without durability, and torches, never qualify.
            if (item?.m_shared == null || !item.m_shared.m_useDurability || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return false;
            if (item.m_shared.m_skillType == Skills.SkillType.Swords)
            {
                // A sword qualifies if any sword style has reached the required rank, not only the
                // style that would use it.
                for (int i = 0; i < 3; i++) if (session.Progress.RankFor((global::PRIRONOR.Weapons.Progression.SwordStyle)i) >= RequiredRank) return true;
                return false;
            }
            // Other weapons need a mapped mastery kind at the required rank. An unmapped skill
            // fails.
            return WeaponMasterySkillMap.TryGetKind(item.m_shared.m_skillType, out var kind) && session.WeaponMastery.Rank(kind) >= RequiredRank;
        }
        internal static bool CanRepair(SwordPlayerSession session, out string reason)
        {
            // Preset to "locked" so an unknown action fails with that reason.
            reason = "master_repair_locked";
            if (!Known(session)) return false;
            var player = session.Player;
            // Checks for combat state, including at least 10 seconds since the last attack.
            if (player == null || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || player.InAttack() || player.IsStaggering() || !player.CanSwitchPVP() || player.GetTimeSinceLastAttack() < 10f) { reason = "master_repair_combat"; return false; }
            // Any living, untamed enemy within 15 units (225 is 15 squared) whose AI has a target
            // blocks the repair.
            foreach (var c in SwordQuery.All)
                if (c != null && !c.IsDead() && !c.IsTamed() && c != player && BaseAI.IsEnemy(player, c) && (c.transform.position - player.transform.position).sqrMagnitude <= 225f)
                {
                    var ai = c.GetBaseAI();
                    if (ai != null && ai.HaveTarget()) { reason = "master_repair_combat"; return false; }
                }
            reason = null;
            return true;
        }
        internal static bool TryRepair(SwordPlayerSession session, out string reason)
        {
            if (!CanRepair(session, out reason)) return false;
            var player = session.Player;
            bool changed = false;
            var all = player.GetInventory().GetAllItems();
            foreach (var item in all)
            {
                if (!Mastered(session, item)) continue;
                float max = item.GetMaxDurability();
                // Items already at full durability are skipped, so a full inventory reports
                // "master_repair_nothing".
                if (item.m_durability >= max) continue;
                item.m_durability = max;
                changed = true;
            }
            // Changed is raised once for the whole inventory, not once per item.
            if (changed) Changed(player.GetInventory(), true, false);
            reason = changed ? "master_repair_done" : "master_repair_nothing";
            return changed;
        }
    }
}
