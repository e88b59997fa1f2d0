/*
 * Estimates a player's baseline combat power. It takes the highest level among the listed combat
 * skills and the highest total damage of any inventory item using one of those skills, then passes
 * both with body armor and max health to GuildPower.Baseline.
 */
namespace PRIRONOR.Shared.Progression
{
    using UnityEngine;

    internal static class LocalCombatPower
    {
        static readonly Skills.SkillType[] CombatSkills = { Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Axes, Skills.SkillType.Spears, Skills.SkillType.Polearms, Skills.SkillType.Unarmed, Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Blocking, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic };

        // A cheap estimate, deliberately not a combat simulation: the best
        // proficiency and weapon represent the character's combat ceiling.
        internal static float Read(Player player)
        {
            float skill = 0; float damage = 0;
            for (int i = 0; i < CombatSkills.Length; i++) skill = Mathf.Max(skill, player.GetSkillLevel(CombatSkills[i]));
            var items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Null entries are skipped, as are items that use durability and have none left.
                if (item?.m_shared == null || item.m_shared.m_useDurability && item.m_durability <= 0) continue;
                // Every inventory item counts, not only equipped ones; an item's skill only has to
                // match one in the list.
                for (int j = 0; j < CombatSkills.Length; j++) if (item.m_shared.m_skillType == CombatSkills[j]) damage = Mathf.Max(damage, item.GetDamage().GetTotalDamage());
            }
            return GuildPower.Baseline(skill, damage, player.GetBodyArmor(), player.GetMaxHealth());
        }
    }
}
