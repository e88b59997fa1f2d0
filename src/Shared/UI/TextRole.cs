/*
 * Fixed set of text styles, each holding a font size in pixels, a ThemePalette colour and an
 * italic flag. The private constructor means these static instances are the only ones, so callers
 * choose a role instead of setting size and colour directly. Wood-panel roles use light colours
 * and sheet roles use ink.
 */
using UnityEngine;

namespace PRIRONOR.Shared.UI {
 internal sealed class TextRole {
  public readonly float Px;
  public readonly Color Color;
  public readonly bool Italic;
  /// <summary>
  /// Italic defaults to false, and none of the roles below sets it.
  /// </summary>
  private TextRole(float px, Color color, bool italic = false) {
   Px = px; Color = color; Italic = italic;
  }

  /// <summary>
  /// Title and SheetTitle share 16 px but differ in colour: light text for wood panels, dark ink
  /// for parchment.
  /// </summary>
  public static readonly TextRole Title = new TextRole(16f, ThemePalette.LightText);
  public static readonly TextRole Subtitle = new TextRole(12f, ThemePalette.SoftLightText);
  public static readonly TextRole Wood = new TextRole(13f, ThemePalette.WoodText);
  public static readonly TextRole WoodSoft = new TextRole(13f, ThemePalette.SoftLightText);
  public static readonly TextRole Footer = new TextRole(11f, ThemePalette.Footer);
  public static readonly TextRole List = new TextRole(12f, ThemePalette.WoodText);
  public static readonly TextRole ListDim = new TextRole(12f, ThemePalette.DimListText);
  public static readonly TextRole Button = new TextRole(12f, ThemePalette.LightText);
  public static readonly TextRole Tab = new TextRole(12f, ThemePalette.SoftLightText);
  public static readonly TextRole SheetTitle = new TextRole(16f, ThemePalette.Ink);
  public static readonly TextRole SheetSmall = new TextRole(12f, ThemePalette.Ink);
  public static readonly TextRole Sheet = new TextRole(13f, ThemePalette.Ink);
  public static readonly TextRole Soft = new TextRole(12f, ThemePalette.SoftInk);
  public static readonly TextRole Warning = new TextRole(12f, ThemePalette.WarningInk);
  public static readonly TextRole Figure = new TextRole(20f, ThemePalette.Ink);
  /// <summary>
  /// Big is the largest role at 26 px; Figure follows at 20 px, both intended for display numbers
  /// or headings.
  /// </summary>
  public static readonly TextRole Big = new TextRole(26f, ThemePalette.Heading);
  /// <summary>
  /// Gain borrows the green chip rim colour instead of a dedicated text colour.
  /// </summary>
  public static readonly TextRole Gain = new TextRole(13f, ThemePalette.ChipGreenRim);
 }
}
