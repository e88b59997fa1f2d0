/*
 * Draws the small IMGUI pieces the companion windows share: an icon row of wrapping text, a framed
 * cost panel with label and value, a red icon button, atlas sprites and right-to-left icon
 * buttons. Row and Button take the layout cursor by ref and advance it, so a caller can place
 * several calls one after another without measuring them. Every size goes through Paper.Px with
 * the caller's scale s.
 */
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using Paper = PRIRONOR.Shared.UI.ParchmentUi;
using Skin = PRIRONOR.Shared.UI.ParchmentPalette;
using UnityEngine;

namespace PRIRONOR.Companions.UI;

/// <summary>
/// Shared drawing for the companion windows: icon rows, cost panels and icon buttons, kept beside
/// the skin rather than repeated in each view.
/// </summary>
internal static class CompanionWindowVisuals
{
    /// <summary>
    /// Empty or null text draws nothing and leaves y unchanged, so skipped rows leave no gap.
    /// </summary>
    internal static void Row(ref float y, Rect sheet, CommonUiIcon icon, string text, float s)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        var icon_size = Paper.Px(26f, s);
        var gap = Paper.Px(8f, s);
        var width = sheet.width - icon_size - gap;
        // The row is as tall as its wrapped text but never shorter than the icon. Text that wraps
        // to 40 units next to a 26-unit icon gives a 40-unit row, then y moves down by that plus
        // the 8-unit gap.
        var height = Mathf.Max(icon_size, Paper.Height(text, TextStyle.Soft, s, width));
        CommonUiIcons.Draw(new(sheet.x, y, icon_size, icon_size), icon);
        Paper.Write(new(sheet.x + icon_size + gap, y, width, height), text, TextStyle.Soft, s, TextAnchor.MiddleLeft, true);
        y += height + Paper.Px(8f, s);
    }

    internal static void Cost(Rect area, CommonUiIcon icon, string label, string value, float s)
    {
        // The frame starts 3 units above the area, is 6 units taller and 6 narrower, so it
        // overhangs the top and bottom of the text block.
        Paper.Box(new(area.x, area.y - Paper.Px(3f, s), area.width - Paper.Px(6f, s), area.height + Paper.Px(6f, s)),
            Skin.RewardFill, Skin.SheetBorder, Paper.Line(s), Paper.Px(3f, s));
        // The content is inset 6 units on each side of the original area.
        area = new(area.x + Paper.Px(6f, s), area.y, area.width - Paper.Px(12f, s), area.height);
        var icon_size = Paper.Px(30f, s);
        var gap = Paper.Px(8f, s);
        CommonUiIcons.Draw(new(area.x, area.y + Paper.Px(5f, s), icon_size, icon_size), icon);
        // The label band is 17 units and the value band below it is 23, which together span 40
        // units beside the 30-unit icon drawn 5 units down.
        var text = new Rect(area.x + icon_size + gap, area.y, area.width - icon_size - gap, Paper.Px(17f, s));
        Paper.Write(text, label, TextStyle.Soft, s, TextAnchor.MiddleLeft);
        text.y += Paper.Px(17f, s);
        text.height = Paper.Px(23f, s);
        Paper.Write(text, value, TextStyle.SheetTitle, s, TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// The chip is sized to fit its label plus icon and gap. The whole box is an invisible
    /// GUI.Button with no style, so a click anywhere on the chip counts.
    /// </summary>
    internal static bool Danger(float x, float y, CommonUiIcon icon, string label, float s)
    {
        var icon_size = Paper.Px(20f, s);
        var gap = Paper.Px(6f, s);
        var width = Paper.ButtonWidth(label, s) + icon_size + gap;
        var height = Paper.Px(26f, s);
        var bounds = new Rect(x, y, width, height);
        Paper.Box(bounds, Skin.ChipRed, Skin.ChipRedRim, Paper.Line(s) * 2f, Paper.Px(3f, s));
        CommonUiIcons.Draw(new(bounds.x + gap, bounds.center.y - icon_size / 2f, icon_size, icon_size), icon);
        // The label starts after gap, icon and gap, and its width leaves room for three gaps.
        Paper.Write(new(bounds.x + icon_size + gap * 2f, bounds.y, width - icon_size - gap * 3f, height), label,
            TextStyle.Warning, s, TextAnchor.MiddleCenter);
        return GUI.Button(bounds, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Only draws during Repaint, and a missing sprite or texture draws nothing. The sprite's pixel
    /// rectangle is divided by the texture size to get normalized coordinates, so only that region
    /// of the atlas shows. A 32-pixel-wide region at x 64 of a 256-pixel texture maps to u 0.25
    /// with width 0.125.
    /// </summary>
    internal static void Sprite(Rect r, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        Rect textureRect = sprite.textureRect;
        Texture texture = sprite.texture;
        GUI.DrawTextureWithTexCoords(r, texture, new Rect(textureRect.x / texture.width, textureRect.y / texture.height, textureRect.width / texture.width, textureRect.height / texture.height), true);
    }

    /// <summary>
    /// Lays buttons out from right to left. right is the right edge for the next button. When the
    /// button would cross bounds.x, it wraps to a new line: right resets to bounds.xMax and y drops
    /// by one button height plus a gap. Width is capped at bounds.width, so a wrapped button always
    /// fits. GiftWindow's first call starts at frame.xMax, which puts Cancel rightmost and Send to
    /// its left.
    /// </summary>
    internal static bool Button(ref float right, ref float y, Rect bounds, CommonUiIcon icon, string label, float s, bool gold = false)
    {
        var icon_size = Paper.Px(20f, s);
        var gap = Paper.Px(6f, s);
        var width = Mathf.Min(bounds.width, Paper.ButtonWidth(label, s) + icon_size + gap);
        var height = Paper.Px(26f, s);
        if (right - width < bounds.x)
        {
            right = bounds.xMax;
            y += height + gap;
        }

        right -= width;
        var rect = new Rect(right, y, width, height);
        if (gold)
            Paper.Box(Paper.Grow(rect, Paper.Px(2f, s)), Skin.Highlight, Skin.Highlight, 0f, Paper.Px(4f, s));
        // The button is drawn with no text and returns the click. The icon and label are painted
        // over it afterwards.
        var clicked = Paper.Button(rect, string.Empty, s);
        CommonUiIcons.Draw(new(rect.x + gap, rect.center.y - icon_size / 2f, icon_size, icon_size), icon);
        Paper.Write(new(rect.x + icon_size + gap * 2f, rect.y, width - icon_size - gap * 3f, height), label,
            TextStyle.Button, s, TextAnchor.MiddleCenter);
        // Leaves a gap before the next button's right edge.
        right -= gap;
        return clicked;
    }
}
