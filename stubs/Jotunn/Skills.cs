// Stand-in for Jotunn's SkillManager: a custom skill gets a stable SkillType from its identifier (the game keeps levels by SkillType); its config is kept.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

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
    }
}
