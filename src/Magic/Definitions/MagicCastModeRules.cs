/*
 * Decides which cast modes a spell offers and which activation a chosen mode produces. Allowed
 * picks one mode set by testing rules in a fixed priority. Sanitize, Next and Resolve all go
 * through it, so any mode outside that set is treated as Default. Resolve then turns Default into
 * Instant or Selected depending on DefaultIsInstant.
 */
using System;

namespace PRIRONOR.Magic.Definitions;

/// <summary>How one cast is requested. The modes preserve the cast class
/// (projectile, area, self cast, summon or sustained) rather than replacing
/// the spell with a special case.</summary>
public static class MagicCastModeRules
{
    /// <summary>
    /// ProjectileModes and SustainedModes hold the same three modes without Instant, but they are
    /// kept as separate arrays.
    /// </summary>
    private static readonly MagicCastMode[] ProjectileModes =
        { MagicCastMode.Default, MagicCastMode.Hold, MagicCastMode.OnClick };
    private static readonly MagicCastMode[] SustainedModes =
        { MagicCastMode.Default, MagicCastMode.Hold, MagicCastMode.OnClick };
    private static readonly MagicCastMode[] ChargeableModes =
        { MagicCastMode.Default, MagicCastMode.Instant, MagicCastMode.Hold, MagicCastMode.OnClick };
    private static readonly MagicCastMode[] SimpleModes =
        { MagicCastMode.Default, MagicCastMode.Instant, MagicCastMode.OnClick };

    /// <summary>
    /// The order decides the result. A spell with a minimum channel gets ProjectileModes even if
    /// the catalogue lists Instant for it. A catalogue entry beats the Sustained and chargeable
    /// checks. The returned array is a shared instance.
    /// </summary>
    public static MagicCastMode[] Allowed(MagicSpellDefinition? spell)
    {
        if (spell == null) return SimpleModes;
        if (MagicProjectileRules.HasMinimumChannel(spell)) return ProjectileModes;
        if (MagicCastModeCatalog.TryGet(spell.Id, out MagicCastMode[]? modes)) return modes!;
        if (spell.Sustained) return SustainedModes;
        return spell.IsChargeable || spell.CastType == SpellCastType.Channeled
            ? ChargeableModes : SimpleModes;
    }

    public static bool IsAllowed(MagicSpellDefinition? spell, MagicCastMode mode) =>
        Array.IndexOf(Allowed(spell), mode) >= 0;

    public static MagicCastMode Sanitize(MagicSpellDefinition? spell, MagicCastMode mode) =>
        IsAllowed(spell, mode) ? mode : MagicCastMode.Default;

    /// <summary>
    /// The current mode is sanitized before lookup, so a disallowed mode counts as Default. Example
    /// with ProjectileModes: current Instant sanitizes to Default at index 0, and the next mode is
    /// Hold. From OnClick the modulo wraps back to Default.
    /// </summary>
    public static MagicCastMode Next(MagicSpellDefinition spell, MagicCastMode current)
    {
        MagicCastMode[] modes = Allowed(spell);
        int index = Array.IndexOf(modes, Sanitize(spell, current));
        return modes[(index + 1) % modes.Length];
    }

    // The default mode fires at once unless the spell must channel, is sustained,
    // has the default role or is Esculpir.
    public static bool DefaultIsInstant(MagicSpellDefinition? spell) =>
        spell != null && spell.Id != "esculpir" &&
        !MagicProjectileRules.RequiresChannel(spell) &&
        !MagicGrandSpellRules.MustFinishChannel(spell) &&
        !spell.Sustained && spell.Role != default;

    /// <summary>
    /// OnClick maps to Selected. Only Default depends on the spell, through DefaultIsInstant.
    /// </summary>
    public static MagicActivation Resolve(MagicSpellDefinition? spell, MagicCastMode mode)
    {
        switch (Sanitize(spell, mode))
        {
            case MagicCastMode.Instant: return MagicActivation.Instant;
            case MagicCastMode.Hold: return MagicActivation.Hold;
            case MagicCastMode.OnClick: return MagicActivation.Selected;
            default: return DefaultIsInstant(spell)
                ? MagicActivation.Instant : MagicActivation.Selected;
        }
    }

    public static string LabelKey(MagicCastMode mode) => mode switch
    {
        MagicCastMode.Instant => "magic_mode_instant",
        MagicCastMode.Hold => "magic_mode_hold",
        MagicCastMode.OnClick => "magic_mode_click",
        _ => "magic_mode_default"
    };

    public static string DescriptionKey(MagicCastMode mode) => mode switch
    {
        MagicCastMode.Instant => "magic_mode_instant_desc",
        MagicCastMode.Hold => "magic_mode_hold_desc",
        MagicCastMode.OnClick => "magic_mode_click_desc",
        _ => "magic_mode_default_desc"
    };
}
