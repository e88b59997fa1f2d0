/*
 * Pairs a text size with a palette colour and an italic flag in immutable presets, one for each
 * kind of text on the wood and parchment surfaces.
 */
using UnityEngine;

namespace PRIRONOR.Shared.UI;

/// <summary>Text sizes and colours for the wood-and-parchment interface
/// surfaces.</summary>
internal sealed class MTWoodType
{
    /// <summary>
    /// Text size as passed to the constructor, from 11 for Footer up to 26 for Big.
    /// </summary>
    public readonly float Px;
    public readonly Color Color;
    public readonly bool Italic;

    /// <summary>
    /// Private, so the static presets below are the only instances; italic defaults to false and no
    /// preset here turns it on.
    /// </summary>
    private MTWoodType(float px, Color color, bool italic = false)
    {
        Px = px;
        Color = color;
        Italic = italic;
    }

    /// <summary>
    /// Each preset reads an MTWoodPalette field, and that class initialises its fields when first
    /// used, so the colours are already set when these presets are built.
    /// </summary>
    public static readonly MTWoodType Title = new(16, MTWoodPalette.LightText);
    public static readonly MTWoodType Subtitle = new(12, MTWoodPalette.SoftLightText);
    public static readonly MTWoodType Wood = new(13, MTWoodPalette.WoodText);
    public static readonly MTWoodType WoodSoft = new(13, MTWoodPalette.SoftLightText);
    public static readonly MTWoodType Footer = new(11, MTWoodPalette.Footer);
    public static readonly MTWoodType List = new(12, MTWoodPalette.WoodText);
    public static readonly MTWoodType ListDim = new(12, MTWoodPalette.DimListText);
    public static readonly MTWoodType Button = new(12, MTWoodPalette.LightText);
    public static readonly MTWoodType Tab = new(12, MTWoodPalette.SoftLightText);
    public static readonly MTWoodType SheetTitle = new(16, MTWoodPalette.Ink);
    public static readonly MTWoodType SheetSmall = new(12, MTWoodPalette.Ink);
    public static readonly MTWoodType Sheet = new(13, MTWoodPalette.Ink);
    public static readonly MTWoodType Soft = new(12, MTWoodPalette.SoftInk);
    public static readonly MTWoodType Warning = new(12, MTWoodPalette.WarningInk);
    public static readonly MTWoodType Figure = new(20, MTWoodPalette.Ink);
    public static readonly MTWoodType Big = new(26, MTWoodPalette.Heading);
    public static readonly MTWoodType Gain = new(13, MTWoodPalette.ChipGreenRim);
}
