/*
 * Maps specific effect icon ids onto a shared family icon id through one fixed table, so many
 * distinct effects draw with the same family icon. Ids missing from the table come back unchanged,
 * and so does null.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Presentation;

public static class ActorEffectFamilies
{
    /// <summary>
    /// Keys match ordinally, so only the exact lowercase ids map. No family id on the right is
    /// itself a key, so one lookup always reaches the final family.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        // Crowd control releases the same outstanding-stagger signal.
        { "effect_paralysis", "effect_stagger" },
        { "effect_overwhelmed", "effect_stagger" },
        // Damage-absorbing defensive surfaces.
        { "effect_arrow_barrier", "effect_shield" },
        { "effect_sacred_barrier", "effect_shield" },
        { "effect_reflect", "effect_shield" },
        { "effect_fortress", "effect_shield" },
        { "effect_stone_armor", "effect_shield" },
        { "effect_resist", "effect_shield" },
        { "effect_immune", "effect_shield" },
        { "effect_warm", "effect_shield" },
        // Recovery and mobility.
        { "effect_vigor", "effect_regeneration" },
        { "effect_rebirth", "effect_regeneration" },
        { "effect_lighten", "effect_speed" },
        { "effect_levitate", "effect_speed" },
        // Offensive amplifiers and sustained attack supplies.
        { "effect_fury", "effect_empower" },
        { "effect_touki", "effect_empower" },
        { "effect_breath", "effect_regeneration" },
        { "effect_evasion", "effect_guard" },
    };

    /// <summary>
    /// Null is checked first because Dictionary.TryGetValue throws on a null key; for example
    /// "effect_touki" returns "effect_empower", while "effect_shield" returns itself.
    /// </summary>
    public static string Icon(string icon) =>
        icon != null && Aliases.TryGetValue(icon, out var family) ? family : icon;
}
