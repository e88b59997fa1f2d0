/*
 * Wraps one NPC spell id as a power. It scores 3 from just over 6 m up to 30 m when
 * NpcSpellExecution supports the id, and Execute casts it directly for a Humanoid caster,
 * scheduling nothing.
 */
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers;

/// <summary>One of the shared offensive spells (fireball or ice lance), cast through the NPC spell service.</summary>
public sealed class SharedSpellPower : IOrstedPower
{
    public string SpellId { get; }
    /// <summary>
    /// Any id other than bola_fuego is shown with the ice lance name.
    /// </summary>
    public string Name => Tr.Get(SpellId == "bola_fuego" ? "spell_fireball" : "spell_ice_lance");
    public float Cooldown { get; }
    public float Recitation => 0.8f;

    public SharedSpellPower(string id, float cooldown)
    {
        SpellId = id;
        Cooldown = cooldown;
    }

    public float Score(CombatSituation situation)
    {
        return NpcSpellExecution.Supports(SpellId) &&
               situation.Distance > 6f && situation.Distance <= 30f
            ? 3f
            : 0f;
    }

    public void Execute(OrstedBrain brain, CombatSituation situation)
    {
        if (brain.Character is Humanoid humanoid)
        {
            NpcSpellExecution.Cast(humanoid, situation.Target, SpellId, brain.DamageMultiplier);
        }
    }

    public void Resolve(OrstedBrain brain, ref PendingStrike strike)
    {
    }
}
