/*
 * Builds the numeric text that follows a spear action's prose in the journal, and an int
 * fingerprint of the values that text draws on. Describe reads the spear mastery rank and skill
 * factor and picks a branch by action id. Projection handles the projection kinds and also reads
 * the spear talent modifiers. Every branch fills localized templates through Format.
 */
using System.Globalization;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Foundation.Public.Actions;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    internal static class SpearJournalDetails
    {
        internal static bool Supports(string id)
        {
            return PRIRONOR.Weapons.Spears.SpearPowerUsage.Supports(id);
        }

        /// <summary>
        /// Returns 0 without a player. Otherwise it folds each input into a running value by
        /// multiplying by 37 and adding the next term, with booleans counted as 0 or 1. Equal
        /// inputs give equal results, but different inputs can still collide.
        /// </summary>
        internal static int Revision(SwordPlayerSession session)
        {
            if (session?.Player == null) return 0;
            WeaponTalentModifiers spear = WeaponTalentProvider.Instance.For(session.Player, WeaponTalents.Index(Skills.SkillType.Spears));
            return (((((((session.WeaponMastery.Rank(WeaponMasteryKind.Spears) * 37 + session.Player.GetSkillFactor(Skills.SkillType.Spears).GetHashCode())
                * 37 + spear.Cost.GetHashCode()) * 37 + spear.Cooldown.GetHashCode()) * 37 + spear.Charges) * 37 + spear.Equipped.GetHashCode())
                * 37 + (spear.Focus ? 1 : 0)) * 37 + SaintChoiceEffects.DragonReach().GetHashCode())
                * 37 + (SaintChoiceEffects.DragonBleeds() ? 1 : 0);
        }

        internal static string Describe(string id, string prose, ActionUsage usage, SwordPlayerSession session)
        {
            // An unsupported id, a missing usage or a missing player leaves the prose unchanged.
            if (!Supports(id) || usage == null || session?.Player == null)
                return prose;
            Player player = session.Player;
            int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
            float skill = player.GetSkillFactor(Skills.SkillType.Spears);
            int kind = PRIRONOR.Weapons.Spears.SpearProjectionRules.Kind(id);
            // Every branch starts with the prose, a blank line and the rank requirement line; kind
            // 3 uses its own requirement template.
            string text = prose + "\n\n" + Format(
                kind == 3 ? "spear_values_requirement_eikthyr" : "spear_values_requirement",
                RequiredRank(id),
                rank) + "\n";
            // Projection kinds return here, so the loaded-values line below is added only for
            // non-projection ids.
            if (kind >= 0)
                return text + Projection(kind, rank, skill, usage, player);
            if (id == "spear_teleport")
                return text + Format("spear_values_teleport",
                    usage.ResourceCost,
                    usage.CooldownSeconds,
                    20f,
                    60f);
            // This line is shared by vault, dragon and wall: cost, attack count and preparation
            // time taken from the usage.
            text += Format("spear_values_loaded",
                usage.ResourceCost,
                usage.Attacks,
                usage.PreparationSeconds) + "\n";
            if (id == "spear_vault")
                return text + Format("spear_values_vault",
                    SpearVaultRules.DamageMultiplier(rank, skill),
                    120f,
                    SpearVaultRules.Range(rank),
                    45f,
                    2.5f,
                    15.2f,
                    15.2f);
            if (id == "spear_dragon")
            {
                // The talent-adjusted reach is multiplied by the saint-choice reach factor; for
                // example, a reach of 10 and a factor of 1.2 give 12.
                float reach = WeaponTalents.Reach(player, Skills.SkillType.Spears, SpearDragonRules.Range(rank)) *
                    SaintChoiceEffects.DragonReach();
                text += Format("spear_values_dragon",
                    18f,
                    11f,
                    SpearDragonRules.DamageMultiplier(rank, skill),
                    reach,
                    30f,
                    3f);
                return SaintChoiceEffects.DragonBleeds()
                    ? text + "\n" + Tr.Get("spear_values_dragon_bleed")
                    : text;
            }
            // Any supported id not matched above falls through to the wall figures.
            WeaponArtDefinition wall = EchoArtCatalog.Find("spear_wall");
            // The per-hit share is the wall's power times the share constant, and the total is
            // that share times the count of 4. For example, a power of 2 and a share of 0.5 give 1
            // per hit and 4 in all.
            float share = wall.Power(rank, skill) * SpearWallRules.Share;
            return text + Format("spear_values_wall",
                4,
                WeaponTalents.Reach(player, Skills.SkillType.Spears, wall.Reach(rank)),
                share,
                share * 4f,
                wall.Push * SpearWallRules.Share,
                wall.Stagger);
        }

        /// <summary>
        /// The stamina figure is the art's strike cost scaled by the spear talent cost multiplier.
        /// Power and reach follow the mastery rank, and reach also passes through the talent reach
        /// adjustment.
        /// </summary>
        private static string Projection(int kind, int rank, float skill,
            ActionUsage usage, Player player)
        {
            WeaponArtDefinition projection = SpearProjectionMelee.For(kind);
            WeaponTalentModifiers spear = WeaponTalentProvider.Instance.For(
                player, WeaponTalents.Index(Skills.SkillType.Spears));
            string text = Format("spear_values_projection",
                usage.Attacks,
                usage.PreparationSeconds,
                usage.CooldownSeconds,
                18f,
                16f,
                1.8f,
                WeaponArtUseRules.StrikeCost(projection.Stamina, projection.StrikeCostDivisor) *
                    spear.Cost,
                projection.Power(rank, skill),
                WeaponTalents.Reach(player, Skills.SkillType.Spears, projection.Reach(rank)));
            if (kind == 2)
                return text + "\n" + Format("spear_values_fire", 25f);
            return kind == 3 ? text + "\n" + Format("spear_values_lightning", 25f) : text;
        }

        /// <summary>
        /// Projection kinds take their rank from the projection rules. Otherwise teleport needs 3,
        /// vault 2, dragon 4, and any other id 5.
        /// </summary>
        private static int RequiredRank(string id)
        {
            int kind = PRIRONOR.Weapons.Spears.SpearProjectionRules.Kind(id);
            if (kind >= 0) return PRIRONOR.Weapons.Spears.SpearProjectionRules.RequiredRank(kind);
            return id == "spear_teleport" ? 3
                : id == "spear_vault" ? 2
                : id == "spear_dragon" ? 4 : 5;
        }

        /// <summary>
        /// Numbers are formatted in the current culture. string.Format throws if a template refers
        /// to more values than are passed.
        /// </summary>
        private static string Format(string key, params object[] values)
        {
            return string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
        }
    }
}
