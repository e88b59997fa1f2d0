/*
 * Holds the cost and timing formulas for casting: mana cost with a per-rank minimum and a school
 * discount, and recitation time for channeled or must-finish spells. It also decides silent-cast
 * eligibility and gives the per-tick rates for sustained spells. Three ids (pilar_tierra, electric
 * and relampago) are treated as sustained without the Sustained flag.
 */
using System;

namespace PRIRONOR.Magic.Definitions;

public static class MagicCastingParityRules
{
    public const float SilentCost = 1.30f;
    public const float ChantPower = 1.25f;
    public const float TapWindow = 0.30f;

    /// <summary>
    /// Both tables have seven entries and are indexed through Rank, which clamps to 0..6.
    /// </summary>
    private static readonly float[] MinimumCost =
        { 10f, 15f, 25f, 40f, 60f, 80f, 110f };

    private static readonly float[] SchoolDiscount =
        { 0f, 0.03f, 0.06f, 0.10f, 0.14f, 0.18f, 0.22f };

    public static bool IsSustained(MagicSpellDefinition? spell) =>
        spell != null && (spell.Sustained || spell.Id == "pilar_tierra" ||
                          spell.Id == "electric" || spell.Id == "relampago");

    /// <summary>
    /// A catalogue cost of zero or less stays zero. Otherwise the cost is raised to the rank
    /// minimum, and the combined multiplier is floored at 0.4 before affinity applies. Example:
    /// cost 20, spell rank 2, school rank 3, focus 0.1 gives max(20,25)=25 × (0.9 × 0.9 = 0.81) =
    /// 20.25, times affinity.
    /// </summary>
    public static float Cost(float catalogueCost, int spellRank, int schoolRank,
        float focusCut, float controlMultiplier = 1f,
        float affinityMultiplier = 1f) =>
        catalogueCost <= 0f ? 0f :
        Math.Max(catalogueCost, MinimumCost[Rank(spellRank)]) *
        Math.Max(0.4f,
            (1f - SchoolDiscount[Rank(schoolRank)]) *
            controlMultiplier * (1f - focusCut)) *
        affinityMultiplier;

    /// <summary>
    /// Control cuts up to 0.6, reached at level 90, and a staff adds 0.2, with the total capped at
    /// 0.75. Example: control 60 with a staff gives 0.4 + 0.2 = 0.6 off the base time. Only rank 6
    /// is floored at 1 s.
    /// </summary>
    public static float ReciteTime(MagicSpellDefinition? spell, float controlLevel,
        bool staff)
    {
        if (spell == null || (spell.CastType != SpellCastType.Channeled &&
                              !MagicGrandSpellRules.MustFinishChannel(spell)))
        {
            return 0f;
        }
        // These ids and selected utility spells keep their own CastTime or a fixed time, and skip
        // the reduction entirely.
        if (spell.Id == "destello") return spell.CastTime;
        if (spell.Id == "chronosphere") return 1.5f;
        if (UtilitySpellRules.IsSelectedSpell(spell.Id)) return spell.CastTime;
        MagicRank rank = spell.RequiredRank;
        float baseTime = MagicGrandSpellRules.BaseRecite(spell.RequiredRank);
        float reduction = Math.Min(0.75f,
            Math.Min(0.6f, Math.Max(0f, controlLevel) / 150f) +
            (staff ? 0.2f : 0f));
        float time = baseTime * (1f - reduction);
        return (int)rank < 6 ? time : Math.Max(1f, time);
    }

    /// <summary>
    /// A spell can be cast silently only if it is channeled, rank 4 or below, and the school rank
    /// is at least two above it.
    /// </summary>
    public static bool CanCastSilently(MagicSpellDefinition? spell, int schoolRank) =>
        spell != null && spell.Id != "chronosphere" &&
        !MagicProjectileRules.HasMinimumChannel(spell) &&
        spell.CastType == SpellCastType.Channeled && (int)spell.RequiredRank <= 4 &&
        schoolRank >= (int)spell.RequiredRank + 2;

    public static float SustainInterval(string id) =>
        id == "pilar_tierra" ? 0.10f : id == "electric" ? 0.12f : TapWindow;

    public static float SustainPower(string id) =>
        id == "electric" ? .30f : .45f;

    public static float SustainMaximum(string id, int rank) =>
        id == "relampago" ? 2.5f + (rank >= 6 ? .5f : 0f) : 0f;

    public static float SustainCost(string id, float cost, float elapsed, int rank)
    {
        float rate = id == "pilar_tierra" ? .08f : id == "electric" ? .12f :
            id == "relampago" ? .15f : .25f;
        float max = SustainMaximum(id, rank);
        // Only relampago has a nonzero maximum. Example at rank 6: max is 3 s, and at 1.5 s
        // elapsed the charge is 1.5, so the tick costs cost × 0.15 × 1.5.
        float charge = max > 0f ? 1f + Math.Max(0f, Math.Min(1f, elapsed / max)) : 1f;
        return cost * rate * charge;
    }

    private static int Rank(int rank) => Math.Max(0, Math.Min(6, rank));
}
