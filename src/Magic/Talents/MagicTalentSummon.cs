/*
 * Marks and strengthens summons. Apply scales a new summon's health by talents and, when the
 * capstone boost applies, flags the summon as enhanced in its networked data. HasEnhanced reports
 * whether a living flagged summon of the player exists, which Prepare checks before granting the
 * boost.
 */
using PRIRONOR.Magic.Definitions; using PRIRONOR.Magic.Runtime; using UnityEngine;
namespace PRIRONOR.Magic.Talents {
    internal static class MagicTalentSummon {
        internal const string EnhancedKey = "PRIRONOR.Magic.v2.TalentEnhancedSummon";
        internal static bool HasEnhanced(Player player) { foreach (Character character in MagicQuery.All) { if (character == null || character.IsDead()) continue; ZNetView view = character.GetComponent<ZNetView>(); ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null; if (zdo != null && zdo.GetBool(EnhancedKey, false) && zdo.GetLong("mt_summoner", 0) == player.GetPlayerID()) return true; } return false; }
        /// <summary>
        /// Mounts are skipped. The multiplier is Power, plus 0.1 with Focus, plus 0.3 when the
        /// boost is taken, which requires owning the network view. Example: Power 1.12 with both
        /// gives 1.52, so 200 max health becomes 304 and health is refilled.
        /// </summary>
        internal static void Apply(Player player, Character summon, bool mount) { if (summon == null || mount) return; MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player, (int)MagicSchool.Summoning); float multiplier = modifiers.Power + (modifiers.Focus ? .1f : 0f); MagicTalentCast cast = MagicTalentCapstone.Current; if (cast != null && cast.Caster == player && cast.SummonBoost && !cast.Consumed) { ZNetView view = summon.GetComponent<ZNetView>(); if (view != null && view.IsValid() && view.IsOwner()) { view.GetZDO().Set(EnhancedKey, true); cast.Consumed = true; cast.State.EnhancedSummon = summon; multiplier += .3f; } } summon.SetMaxHealth(summon.GetMaxHealth() * multiplier); summon.SetHealth(summon.GetMaxHealth()); }
    }
}
