/*
 * Maps a loadout id and a slot index from 0 to 7 to the action id placed there by default, or to
 * null for an empty slot. Swords read a fixed eight-entry table, bows answer slots 0 to 5
 * directly, and fists read their own rule list. Axes, clubs, spears, knives and polearms first
 * check their own slots. When none matches, they fall through to a shared melee table, and that
 * entry is dropped if the descriptor factory excludes it for the loadout. Ids are compared
 * ordinally, so case must match exactly.
 */
namespace PRIRONOR.Weapons.Progression
{
    internal static class SwordDefaultLoadoutRules
    {
        /// <summary>
        /// Default sword actions by slot; a null entry leaves that slot empty.
        /// </summary>
        private static readonly string[] SwordSlots =
        {
            "air_slash",
            "wind_thrust",
            null,
            null,
            "util_breath",
            "util_guard_break",
            "north_whirl",
            "util_berserk"
        };

        /// <summary>
        /// Shared fallback for the five melee loadouts, read only for slots their own branch did
        /// not answer.
        /// </summary>
        private static readonly string[] MeleeSlots =
        {
            "swamp_fist",
            "river_cut",
            null,
            "util_breath",
            "util_guard_break",
            "util_berserk",
            null,
            "util_smoke"
        };

        public static string GetActionId(string loadoutId, int slotIndex)
        {
            // The range check also guards the array indexing below, including the fist rule list.
            // Any other id, such as "weapon.crossbows", passes this check but matches no branch,
            // so it gets null.
            if (slotIndex < 0 || slotIndex >= 8 || string.IsNullOrEmpty(loadoutId)) return null;
            if (string.Equals(loadoutId, "weapon.swords", System.StringComparison.Ordinal)) return SwordSlots[slotIndex];
            if (string.Equals(loadoutId, "weapon.bows", System.StringComparison.Ordinal))
            {
                if (slotIndex == 0) return "bow_retreat";
                if (slotIndex == 1) return "bow_piercing";
                if (slotIndex == 2) return "bow_god";
                if (slotIndex == 3) return "bow_bind";
                if (slotIndex == 4) return "bow_rain";
                if (slotIndex == 5) return "bow_eagle";
                // Slots 6 and 7 stay empty for bows, which never reach the melee fallback.
                return null;
            }
            if (string.Equals(loadoutId, "weapon.axes", System.StringComparison.Ordinal))
            {
                if (slotIndex == 2) return "axe_echo";
                if (slotIndex == 4) return "axe_boomerang";
                if (slotIndex == 5) return "axe_thirst";
                if (slotIndex == 6) return "axe_whirl";
                if (slotIndex == 7) return "axe_cleave";
            }
            if (string.Equals(loadoutId, "weapon.clubs", System.StringComparison.Ordinal))
            {
                if (slotIndex == 4) return "club_stand";
                if (slotIndex == 5) return "club_reinforce";
                if (slotIndex == 6) return "club_quake";
                if (slotIndex == 7) return "club_crush";
                // This explicit null is what stops clubs from falling through, so club slot 1 gets
                // no action instead of the shared "river_cut".
                if (slotIndex == 1) return null;
            }
            if (string.Equals(loadoutId, "weapon.spears", System.StringComparison.Ordinal))
            {
                if (slotIndex == 2) return "spear_air";
                if (slotIndex == 4) return "spear_vault";
                if (slotIndex == 5) return "wind_thrust";
                if (slotIndex == 6) return "spear_teleport";
                if (slotIndex == 7) return "spear_dragon";
            }
            if (string.Equals(loadoutId, "weapon.knives", System.StringComparison.Ordinal))
            {
                if (slotIndex == 2) return "knife_echo";
                if (slotIndex == 4) return "knife_fan";
                if (slotIndex == 5) return "knife_dance";
                if (slotIndex == 6) return "knife_ravenstep";
            }
            if (string.Equals(loadoutId, "weapon.polearms", System.StringComparison.Ordinal))
            {
                if (slotIndex == 4) return "atgeir_sweep";
                if (slotIndex == 5) return "atgeir_gale";
                if (slotIndex == 6) return "atgeir_mill";
                if (slotIndex == 7) return "atgeir_reap";
            }
            if (string.Equals(loadoutId, "weapon.fists", System.StringComparison.Ordinal))
                return PRIRONOR.Weapons.Fists.FistRules.All[slotIndex].Id;
            // Example: axes at slot 3 match no axe slot, so they get MeleeSlots[3], "util_breath",
            // unless Excluded rejects it. A null table entry returns null either way.
            if (IsMeleeLoadout(loadoutId) && !PRIRONOR.Weapons.Techniques.Rules.SwordActionDescriptorFactory.Excluded(loadoutId, MeleeSlots[slotIndex])) return MeleeSlots[slotIndex];
            return null;
        }

        private static bool IsMeleeLoadout(string loadoutId)
        {
            // Bows, fists and swords are not in this set, so they never use the shared melee
            // table.
            return string.Equals(loadoutId, "weapon.axes", System.StringComparison.Ordinal) ||
                string.Equals(loadoutId, "weapon.clubs", System.StringComparison.Ordinal) ||
                string.Equals(loadoutId, "weapon.knives", System.StringComparison.Ordinal) ||
                string.Equals(loadoutId, "weapon.spears", System.StringComparison.Ordinal) ||
                string.Equals(loadoutId, "weapon.polearms", System.StringComparison.Ordinal);
        }
    }
}
