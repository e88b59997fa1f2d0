/*
 * Turns a player's skill levels into a body breakdown: the best melee skill, the best ranged
 * skill, the two best work skills, plus blocking, run, jump, swim and sneak, combined with the
 * configured weights by ToukiProgressionRules. Results are cached for one player for the current
 * frame, so several reads in one frame cost one computation. The same skill sets decide which
 * skills count as physical. A restoration adapter hands magical rest for the local player to the
 * progression runtime.
 */
using UnityEngine;
using PRIRONOR.Foundation.Public.Resources;
using SkillType = Skills.SkillType;

namespace PRIRONOR.Touki.Progression
{
    internal static class ToukiBodyReader
    {
        private static Player _cachedPlayer;
        /// <summary>
        /// -1 matches no real frame, so the first Read always computes.
        /// </summary>
        private static int _cachedFrame = -1;
        private static ToukiBodyBreakdown _cachedBody;

        private static readonly SkillType[] MeleeSkills =
        {
            SkillType.Swords,
            SkillType.Knives,
            SkillType.Clubs,
            SkillType.Axes,
            SkillType.Spears,
            SkillType.Polearms,
            SkillType.Unarmed
        };

        private static readonly SkillType[] RangedSkills =
        {
            SkillType.Bows,
            SkillType.Crossbows
        };

        private static readonly SkillType[] WorkSkills =
        {
            SkillType.WoodCutting,
            SkillType.Pickaxes,
            SkillType.Fishing
        };

        public static ToukiBodyBreakdown Read(Player player)
        {
            if (player == null) return default;
            int frame = Time.frameCount;
            if (object.ReferenceEquals(player, _cachedPlayer) && frame == _cachedFrame)
                return _cachedBody;
            float combat = Highest(player, MeleeSkills);
            float ranged = Highest(player, RangedSkills);
            float first = 0f;
            float second = 0f;
            // Keeps the two highest work levels: woodcutting 40, pickaxes 60 and fishing 50 give
            // first 60 and second 50. Equal levels, such as 30 and 30, fill both slots.
            for (int i = 0; i < WorkSkills.Length; i++)
            {
                float level = player.GetSkillLevel(WorkSkills[i]);
                if (level > first)
                {
                    second = first;
                    first = level;
                }
                else if (level > second)
                {
                    second = level;
                }
            }
            // Weights are read from config on every computed frame, so a changed weight applies on
            // the next frame.
            _cachedBody = ToukiProgressionRules.CalculateBodyLevel(
                combat,
                player.GetSkillLevel(SkillType.Blocking),
                player.GetSkillLevel(SkillType.Run),
                player.GetSkillLevel(SkillType.Jump),
                player.GetSkillLevel(SkillType.Swim),
                ranged,
                player.GetSkillLevel(SkillType.Sneak),
                first,
                second,
                ToukiConfig.CombatBodyWeight,
                ToukiConfig.MovementBodyWeight,
                ToukiConfig.DexterityBodyWeight,
                ToukiConfig.WorkBodyWeight);
            _cachedPlayer = player;
            _cachedFrame = frame;
            return _cachedBody;
        }

        // Only these skills translate effort into body; magic, survival
        // and crafting stay outside by design.
        public static bool IsPhysicalSkill(SkillType skill)
        {
            for (int i = 0; i < MeleeSkills.Length; i++)
                if (MeleeSkills[i] == skill) return true;
            for (int i = 0; i < RangedSkills.Length; i++)
                if (RangedSkills[i] == skill) return true;
            for (int i = 0; i < WorkSkills.Length; i++)
                if (WorkSkills[i] == skill) return true;
            return skill == SkillType.Blocking
                || skill == SkillType.Sneak
                || skill == SkillType.Run
                || skill == SkillType.Jump
                || skill == SkillType.Swim;
        }

        private static float Highest(Player player, SkillType[] skills)
        {
            // Starts at 0, so the result is never negative and is 0 when no listed skill has a
            // positive level.
            float best = 0f;
            for (int i = 0; i < skills.Length; i++)
            {
                float level = player.GetSkillLevel(skills[i]);
                if (level > best) best = level;
            }
            return best;
        }
    }

    internal sealed class ToukiBodyRestoration : IBodyRestoration
    {
        internal static readonly ToukiBodyRestoration Instance = new ToukiBodyRestoration();

        /// <summary>
        /// Returns false without consolidating unless a local player exists and its ID matches
        /// playerId.
        /// </summary>
        public bool TryRestore(long playerId, float assimilationFactor)
        {
            Player player = Player.m_localPlayer;
            return player != null
                && player.GetPlayerID() == playerId
                && ToukiProgressionRuntime.ConsolidateMagicalRest(player, assimilationFactor);
        }
    }
}
