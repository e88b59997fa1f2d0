using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Talents;

namespace PRIRONOR.Magic.Casting
{
    /// Cooldown and recite timing for a player's spell.
    internal static class CastTiming
    {
        /// Talent-scaled cooldown. `chronosphere` keeps its authored cooldown.
        internal static float Cooldown(Player player, MagicSpellDefinition spell) =>
            spell.Id == "chronosphere"
                ? spell.Cooldown : spell.Cooldown * Talents.MagicTalentProvider.Instance
                    .For(player, (int)spell.School).Cooldown;

        /// The chronosphere recites for a fixed time; other spells scale with control
        /// and with any focus other than the apprentice wand.
        internal static float ReciteDuration(Player player, MagicSpellDefinition spell)
        {
            // This spell always recites for 1.5 seconds, whatever the focus, control or talents.
            if (spell.Id == "chronosphere") return 1.5f;
            var weapon = player == null ? null : player.GetCurrentWeapon();
            // Only a focus with a prefab name other than the apprentice wand counts as focused.
            var focused = weapon != null && weapon.m_dropPrefab != null
                && weapon.m_dropPrefab.name != "MT_VaritaAprendiz";
            return MagicProjectileRules.ChannelDuration(spell,
                MagicCastingParityRules.ReciteTime(spell, Public.MagicMastery.GetControl(player), focused))
                + Talents.MagicTalentCapstone.Preparation(player, spell);
        }
    }
}
