namespace PRIRONOR.Companions.Runtime;

using HarmonyLib;
using PRIRONOR.Companions.Party;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

/// <summary>
/// The companion target rule: a companion that is not hostile drops any target it may not engage.
/// </summary>
internal sealed class CompanionTargetSelectionRule : INpcTargetRule
{
    internal const int Order = 30;

    private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterField =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    public void Filter(BaseAI __instance, ref Character __result)
    {
        // Only MonsterAI targets are filtered; a null result passes through.
        if (__result == null || __instance is not MonsterAI instance) return;
        var owner = CharacterField(instance);
        if (owner == null) return;
        var npc = PartyRoster.Instance.Of(owner);
        if (npc != null)
        {
            // Hostile companions keep any target the game chose.
            if (npc.Hostile) return;
            if (!npc.CanEngage(__result)) __result = null;
        }
    }
}
