/*
 * Registers three custom skills through Jotunn's SkillManager and exposes the skill types it
 * returns. The progression runtime reads these types to raise and query reserve and control, and
 * checks them against SkillType.None first. Register must run before the properties are used;
 * until then they hold the enum's default value.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Magic.Progression
{
    // Registers the reserve, control and meditation skills.
    internal static class MagicReserveSkill
    {
        public static Skills.SkillType Control { get; private set; }
        public static Skills.SkillType Reserve { get; private set; }
        public static Skills.SkillType Meditation { get; private set; }

        /// <summary>
        /// Each skill gets a fixed identifier, localization tokens for its name and description, an
        /// icon from the icon service and an increase step of 1.
        /// </summary>
        public static void Register()
        {
            Reserve = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "elriren.mt.magic.reserve",
                Name = Tr.Token("skill_reserve"),
                Description = Tr.Token("skill_reserve_description"),
                Icon = CreateIcon("reserva"),
                IncreaseStep = 1f
            });
            Control = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "elriren.mt.magic.control",
                Name = Tr.Token("skill_control"),
                Description = Tr.Token("skill_control_description"),
                Icon = CreateIcon("control"),
                IncreaseStep = 1f
            });
            Meditation = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "elriren.mt.magic.meditation",
                Name = Tr.Token("skill_meditation"),
                Description = Tr.Token("skill_meditation_description"),
                Icon = CreateIcon("meditacion"),
                IncreaseStep = 1f
            });
        }

        /// <summary>
        /// Wraps the whole texture in a sprite with a centered pivot. When the icon service finds
        /// no texture, null is returned and passed as the skill's icon.
        /// </summary>
        private static Sprite CreateIcon(string id)
        {
            var texture = IconService.GetIcon(id);
            return texture == null ? null : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
        }
    }
}
