/*
 * Opaque UI colours built from 24-bit RGB integers and grouped for wood panels, parchment sheets,
 * ink, light text on wood, and chips. Every field is a static readonly value computed by Hex, so
 * no field depends on another field being set first. Several entries share a value, so changing
 * one does not change the others.
 */
using UnityEngine;

namespace PRIRONOR.Shared.UI {
 internal static class ThemePalette {
  /// <summary>
  /// Each byte is masked and divided by 255, and alpha is always 1; for example 0xFF8000 gives
  /// about (1, 0.502, 0, 1), and bits above 24 are ignored.
  /// </summary>
  private static Color Hex(int rgb) {
   return new Color(((rgb>>16)&0xFF)/255f, ((rgb>>8)&0xFF)/255f, (rgb&0xFF)/255f, 1f);
  }

  // Madera.
  public static readonly Color Wood = Hex(0x3B2A1C);
  public static readonly Color WoodBorder = Hex(0x6B4D30);
  public static readonly Color List = Hex(0x2C1F14);       // fila no seleccionada
  public static readonly Color ListRule = Hex(0x4A3523);   // filete entre filas
  public static readonly Color SelectedRow = Hex(0x5A3F27);
  /// <summary>
  /// Button has the same value as SelectedRow; they are separate fields so each can be changed on
  /// its own.
  /// </summary>
  public static readonly Color Button = Hex(0x5A3F27);
  public static readonly Color ButtonBorder = Hex(0x8D6A40);

  // Pergamino.
  public static readonly Color Sheet = Hex(0xECDCB4);
  public static readonly Color SheetBorder = Hex(0xA88A5A);
  public static readonly Color Rule = Hex(0xB89A68);

  // Tinta.
  public static readonly Color Ink = Hex(0x2B1D10);
  public static readonly Color SoftInk = Hex(0x6A4C2A);     // datos secundarios
  public static readonly Color Heading = Hex(0x5A3D1E);
  public static readonly Color WarningInk = Hex(0x7A3B22);  // avisos

  // Textos sobre madera.
  public static readonly Color LightText = Hex(0xF0DFB4);
  public static readonly Color WoodText = Hex(0xE9D9B8);
  public static readonly Color SoftLightText = Hex(0xD6BF93);
  public static readonly Color DimListText = Hex(0x8A7558);
  public static readonly Color Footer = Hex(0xD2BD94);    // pie de página

  /// <summary>
  /// Highlight and BarBack do not belong to any of the commented groups above.
  /// </summary>
  public static readonly Color Highlight = Hex(0xE0B86A);
  public static readonly Color BarBack = Hex(0xC9B48A);

  /// <summary>
  /// Each chip pairs a light fill with a darker rim of the same hue; TextRole.Gain reuses
  /// ChipGreenRim as a text colour.
  /// </summary>
  public static readonly Color ChipGreen = Hex(0xDFE9C8);
  public static readonly Color ChipGreenRim = Hex(0x7D9A52);
  public static readonly Color ChipRed = Hex(0xF1D2B8);
  public static readonly Color ChipRedRim = Hex(0xB0623A);
  public static readonly Color ChipGold = Hex(0xF4DFA0);
  public static readonly Color ChipGoldRim = Hex(0xC79A2C);
  public static readonly Color ChipGrey = Hex(0xE2D8C6);
  public static readonly Color ChipGreyRim = Hex(0xA89878);
  /// <summary>
  /// RewardFill is a parchment-like tone kept separate from Sheet.
  /// </summary>
  public static readonly Color RewardFill = Hex(0xE3CF9F);
 }
}
