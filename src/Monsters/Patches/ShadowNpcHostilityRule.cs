/*
 * Can only turn an existing hostile verdict into a non-hostile one, leaving the decision to
 * ShadowWarriorRules with each side's allied-NPC flag and name.
 */
namespace PRIRONOR.Monsters.Patches
{
    internal sealed class ShadowNpcHostilityRule : Foundation.Public.Npc.INpcHostilityRule
    {
        internal const int Order = 20;

        public void Adjust(Character a, Character b, ref bool __result)
        {
            if (!__result || a == null || b == null) return;
            if (Creatures.ShadowWarriorRules.IgnoreNpcHostility(
                IsAlliedNpc(a), a.m_name, IsAlliedNpc(b), b.m_name))
                __result = false;
        }

        private static bool IsAlliedNpc(Character actor)
        {
            // An allied NPC is any character that is not a Player but belongs to the Players
            // faction.
            return !(actor is Player)
                && actor.GetFaction() == Character.Faction.Players;
        }
    }
}
