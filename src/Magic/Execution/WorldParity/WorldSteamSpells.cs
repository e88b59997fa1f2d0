/*
 * Steam spell: fills a large smoke cloud one metre above the caster, adds a water-surface visual,
 * and reports the cast as useful whenever a caster exists.
 */
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.WorldParity;
internal static class WorldSteamSpells
{
    internal static SpellOutcome Steam(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed; var c = p.transform.position;
        FireVfx.Smoke(c + Vector3.up, 12f, 80, 20f, 15f); MagicFx.Visual("vfx_water_surface", c, 2f);
        return SpellOutcome.Useful;
    }
}
