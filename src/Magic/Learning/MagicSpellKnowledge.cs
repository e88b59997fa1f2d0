/*
 * Player-level wrappers over MagicSpellKnowledgeRules that act on the player's m_customData and
 * answer false for a null player without consulting the rules.
 */
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Learning
{
    internal static class MagicSpellKnowledge
    {
        public static bool Knows(Player player, MagicSpellDefinition spell)
        {
            return player != null && MagicSpellKnowledgeRules.Knows(player.m_customData, spell);
        }

        public static bool Learn(Player player, MagicSpellDefinition spell)
        {
            return player != null && MagicSpellKnowledgeRules.Learn(player.m_customData, spell);
        }
    }
}
