/*
 * Defines the fixed colours and text styles the UI draws with. Palette turns packed 24-bit RGB
 * integers into opaque Unity colours once, when the class initializes, and TextStyle pairs a size
 * with one of those colours.
 */
using UnityEngine;

namespace PRIRONOR.Shared.UI
{
	internal static class Palette
	{
		/// <summary>
		/// Takes red from bits 16-23, green from 8-15 and blue from 0-7, scales each by 1/255 into
		/// Color's 0-1 range, and fixes alpha at 1; higher bits are masked off. For example,
		/// 0xFF8000 gives red 1, green about 0.502 and blue 0.
		/// </summary>
		private static Color Hex(int rgb)
		{
			return new Color((float)(rgb >> 16 & 0xFF) / 255f, (float)(rgb >> 8 & 0xFF) / 255f, (float)(rgb & 0xFF) / 255f, 1f);
		}

		public static readonly Color Wood = Hex(3877404);

		public static readonly Color WoodBorder = Hex(7032112);

		public static readonly Color List = Hex(2891540);

		public static readonly Color ListRule = Hex(4863267);

		/// <summary>
		/// SelectedRow and Button come from the same integer, so they look alike, but they are
		/// separate fields and editing one leaves the other unchanged.
		/// </summary>
		public static readonly Color SelectedRow = Hex(5914407);

		public static readonly Color Button = Hex(5914407);

		public static readonly Color ButtonBorder = Hex(9267776);

		public static readonly Color Sheet = Hex(15522996);

		public static readonly Color SheetBorder = Hex(11045466);

		public static readonly Color Rule = Hex(12098152);

		public static readonly Color Ink = Hex(2825488);

		public static readonly Color SoftInk = Hex(6966314);

		public static readonly Color Heading = Hex(5913886);

		public static readonly Color WarningInk = Hex(8010530);

		public static readonly Color LightText = Hex(15785908);

		public static readonly Color WoodText = Hex(15325624);

		public static readonly Color SoftLightText = Hex(14073747);

		public static readonly Color DimListText = Hex(9074008);

		public static readonly Color Footer = Hex(13811092);

		public static readonly Color Highlight = Hex(14727274);

		public static readonly Color BarBack = Hex(13218954);

		public static readonly Color ChipGreen = Hex(14674376);

		public static readonly Color ChipGreenRim = Hex(8231506);

		public static readonly Color ChipRed = Hex(15848120);

		public static readonly Color ChipRedRim = Hex(11559482);

		public static readonly Color ChipGold = Hex(16048032);

		public static readonly Color ChipGoldRim = Hex(13081132);

		public static readonly Color ChipGrey = Hex(14866630);

		public static readonly Color ChipGreyRim = Hex(11049080);

		public static readonly Color RewardFill = Hex(14929823);
	}
	/// <summary>
	/// The constructor is private, so the static instances below are the only styles; none passes
	/// italic, so Italic is false in every one.
	/// </summary>
	internal sealed class TextStyle
	{
		public readonly float Px;

		public readonly Color Color;

		public readonly bool Italic;

		/// <summary>
		/// Reading a Palette field here runs Palette's initializer first, so each colour exists
		/// before any style is built.
		/// </summary>
		public static readonly TextStyle Title = new TextStyle(16f, Palette.LightText);

		public static readonly TextStyle Subtitle = new TextStyle(12f, Palette.SoftLightText);

		public static readonly TextStyle Wood = new TextStyle(13f, Palette.WoodText);

		public static readonly TextStyle WoodSoft = new TextStyle(13f, Palette.SoftLightText);

		public static readonly TextStyle Footer = new TextStyle(11f, Palette.Footer);

		public static readonly TextStyle List = new TextStyle(12f, Palette.WoodText);

		public static readonly TextStyle ListDim = new TextStyle(12f, Palette.DimListText);

		public static readonly TextStyle Button = new TextStyle(12f, Palette.LightText);

		public static readonly TextStyle Tab = new TextStyle(12f, Palette.SoftLightText);

		public static readonly TextStyle SheetTitle = new TextStyle(16f, Palette.Ink);

		public static readonly TextStyle SheetSmall = new TextStyle(12f, Palette.Ink);

		public static readonly TextStyle Sheet = new TextStyle(13f, Palette.Ink);

		public static readonly TextStyle Soft = new TextStyle(12f, Palette.SoftInk);

		public static readonly TextStyle Warning = new TextStyle(12f, Palette.WarningInk);

		public static readonly TextStyle Figure = new TextStyle(20f, Palette.Ink);

		public static readonly TextStyle Big = new TextStyle(26f, Palette.Heading);

		public static readonly TextStyle Gain = new TextStyle(13f, Palette.ChipGreenRim);

		private TextStyle(float px, Color color, bool italic = false)
		{
			Px = px;
			Color = color;
			Italic = italic;
		}
	}
}
