/*
 * Derives a player's spell power and mana cost by multiplying focus, progression, affinity and
 * talent factors, and wears down the held focus after a cast. Each method reads the current weapon
 * on its own, so the three never share state. RecordSuccessfulCast runs wear first and then the
 * progression bookkeeping.
 */
using UnityEngine;
using HarmonyLib;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Casting
{
    /// Weapon stats and cast wear threaded together without coupling their rules.
    internal static class CastFocus
    {
        internal static float Power(Player player, MagicSpellDefinition spell)
        {
            var weapon = player == null ? null : player.GetCurrentWeapon();
            // Without a weapon, quality 1 is passed. Id yields null when there is no usable focus.
            var mastery = Equipment.MagicFocusRules.PowerBonus(Id(weapon), weapon == null ? 1 : weapon.m_quality, spell.School);
            var learned = MagicProgressionRuntime.GetSpellMastery(player, spell);
            var affinity = MagicProgressionRuntime.GetAffinityGrade(player, spell.School);
            var talents = Talents.MagicTalentEffects.Power(player, spell);
            // Factors multiply, so a 0.2 focus bonus with every other factor at 1 gives 1.2 power.
            return (1f + mastery) * MagicSpellMasteryRules.PowerMultiplier(learned)
                * MagicAffinityRules.PowerMultiplier(affinity) * talents;
        }

        internal static float ManaCost(Player player, MagicSpellDefinition spell) =>
            ManaCost(player, spell, spell.ManaCost);

        internal static float ManaCost(Player player, MagicSpellDefinition spell, float nominalCost)
        {
            // This spell costs a flat 35 mana, which bypasses every modifier below.
            if (spell.Id == "presa_gravitatoria") return 35f;
            var weapon = player == null ? null : player.GetCurrentWeapon();
            var focus = Equipment.MagicFocusRules.CostCut(Id(weapon), weapon == null ? 1 : weapon.m_quality, spell.School);
            return Definitions.MagicCastingParityRules.Cost(nominalCost, (int)spell.RequiredRank,
                MagicProgressionRuntime.GetRank(player, spell.School), focus, Public.MagicMastery.CostMultiplier(player), 1f)
                * MagicSpellMasteryRules.CostMultiplier(MagicProgressionRuntime.GetSpellMastery(player, spell))
                * MagicAffinityRules.CostMultiplier(MagicProgressionRuntime.GetAffinityGrade(player, spell.School))
                * Talents.MagicTalentEffects.Cost(player, spell);
        }

        internal static void Wear(Player player, MagicSpellDefinition spell)
        {
            var weapon = player == null ? null : player.GetCurrentWeapon();
            // Only durability-using items whose prefab name starts with "MT_" wear from casting.
            if (weapon == null || weapon.m_dropPrefab == null || !weapon.m_shared.m_useDurability
                || !weapon.m_dropPrefab.name.StartsWith("MT_", System.StringComparison.Ordinal)) return;
            // Wear per cast depends on the spell's required rank, scales with the world durability
            // rate and is clamped at zero.
            weapon.m_durability = Mathf.Max(0f, weapon.m_durability
                - Equipment.MagicFocusRules.DurabilityPerCast(spell.RequiredRank) * Game.m_durabilityRate);
        }

        /// Applies focus wear, then records useful-cast and reserve experience.
        internal static void RecordSuccessfulCast(Player player, MagicSpellDefinition spell, bool usefulEffectConfirmed)
        {
            Wear(player, spell);
            if (usefulEffectConfirmed) MagicProgressionRuntime.RecordUsefulCast(player, spell);
            // Reserve experience uses the nominal spell cost, not the modified one, and is
            // recorded even when no useful effect was confirmed.
            MagicProgressionRuntime.RecordReserveExperience(player, spell.ManaCost);
        }

        private static string Id(ItemDrop.ItemData focus)
        {
            // Yields null when the local player has no magic focus according to HasMagicFocus, so
            // the focus rules receive no item id.
            return focus == null || focus.m_dropPrefab == null
                || !Kernel.MagicActionProvider.HasMagicFocus(Player.m_localPlayer)
                ? null : focus.m_dropPrefab.name;
        }
    }
}
