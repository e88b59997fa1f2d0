/*
 * Holds the staff rules for mage companions: which roles may carry only staves, which staff
 * matches a stage, and which prefab names count as allowed weapons.
 */
using System;

namespace PRIRONOR.Companions.Backpack
{
    internal static class MageEquipmentRules
    {
        internal const string VanillaFallback = "StaffFireball";

        internal static bool IsStaffOnlyRole(AdventurerRole role)
        {
            return role == AdventurerRole.OffensiveMage || role == AdventurerRole.Healer;
        }

        // 段に該当するスタッフ。
        internal static string StaffForStage(int stage)
        {
            // Clamps the stage to 0..7, so -2 gives MT_VaritaAprendiz and 9 gives
            // MT_BastonArchimago.
            return StaffTiers[Math.Max(0, Math.Min(StaffTiers.Length - 1, stage))];
        }

        internal static bool IsAllowedWeapon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Matches by name only: the one wand, any name starting with MT_Baston, or any
            // starting with Staff, which includes VanillaFallback.
            return prefab == "MT_VaritaAprendiz"
                || prefab.StartsWith("MT_Baston", StringComparison.Ordinal)
                || prefab.StartsWith("Staff", StringComparison.Ordinal);
        }

        /// <summary>
        /// Stages 4 to 7 all use the top staff.
        /// </summary>
        private static readonly string[] StaffTiers =
        {
            "MT_VaritaAprendiz",
            "MT_BastonAprendiz",
            "MT_BastonAdepto",
            "MT_BastonMaestro",
            "MT_BastonArchimago",
            "MT_BastonArchimago",
            "MT_BastonArchimago",
            "MT_BastonArchimago",
        };
    }
}
