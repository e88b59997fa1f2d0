using HarmonyLib;
using PRIRONOR.Foundation.Npc;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
namespace PRIRONOR.Magic.Execution.Decoys {
    /// <summary>
    /// Decoys have no faction vanilla could evaluate, so their
    /// hostility is decided here: a decoy is an enemy to every monster
    /// that may target it, and an active decoy regards every untamed,
    /// non-player character outside the players' faction as an enemy.
    /// </summary>
    internal sealed class DecoyHostilityRule : INpcHostilityRule {
        internal const int Order = 10;
        public void Adjust(Character a, Character b, ref bool __result) {
            if (a == null || b == null) return;
            // The decoy side is tested first: when b is a decoy, whether a may target it decides
            // the result.
            if (DecoyInstance.Bodies.TryGetValue(b.GetInstanceID(), out DecoyInstance toB)) {
                __result = toB.Eligible(a);
            } else if (DecoyInstance.Bodies.TryGetValue(a.GetInstanceID(), out DecoyInstance toA)) {
                // Only an active decoy regards anyone as hostile, so a spent one no longer draws
                // fights.
                __result = toA.Active && !b.IsPlayer() && !b.IsTamed() && b.GetFaction() != Character.Faction.Players;
            }
        }
    }
}
