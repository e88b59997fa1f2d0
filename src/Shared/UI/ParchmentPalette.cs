/*
 * Defines the fixed colours for a wood-and-parchment UI and the text treatments built from them.
 * ParchmentPalette turns packed 24-bit RGB integers into opaque Unity colours once, in static
 * field initializers. ParchmentText pairs a palette colour with a size and a slant flag. Because
 * the treatments read palette fields from another class, first use of ParchmentText runs the
 * palette's initializers before any treatment takes its colour.
 */
using UnityEngine;

namespace PRIRONOR.Shared.UI
{
    // Compact "parchment on wood" palette for page-like UI.
    internal static class ParchmentPalette
    {
        private static Color Hex(int rgb)
        {
            // Shifts and masks out each byte, then divides by 255 to map 0..255 onto 0..1; alpha
            // is always 1. For 0x3B2A1C, red is 59/255 ≈ 0.231, green is 42/255 ≈ 0.165 and blue
            // is 28/255 ≈ 0.110. Bits above the low 24 are masked away.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        // Wood surfaces (backgrounds and edges)
        public static readonly Color Wood = Hex(0x3B2A1C);
        public static readonly Color WoodBorder = Hex(0x6B4D30);
        public static readonly Color List = Hex(0x2C1F14);
        public static readonly Color ListRule = Hex(0x4A3523);
        /// <summary>
        /// SelectedRow and Button hold the same colour but are separate fields, so either can
        /// change without touching the other.
        /// </summary>
        public static readonly Color SelectedRow = Hex(0x5A3F27);
        public static readonly Color Button = Hex(0x5A3F27);
        public static readonly Color ButtonBorder = Hex(0x8D6A40);

        // Parchment surfaces
        public static readonly Color Sheet = Hex(0xECDCB4);
        public static readonly Color SheetBorder = Hex(0xA88A5A);
        /// <summary>
        /// Rule draws lines on the parchment sheet, while ListRule draws lines on the darker wood
        /// list.
        /// </summary>
        public static readonly Color Rule = Hex(0xB89A68);

        // Ink / text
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

        // Status marks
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

    // Text treatments. A treatment is only colour, size and slant.
    internal sealed class ParchmentText
    {
        /// <summary>
        /// Text size for this treatment.
        /// </summary>
        public readonly float Px;
        public readonly Color Color;
        public readonly bool Italic;

        /// <summary>
        /// The constructor is private, so the static instances below are the only treatments. None
        /// of them passes italic, so every one is upright.
        /// </summary>
        private ParchmentText(float px, Color color, bool italic = false)
        {
            this.Px = px;
            this.Color = color;
            this.Italic = italic;
        }

        /// <summary>
        /// Title through Tab use light colours for text on wood. SheetTitle through Big use ink
        /// colours for text on parchment.
        /// </summary>
        public static readonly ParchmentText Title = new ParchmentText(16f, ParchmentPalette.LightText);
        public static readonly ParchmentText Subtitle = new ParchmentText(12f, ParchmentPalette.SoftLightText);
        public static readonly ParchmentText Wood = new ParchmentText(13f, ParchmentPalette.WoodText);
        public static readonly ParchmentText WoodSoft = new ParchmentText(13f, ParchmentPalette.SoftLightText);
        public static readonly ParchmentText Footer = new ParchmentText(11f, ParchmentPalette.Footer);
        public static readonly ParchmentText List = new ParchmentText(12f, ParchmentPalette.WoodText);
        public static readonly ParchmentText ListDim = new ParchmentText(12f, ParchmentPalette.DimListText);
        public static readonly ParchmentText Button = new ParchmentText(12f, ParchmentPalette.LightText);
        public static readonly ParchmentText Tab = new ParchmentText(12f, ParchmentPalette.SoftLightText);
        public static readonly ParchmentText SheetTitle = new ParchmentText(16f, ParchmentPalette.Ink);
        public static readonly ParchmentText SheetSmall = new ParchmentText(12f, ParchmentPalette.Ink);
        public static readonly ParchmentText Sheet = new ParchmentText(13f, ParchmentPalette.Ink);
        public static readonly ParchmentText Soft = new ParchmentText(12f, ParchmentPalette.SoftInk);
        public static readonly ParchmentText Warning = new ParchmentText(12f, ParchmentPalette.WarningInk);
        public static readonly ParchmentText Figure = new ParchmentText(20f, ParchmentPalette.Ink);
        /// <summary>
        /// Big at 26 and Figure at 20 are the two largest sizes, for prominent numbers or headings
        /// on the sheet.
        /// </summary>
        public static readonly ParchmentText Big = new ParchmentText(26f, ParchmentPalette.Heading);
        /// <summary>
        /// Gain takes the green chip rim colour as its text colour, not a colour from the text
        /// group.
        /// </summary>
        public static readonly ParchmentText Gain = new ParchmentText(13f, ParchmentPalette.ChipGreenRim);
    }
}
