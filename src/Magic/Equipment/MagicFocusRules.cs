/*
 * Turns a held focus prefab and its quality into two spell modifiers for a given magic school: a
 * cost reduction and a power bonus. Prefabs fall into three groups. The mod's craftable wand and
 * staffs are ranked by Tier, legendary staffs help only spells of their own core school, and
 * vanilla staffs have both a tier and a core. Unknown, null or empty prefabs yield zero for both
 * modifiers. DurabilityPerCast separately scales wear by spell rank.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Equipment
{
    /// <summary>Wand/staff cost and power rules.</summary>
    public static class MagicFocusRules
    {
        public const string WandId = "MT_VaritaAprendiz";
        public const string ApprenticeStaffId = "MT_BastonAprendiz";
        public const string AdeptStaffId = "MT_BastonAdepto";
        public const string MasterStaffId = "MT_BastonMaestro";
        public const string ArchmageStaffId = "MT_BastonArchimago";
        public const string WaterStaffId = "MT_BastonAgua";
        public const string RockStaffId = "MT_BastonRudeus";
        public const string SylphStaffId = "MT_BastonSilfide";
        public const string TempestStaffId = "MT_BastonTempestad";
        public const string AquaHeartiaId = "MT_BastonAquaHeartia";
        public const string AzurithId = "MT_BastonAzurith";
        public const string IgnivarId = "MT_BastonIgnivar";
        public const string AureliaId = "MT_BastonAurelia";
        public const string NihilumId = "MT_BastonNihilum";
        public const string ZefiriaId = "MT_BastonZefiria";

        /// <summary>Legendary staffs inject their element core.</summary>
        private static readonly Dictionary<string, MagicSchool> LegendaryCores =
            new Dictionary<string, MagicSchool>(StringComparer.Ordinal)
        {
            { AquaHeartiaId, MagicSchool.Water },
            { AzurithId, MagicSchool.Water },
            { IgnivarId, MagicSchool.Fire },
            { AureliaId, MagicSchool.Healing },
            { NihilumId, MagicSchool.Gravity },
            { ZefiriaId, MagicSchool.Wind }
        };

        /// <summary>Vanilla staffs inject their own element core.</summary>
        private static readonly Dictionary<string, MagicSchool> VanillaCores =
            new Dictionary<string, MagicSchool>(StringComparer.Ordinal)
        {
            { "StaffFireball", MagicSchool.Fire },
            { "StaffClusterbomb", MagicSchool.Fire },
            { "StaffIceShards", MagicSchool.Water },
            { "StaffFrostOrbs", MagicSchool.Water },
            { "StaffLightning", MagicSchool.Wind },
            { "StaffThunderBlood", MagicSchool.Wind },
            { "StaffGreenRoots", MagicSchool.Earth },
            { "StaffShield", MagicSchool.Barrier },
            { "StaffSkeleton", MagicSchool.Summoning },
            { "StaffRedTroll", MagicSchool.Summoning },
            { "StaffSpiritCaller", MagicSchool.Summoning },
            { "StaffOrbofAhri", MagicSchool.Summoning },
        };

        /// <summary>Craftable focus base: wand 0.05, apprentice 0.05, adept 0.10, master 0.15, other craftable 0.20, vanilla staffs 0.15.</summary>
        public static float Tier(string prefab)
        {
            // Legendary ids are not listed here, so they fall to the default branch and score 0.
            // CostCut and PowerBonus handle legendaries before calling Tier.
            switch (prefab)
            {
                case WandId:
                case ApprenticeStaffId: return 0.05f;
                case AdeptStaffId: return 0.10f;
                case MasterStaffId: return 0.15f;
                case ArchmageStaffId:
                case RockStaffId:
                case SylphStaffId:
                case TempestStaffId:
                case WaterStaffId: return 0.20f;
                // A null switch value also lands in default, and the null check stops ContainsKey
                // from throwing ArgumentNullException. Any staff in VanillaCores scores 0.15.
                default: return prefab != null && VanillaCores.ContainsKey(prefab) ? 0.15f : 0f;
            }
        }

        public static bool IsLegendary(string prefab)
        {
            return prefab != null && LegendaryCores.ContainsKey(prefab);
        }

        /// <summary>
        /// If an id were in both tables, the legendary entry would win. On failure the out value is
        /// Summoning, which means nothing because the return is false.
        /// </summary>
        public static bool TryGetCore(string prefab, out MagicSchool school)
        {
            if (prefab != null
                && (LegendaryCores.TryGetValue(prefab, out school)
                    || VanillaCores.TryGetValue(prefab, out school))) { return true; }
            school = MagicSchool.Summoning;
            return false;
        }

        public static bool HasCore(string prefab, MagicSchool school)
        {
            if (prefab == null) { return false; }
            MagicSchool core;
            // Only vanilla and legendary staffs have cores, so the mod's craftable wand and staffs
            // never match a school.
            return (LegendaryCores.TryGetValue(prefab, out core) || VanillaCores.TryGetValue(prefab, out core))
                   && core == school;
        }

        private static float QualityBonus(int quality)
        {
            // Adds 0.02 per quality level above 1. Quality 1 gives 0 and quality 4 gives 0.06,
            // while quality 0 or below counts as 1.
            return 0.02f * Math.Max(0, quality - 1);
        }

        /// <summary>Total cost reduction fraction in [0, 0.5].</summary>
        public static float CostCut(string prefab, int quality, MagicSchool school)
        {
            if (string.IsNullOrEmpty(prefab)) { return 0f; }
            float cut;
            if (IsLegendary(prefab))
            {
                // A legendary gives nothing to other schools. At quality 4, a matching spell gets
                // 0.35 + 0.06 = 0.41.
                cut = HasCore(prefab, school) ? 0.35f + QualityBonus(quality) : 0f;
            }
            else
            {
                var tier = Tier(prefab);
                if (tier <= 0f) { return 0f; }
                tier += QualityBonus(quality);
                // Tier and core reductions combine multiplicatively. For StaffFireball at quality
                // 4 casting Fire, the tier is 0.21, so cut = 1 − 0.79 × 0.9 = 0.289.
                cut = 1f - (1f - tier) * (1f - (HasCore(prefab, school) ? 0.10f : 0f));
            }
            return Math.Max(0f, Math.Min(0.5f, cut));
        }

        /// <summary>Additive power fraction in [0, 0.6]. Legendary: 0.4 + quality bonus when core matches.</summary>
        public static float PowerBonus(string prefab, int quality, MagicSchool school)
        {
            if (string.IsNullOrEmpty(prefab)) { return 0f; }
            float power;
            if (IsLegendary(prefab))
            {
                // A matching legendary at quality 4 gives 0.46, and a mismatched school gives 0.
                power = HasCore(prefab, school) ? 0.4f + QualityBonus(quality) : 0f;
            }
            else
            {
                var tier = Tier(prefab);
                if (tier <= 0f) { return 0f; }
                // Unlike the cost cut, these parts simply add. StaffFireball at quality 4 casting
                // Fire gives 0.15 + 0.06 + 0.15 = 0.36. The archmage staff at quality 4 gives
                // 0.26, since it has no core.
                power = tier + QualityBonus(quality) + (HasCore(prefab, school) ? 0.15f : 0f);
            }
            return Math.Max(0f, Math.Min(0.6f, power));
        }

        public static float DurabilityPerCast(MagicRank rank)
        {
            // Each step of the rank's underlying integer adds half a point. Value 0 costs 1
            // durability per cast and value 2 costs 2.
            return 1f + 0.5f * (int)rank;
        }
    }
}
