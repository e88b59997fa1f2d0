/*
 * Turns a player's combat readiness into a power score from 0 to 100. EncounterCombatBaseline.Read
 * collects the best combat skill, the strongest usable weapon damage, body armor and maximum
 * health, and Baseline weighs them into one score. Clamp keeps every input and result in range.
 * Combine keeps the higher of that baseline and a rank-unlocked power, which FromLadder reads from
 * a fixed table.
 */
using System;

namespace PRIRONOR.Shared.Progression
{
    internal static class EncounterPowerRules
    {
        private static readonly float[] LadderPower = { 10f, 20f, 35f, 50f, 65f, 80f, 100f };

        internal static float Clamp(float power)
        {
            // NaN or infinite input counts as 0 rather than spreading through later sums.
            if (float.IsNaN(power) || float.IsInfinity(power)) return 0f;
            return Math.Max(0f, Math.Min(100f, power));
        }

        internal static float NearbyPower(float accumulated, float power)
        {
            return Math.Min(Clamp(accumulated), Clamp(power));
        }

        internal static float Baseline(float combatSkill, float weaponDamage, float armor, float maximumHealth)
        {
            // The weights add up to 1, so the result stays within 0 to 100. Example: skill 50,
            // damage 75 (scaled to 50), armor 20, health 135 (scaled to 40) gives 20 + 12.5 + 4 +
            // 6 = 42.5.
            return 0.4f * Clamp(combatSkill)
                + 0.25f * Clamp(weaponDamage * 100f / 150f)
                + 0.2f * Clamp(armor)
                + 0.15f * Clamp((maximumHealth - 25f) * 100f / 275f);
        }

        internal static float FromLadder(int ladderRank)
        {
            // Out-of-range ranks are clamped to the table's ends: -3 gives 10, and 9 gives 100.
            return LadderPower[Math.Max(0, Math.Min(LadderPower.Length - 1, ladderRank))];
        }

        internal static float Combine(float baseline, float unlocked)
        {
            return Math.Max(Clamp(baseline), Clamp(unlocked));
        }
    }

    internal static class EncounterCombatBaseline
    {
        private static readonly Skills.SkillType[] CombatSkills =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Axes, Skills.SkillType.Spears, Skills.SkillType.Polearms,
            Skills.SkillType.Unarmed, Skills.SkillType.Bows,
            Skills.SkillType.Crossbows, Skills.SkillType.Blocking, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic
        };

        internal static float Read(Player player)
        {
            float skill = 0f;
            for (int index = 0; index < CombatSkills.Length; ++index)
                skill = UnityEngine.Mathf.Max(skill, player.GetSkillLevel(CombatSkills[index]));

            float weapon = 0f;
            var items = player.GetInventory().GetAllItems();
            for (int index = 0; index < items.Count; ++index)
            {
                var item = items[index];
                // The && binds tighter than ||, so only broken items that use durability are
                // skipped.
                if (item == null || item.m_shared == null || item.m_shared.m_useDurability && item.m_durability <= 0f)
                    continue;

                for (int skillIndex = 0; skillIndex < CombatSkills.Length; ++skillIndex)
                {
                    if (item.m_shared.m_skillType == CombatSkills[skillIndex])
                    {
                        // Only items trained by a listed skill count, and the highest total damage
                        // wins.
                        weapon = UnityEngine.Mathf.Max(weapon, item.GetDamage().GetTotalDamage());
                        break;
                    }
                }
            }

            return EncounterPowerRules.Baseline(skill, weapon, player.GetBodyArmor(), player.GetMaxHealth());
        }
    }
}
