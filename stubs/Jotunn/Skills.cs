// Stand-in for Jotunn's SkillManager: a custom skill gets a stable SkillType from its identifier (the game keeps levels by SkillType); its config is kept, and the console's raiseskill takes it by name.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        private readonly Dictionary<Skills.SkillType, SkillConfig> _skills = new Dictionary<Skills.SkillType, SkillConfig>();

        /// <summary>The same identifier always gives the same SkillType, so saved levels stay with their skill.</summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier)) throw new ArgumentException("A skill needs an Identifier.");
            var type = (Skills.SkillType)Math.Abs(skillConfig.Identifier.GetStableHashCode());
            _skills[type] = skillConfig;
            return type;
        }

        /// <summary>The console's raiseskill also takes a custom skill, by its identifier or its name as shown (without spaces).</summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
        private static class CheatRaiseSkillPatch
        {
            private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, float>> Levels =
                AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, float>>("m_levels");

            private static bool Prefix(Skills __instance, string name, float value)
            {
                foreach (KeyValuePair<Skills.SkillType, SkillConfig> skill in Instance._skills)
                {
                    string shown = global::Localization.instance.Localize(skill.Value.Name ?? "").Replace(" ", "");
                    if (!name.Equals(skill.Value.Identifier, StringComparison.OrdinalIgnoreCase) && !name.Equals(shown, StringComparison.OrdinalIgnoreCase)) continue;
                    float level = Mathf.Clamp(__instance.GetSkillLevel(skill.Key) + value, 0f, 100f);
                    Levels(__instance)[skill.Key] = level;
                    global::Console.instance?.Print("Skill increased " + name + ": " + level);
                    return false;
                }
                return true;
            }
        }
    }
}
