/*
 * Holds the fixed colours of the wood-and-parchment interface as static read-only Unity colours,
 * each built once from a packed 0xRRGGBB integer when the class is first used; MTWoodType takes
 * its text colours from here.
 */
using UnityEngine;

namespace PRIRONOR.Shared.UI;

/// <summary>Colours shared by the wood-and-parchment interface
/// surfaces.</summary>
internal static class MTWoodPalette
{
    /// <summary>
    /// Unpacks a 24-bit value by shifting out each byte and dividing it by 255; for example
    /// 0xFF8000 gives red 1, green 128/255 ≈ 0.502 and blue 0, and alpha stays at 1 because the
    /// three-argument Color constructor sets it.
    /// </summary>
    private static Color Hex(int rgb)
        => new((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f);

    public static readonly Color Wood = Hex(0x3B2A1C);
    public static readonly Color WoodBorder = Hex(0x6B4D30);
    public static readonly Color List = Hex(0x2C1F14);
    public static readonly Color ListRule = Hex(0x4A3523);
    /// <summary>
    /// SelectedRow and Button hold the same value but are separate fields, so retuning one leaves
    /// the other as it is.
    /// </summary>
    public static readonly Color SelectedRow = Hex(0x5A3F27);
    public static readonly Color Button = Hex(0x5A3F27);
    public static readonly Color ButtonBorder = Hex(0x8D6A40);
    public static readonly Color Sheet = Hex(0xECDCB4);
    public static readonly Color SheetBorder = Hex(0xA88A5A);
    public static readonly Color Rule = Hex(0xB89A68);
    public static readonly Color Ink = Hex(0x2B1D10);
    public static readonly Color SoftInk = Hex(0x6A4C2A);
    public static readonly Color Heading = Hex(0x5A3D1E);
    public static readonly Color WarningInk = Hex(0x7A3B22);
    public static readonly Color LightText = Hex(0xF0DFB4);
    public static readonly Color WoodText = Hex(0xE9D9B8);
    public static readonly Color SoftLightText = Hex(0xD6BF93);
    public static readonly Color DimListText = Hex(0x8A7558);
    public static readonly Color Footer = Hex(0xD2BD94);
    public static readonly Color Highlight = Hex(0xE0B86A);
    public static readonly Color BarBack = Hex(0xC9B48A);
    public static readonly Color ChipGreen = Hex(0xDFE9C8);
    public static readonly Color ChipGreenRim = Hex(0x7D9A52);
    public static readonly Color ChipRed = Hex(0xF1D2B8);
    public static readonly Color ChipRedRim = Hex(0xB0623A);
    public static readonly Color ChipGold = Hex(0xF4DFA0);
    public static readonly Color ChipGoldRim = Hex(0xC79A2C);
    public static readonly Color ChipGrey = Hex(0xE2D8C6);
    public static readonly Color ChipGreyRim = Hex(0xA89878);
    public static readonly Color RewardFill = Hex(0xE3CF9F);
}
