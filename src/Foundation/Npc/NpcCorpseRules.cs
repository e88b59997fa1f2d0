/*
 * Constants for NPC corpses: a 600-second span, a ZDO key, a loaded cap of 12 and a 2-second fire
 * check interval.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc
{
    internal static class NpcCorpseRules
    {
        public const float Seconds = 600f;
        public const string ZdoKey = "mt_npc_corpse";
        public const int MaxLoaded = 12;
        public const float FireCheckInterval = 2f;
    }
}
