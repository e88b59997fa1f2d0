/*
 * Draws a set of immediate-mode GUI pieces: framed windows, tabs, list rows, gold sheets, buttons,
 * fields, bars and tilted tiles, each sized by a design measure times K times the screen scale s.
 * Every framed shape goes through Box, which snaps the rect to whole pixels and calls Shape; Shape
 * either fills flat or nine-slices one lazily built rounded texture tinted through GUI.color. Text
 * goes through Write, Width and Height, which all reconfigure one shared GUIStyle and share cached
 * number formatting and ellipsis results. Tab records the active tab's rect and frame, and Panel
 * reads them in the same frame to merge the two edges, so the tab must be drawn before its panel.
 * Painting happens only on Repaint events, while the invisible GUI.Button calls run on every event
 * to catch clicks.
 */
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Presentation;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Shared.UI
{
    // Immediate-mode drawing helpers: wood windows, tabs, lists, gold sheets and buttons.
    internal static class et
    {
        /// <summary>
        /// Every design measure is multiplied by K and then by the scale s, so Px(12, 1) = 18
        /// pixels.
        /// </summary>
        public const float K = 1.5f;

        /// <summary>
        /// These are design units, not pixels; they only become pixels through Px.
        /// </summary>
        private const float WindowPad    = 12f,  WindowBorder = 2f, WindowRadius = 6f,  SheetRadius = 3f;
        private const float IconSide    = 34f,   IconGap     = 8f;
        private const float TitleLine   = 34f,   SubLine     = 15f, TitleMargin  = 2f, SubMargin = 10f;
        private const float ButtonPadX   = 10f,  ButtonGap    = 8f;
        public  const float ButtonHeight = 26f;
        public  const float RowHeight    = 25f,   TabHeight    = 25f;

        /// <summary>
        /// For example, Px(10, 0.5) = 10 × 1.5 × 0.5 = 7.5 pixels.
        /// </summary>
        public static float Px(float css, float s) { return css * K * s; }

        /// <summary>The 1 px rule, at least one pixel at every scale.</summary>
        public static float Line(float s) { return Mathf.Max(1f, Px(0.67f, s)); }

        /// <summary>
        /// Shrinks only when the size plus a 12 pixel margin on each side does not fit, and never
        /// enlarges. For example, an 800×900 window on a 1280×720 screen gives min(1, 1256/800,
        /// 696/900) = 0.773.
        /// </summary>
        public static float Scale(float width, float height)
        {
            return Mathf.Min(1f, (Screen.width - 24f) / width, (Screen.height - 24f) / height);
        }

        /// <summary>
        /// Only s is applied here, not K, so width and height are the same unscaled pixel sizes
        /// that Scale measured.
        /// </summary>
        public static Rect Centered(float width, float height, float s)
        {
            float w = width * s, h = height * s;
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        /// <summary>The window chrome; returns the content inside it.</summary>
        public static Rect Window(Rect r, float s)
        {
            // The inset is (12 + 2) × 1.5 × s, which is 21 pixels on every side at s = 1.
            Box(r, eq.Wood, eq.WoodBorder, Px(WindowBorder, s), Px(WindowRadius, s));
            float pad = Px(WindowPad + 2f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>The window's arms and name, centred at the top of its content.</summary>
        public static float Header(Rect c, float s, Texture2D icon, string title, string subtitle)
        {
            // Without an icon, the side and gap are zero, so the title alone is centred.
            float side    = icon != null ? Px(IconSide, s) : 0f;
            float gap     = icon != null ? Px(IconGap, s) : 0f;
            // Capping the width keeps icon plus title inside the content; a longer title is then
            // ellipsised by Write.
            float titleW  = Mathf.Min(Width(title, er.Title, s), c.width - side - gap);
            // Centres the icon, gap and title as one group. With a centre of 400, side 51, gap 12
            // and title 200, left = 400 − 131.5 = 268.5.
            float left    = c.center.x - (side + gap + titleW) / 2f;
            float titleH  = Px(TitleLine, s);
            // The texture is only painted on Repaint, like every other drawing here.
            if (icon != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(left, c.y, side, side), icon, ScaleMode.ScaleToFit, true);
            // The 2 extra pixels stop a title measured at exactly titleW from being cut by
            // Clipped's width test.
            Write(new Rect(left + side + gap, c.y, titleW + 2f, titleH), title, er.Title, s, TextAnchor.MiddleLeft);

            // True centre, not a left-aligned inset: a left-aligned line here starts
            // beneath the title and sticks out to the right of it.
            if (string.IsNullOrEmpty(subtitle)) return titleH + Px(10f, s);
            // The subtitle sits 2 units under the title line and spans the full content width,
            // whatever the icon does.
            float subY = c.y + titleH + Px(2f, s), subH = Px(SubLine, s);
            Write(new Rect(c.x, subY, c.width, subH), subtitle, er.Subtitle, s, TextAnchor.UpperCenter);
            // Returns the height used, so callers can place content below it. At s = 1 that is 51
            // + 27 × 1.5 = 91.5, against 66 when there is no subtitle.
            return titleH + Px(10f + SubLine + 2f, s);
        }

        /// <summary>Text width plus padding, and room for the icon when one is drawn.</summary>
        public static float ButtonWidth(string text, float s, CommonUiIcon? icon = null)
        {
            // The 24 extra units match the 18-unit icon plus its 6-unit gap that Button reserves.
            return Width(text, er.Button, s) + Px(22f + (icon != null ? 24f : 0f), s);
        }

        /// <summary>Wooden button face, darkened while hovered and faded while disabled.</summary>
        public static bool Button(Rect r, string text, float s, CommonUiIcon? icon = null)
        {
            // Hover is ignored while disabled, so a disabled face never darkens.
            var hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            var fill  = hover ? Color.Lerp(eq.Button, eq.ButtonBorder, 0.35f) : eq.Button;
            var tint  = GUI.color;
            // Only the alpha of the current tint is halved; Fill and Shape multiply by it, so the
            // whole face fades. The tint is restored at the end.
            if (!GUI.enabled) GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * 0.5f);
            Box(r, fill, eq.ButtonBorder, Line(s), Px(SheetRadius, s));
            // The label keeps the button's rect except for the strip taken by the icon on the
            // left.
            var label = r;
            if (icon != null)
            {
                float side = Px(18f, s), gap = Px(6f, s);
                CommonUiIcons.Draw(new Rect(r.x + gap, r.center.y - side / 2f, side, side), icon.Value);
                label.xMin += side + gap;
            }
            Write(label, text, er.Button, s, TextAnchor.MiddleCenter);
            GUI.color = tint;
            // The invisible button is laid over the drawn face after painting and does the click
            // handling.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>A button laid out from the right: moves x left past the button and a gap.</summary>
        public static bool ButtonRight(ref float x, float y, string text, float s, CommonUiIcon? icon = null)
        {
            // x is the right edge on entry. With x = 600, w = 100 and a 12 pixel gap at s = 1, the
            // button spans 500 to 600 and x leaves as 488.
            float w = ButtonWidth(text, s, icon);
            x -= w;
            bool pressed = Button(new Rect(x, y, w, Px(ButtonHeight, s)), text, s, icon);
            x -= Px(ButtonGap, s);
            return pressed;
        }

        /// <summary>A wood tab: the active one stands one line taller and rises into the framed list below.
        /// Returns true once when clicked.</summary>
        public static bool Tab(ref float x, float y, string text, bool active, float s, CommonUiIcon? icon = null)
        {
            // The width is the text plus 22 units, with 22 more when there is an icon.
            float w = Width(text, er.Tab, s) + Px(22f, s) + (icon != null ? Px(22f, s) : 0f);
            float h = Px(TabHeight, s), line = Line(s);
            float gap = Px(4f, s);
            var target = new Rect(x, y, w, h);
            // The active box reaches down by the gap plus one line, over the panel's top border.
            // An inactive box starts 2 units lower and stops one gap below, so the active tab
            // stands taller. At s = 1 that is a 44.5 pixel active box against a 40.5 pixel
            // inactive one starting 3 pixels down.
            var box = active
                ? new Rect(target.x, target.y, target.width, target.height + gap + line)
                : new Rect(target.x, target.y + Px(2f, s), target.width, target.height - Px(2f, s) + gap);

            var face = active ? eq.List
                : target.Contains(Event.current.mousePosition) ? eq.SelectedRow : eq.Wood;
            // The corner radius reuses the gap.
            Box(box, face, eq.WoodBorder, line, gap);
            float textPadding = icon != null ? Px(22f, s) : 0f;
            if (icon != null) CommonUiIcons.Draw(
                new Rect(target.x + Px(5f, s), box.y + Px(4f, s), Px(17f, s), Px(17f, s)), icon.Value);
            // The text height runs from the box's top to the target's bottom, so the label is
            // centred in the visible face of either kind of tab.
            Write(new Rect(target.x + textPadding, box.y, target.width - textPadding, h - (box.y - target.y)),
                text, active ? er.Wood : er.Tab, s, TextAnchor.MiddleCenter);
            if (active)
            {
                // Panel reads these two fields to open its edge under this tab in the same frame.
                _activeTab = target;
                _activeTabFrame = Time.frameCount;
            }
            // Advances x past the tab plus 3 units of spacing.
            x += w + Px(3f, s);
            return GUI.Button(target, GUIContent.none, GUIStyle.none);
        }

        /// <summary>A tab that wraps onto a second row when the row is full, so a cut-off tab is
        /// never drawn past the window's edge. Returns true once when clicked.</summary>
        public static bool WrappedTab(ref float x, ref float y, Rect bounds, string text, bool active,
            float s, CommonUiIcon icon)
        {
            // The 44 units equal Tab's own padding with an icon (22 + 22). A tab wraps only when
            // it would pass the right edge and the row already holds something beyond 8 units in,
            // so a lone over-wide tab stays put.
            float w = Width(text, er.Tab, s) + Px(44f, s);
            if (x + w > bounds.xMax && x > bounds.x + Px(8f, s))
            {
                // A new row starts 6 units in and 28 units lower.
                x = bounds.x + Px(6f, s);
                y += Px(28f, s);
            }
            return Tab(ref x, y, text, active, s, icon);
        }

        /// <summary>A bottom button that wraps onto a second row when the row is full.</summary>
        public static bool WrappedButton(ref float right, ref float y, Rect bounds, string text,
            float s, CommonUiIcon icon)
        {
            // Wraps when the button's left edge would fall left of the bounds. right resets to the
            // right edge and y drops 34 units, the 26-unit button height plus 8.
            if (right - ButtonWidth(text, s, icon) < bounds.x)
            {
                right = bounds.xMax;
                y += Px(34f, s);
            }
            return ButtonRight(ref right, y, text, s, icon);
        }

        /// <summary>The solid panel behind list text; returns the content inside it.</summary>
        public static Rect Panel(Rect r, float s)
        {
            Box(r, eq.List, eq.WoodBorder, Line(s), Px(4f, s));
            // The seam is only opened for a tab drawn in this same frame whose bottom lies within
            // 2 units of the panel's top.
            if (_activeTabFrame == Time.frameCount && Mathf.Abs(_activeTab.yMax - r.y) <= Px(2f, s))
            {
                // Open the panel's top edge under the active tab so the two read as one.
                float line = Line(s);
                // The fill spans the tab's inner width, inside its side borders, from one line
                // above the panel top and three lines tall, covering both the tab's lower edge and
                // the panel border.
                Fill(new Rect(_activeTab.x + line, r.y - line, _activeTab.width - 2f * line, 3f * line),
                    eq.List);
            }
            // The content is inset 6 units on each side.
            float p = Px(6f, s);
            return new Rect(r.x + p, r.y + p, r.width - 2f * p, r.height - 2f * p);
        }

        /// <summary>A list's box with square corners.</summary>
        public static Rect List(Rect r, float s)
        {
            // A radius of 0 makes Shape flat-fill, giving square corners.
            Box(r, eq.List, eq.WoodBorder, Line(s), 0f);
            float m = Px(4f, s);
            return new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m);
        }

        /// <summary>One row: square edges on the panel, a rule under each, the selected row
        /// lifted in light wood. Returns true once when clicked.</summary>
        public static bool Row(Rect r, float s, string left, string right, bool selected, bool dim, Sprite icon)
        {
            // The selected fill takes priority over the hover fill.
            if (selected) Fill(r, eq.SelectedRow);
            else if (r.Contains(Event.current.mousePosition)) Fill(r, eq.ListRule);
            Fill(new Rect(r.x, r.yMax - Line(s), r.width, Line(s)), eq.ListRule);

            // A dim row switches to the ListDim style and draws its icon at half alpha.
            var f = dim ? er.ListDim : er.List;
            float left_x = r.x + Px(6f, s);
            if (icon != null)
            {
                // The icon is a square of row height minus 6 units, placed 3 units from the top,
                // so it is vertically centred.
                float side = r.height - Px(6f, s);
                DrawSprite(new Rect(left_x, r.y + Px(3f, s), side, side), icon, dim ? 0.5f : 1f);
                left_x += side + Px(6f, s);
            }
            // The right text keeps its full measured width and the left text takes what remains,
            // so only the left side gets ellipsised.
            float rightW = string.IsNullOrEmpty(right) ? 0f : Width(right, f, s) + Px(6f, s);
            Write(new Rect(left_x, r.y, r.xMax - left_x - rightW - Px(6f, s), r.height), left, f, s);
            if (rightW > 0f)
                Write(new Rect(r.xMax - rightW - Px(6f, s), r.y, rightW, r.height), right, f, s,
                    TextAnchor.MiddleRight);
            // The invisible button over the whole row makes the entire row clickable.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>A stat pill: a fully rounded rect with a thin rim.</summary>
        public static float Chip(float centerX, float y, string text, Color fill, Color rim, float s)
        {
            // A radius of half the height rounds the ends fully; Shape also caps the radius at
            // half the shorter side.
            float w = Width(text, er.SheetSmall, s) + Px(16f, s);
            float h = Px(18f, s);
            var r = new Rect(centerX - w / 2f, y, w, h);
            Box(r, fill, rim, Line(s), h / 2f);
            Write(r, text, er.SheetSmall, s, TextAnchor.MiddleCenter);
            // Returns the width so callers can lay chips side by side.
            return w;
        }

        /// <summary>A gold sheet; returns where its text begins.</summary>
        public static Rect Sheet(Rect r, float s)
        {
            Box(r, eq.Sheet, eq.SheetBorder, Line(s), Px(SheetRadius, s));
            // Insets the text 12 units left and right and 10 units top and bottom.
            return new Rect(r.x + Px(WindowPad, s), r.y + Px(10f, s), r.width - Px(24f, s), r.height - Px(20f, s));
        }

        /// <summary>A sheet's title and its paragraph underneath, a 1 px rule under the paragraph.</summary>
        public static void SheetTitle(ref float y, Rect sheet, string title, string sub, float s)
        {
            // The title is given at least 20 units of height even when it measures shorter, and it
            // wraps within the sheet width.
            float titleH = Mathf.Max(Px(20f, s), Height(title, er.SheetTitle, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, titleH), title, er.SheetTitle, s, TextAnchor.UpperLeft, true);
            y += titleH + Px(TitleMargin, s);
            // Without a subtitle there is no rule, and y only moves by the title plus its margin.
            if (string.IsNullOrEmpty(sub)) return;
            float subH = Mathf.Max(Px(SubLine, s), Height(sub, er.Soft, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, subH), sub, er.Soft, s, TextAnchor.UpperLeft, true);
            y += subH + Px(5f, s);
            Fill(new Rect(sheet.x, y, sheet.width, Line(s)), eq.Rule);
            y += Px(8f, s);
        }

        /// <summary>A block of body text that advances the column; an icon, when given, shares
        /// the block's left edge and the text starts after it, rather than floating beside it.</summary>
        public static void Paragraph(ref float y, Rect sheet, string text, er style, float s,
            float margin = 8f, CommonUiIcon? icon = null)
        {
            // Empty text draws nothing, not even the icon, and leaves y unchanged.
            if (string.IsNullOrEmpty(text)) return;
            if (icon != null)
            {
                float side = Px(22f, s);
                CommonUiIcons.Draw(new Rect(sheet.x, y, side, side), icon.Value);
                // sheet is a struct passed by value, so this narrowing only affects the local rect
                // and not the caller's.
                sheet.xMin += side + Px(6f, s);
            }
            float h = Height(text, style, s, sheet.width);
            // With an icon, the block is at least the icon's height, so the next block cannot
            // overlap it.
            if (icon != null) h = Mathf.Max(h, Px(22f, s));
            Write(new Rect(sheet.x, y, sheet.width, h), text, style, s, TextAnchor.UpperLeft, true);
            y += h + Px(margin, s);
        }

        /// <summary>A gold sheet's line: caption left, value right with the coin.</summary>
        public static void GoldField(ref float y, Rect sheet, string label, int gold, float s, er figure = null)
        {
            // figure styles only the amount; the caption always uses the Sheet style. The line
            // height is at least 17 units, or 1.25 times the figure style's Px if that is larger.
            var f = figure ?? er.Sheet;
            float h = Mathf.Max(Px(17f, s), Px(f.Px * 1.25f, s));
            // The caption is limited to the left 65%, while the amount is right-aligned across the
            // full width.
            Write(new Rect(sheet.x, y, sheet.width * 0.65f, h), label, er.Sheet, s);
            Gold(new Rect(sheet.x, y, sheet.width, h), gold, f, s, TextAnchor.MiddleRight);
            y += h + Px(4f, s);
        }

        /// <summary>Serif digits plus the coin; returns the width drawn.</summary>
        public static float Gold(Rect r, int gold, er style, float s, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            // The coin's side is the style's Px plus 1, in units.
            string text = Number(gold);
            float side = Px(style.Px + 1f, s);
            float gap = Px(4f, s);
            float w = Width(text, style, s);
            float total = side + gap + w;
            // Any anchor other than MiddleRight or MiddleCenter is treated as left-aligned.
            float x = anchor == TextAnchor.MiddleRight ? r.xMax - total
                                : anchor == TextAnchor.MiddleCenter ? r.center.x - total / 2f : r.x;
            // The coin is snapped to whole pixels. With a style Px of 13 at s = 1 the side is 21.
            // The text still starts after the unrounded side.
            float icon = Mathf.Round(side);
            CommonUiIcons.Draw(
                new Rect(Mathf.Round(x), Mathf.Round(r.center.y - icon / 2f), icon, icon),
                CommonUiIcon.Coins);
            Write(new Rect(x + side + gap, r.y, w + 2f, r.height), text, style, s);
            // Returns the width of coin, gap and digits together.
            return total;
        }

        /// <summary>Single lines are ellipsised to fit; wrapping text is drawn whole.</summary>
        public static void Write(Rect r, string text, er style, float s,
            TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
        {
            var gs = Style(style, s, anchor, wrap);
            // Single-line text goes through Clipped at the rect's width; wrapped text is passed
            // through whole.
            GUI.Label(r, wrap ? text : Clipped(text, gs, r.width), gs);
        }

        public static float Width(string text, er style, float s)
        {
            // Measures as a single unwrapped line, the same way Write lays out non-wrapping text.
            var gs = Style(style, s, TextAnchor.MiddleLeft, false);
            return gs.CalcSize(Content(text)).x;
        }

        /// <summary>Wrapping text's height at a width, measured with the same style it is drawn with.</summary>
        public static float Height(string text, er style, float s, float width)
        {
            // Measuring and drawing share one style object, so font and size match what Write will
            // use.
            var gs = Style(style, s, TextAnchor.UpperLeft, true);
            return gs.CalcHeight(Content(text), width);
        }

        public static void Fill(Rect r, Color c)
        {
            // Paints only on Repaint. The colour's alpha is multiplied by the current tint's
            // alpha, so fades such as a disabled button carry through, and the tint is restored
            // afterwards.
            if (Event.current.type != EventType.Repaint) return;
            var tint = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * tint.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = tint;
        }

        public static void Box(Rect r, Color fill, Color border, float thickness, float radius = 0f)
        {
            // The border shape is drawn at full size and the fill is drawn over it, inset by the
            // thickness. The thickness is rounded and kept at least 1 pixel.
            r = Whole(r);
            thickness = Mathf.Max(1f, Mathf.Round(thickness));
            Shape(r, border, radius);
            // The inner radius shrinks by the thickness so both curves stay concentric; radius 9
            // with thickness 3 gives an inner radius of 6.
            Shape(new Rect(r.x + thickness, r.y + thickness, r.width - 2f * thickness, r.height - 2f * thickness),
                fill, Mathf.Max(0f, radius - thickness));
        }

        /// <summary>Draws only the sprite's own region of its texture.</summary>
        private static void DrawSprite(Rect r, Sprite sprite, float alpha)
        {
            // Sprite texture rects are in pixels, and the UVs divide them by the texture size. A
            // 32×32 rect at (64, 0) in a 256×256 texture becomes (0.25, 0, 0.125, 0.125).
            if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
            var tr = sprite.textureRect;
            var tex = sprite.texture;
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            var tint = GUI.color;
            // The tint is white, so the sprite keeps its own colours and only its alpha is scaled.
            GUI.color = new Color(1f, 1f, 1f, tint.a * alpha);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
            GUI.color = tint;
        }

        // OnGUI runs every frame; cache formatting and measuring.
        private static readonly GUIContent Measure = new GUIContent();
        /// <summary>
        /// Cleared wholesale once it passes 256 entries, so its size stays bounded.
        /// </summary>
        private static readonly Dictionary<int, string> Numbers = new Dictionary<int, string>();

        /// <summary>
        /// Entries are keyed by text alone; the stored width and font size must match, or the
        /// result is recomputed and overwritten.
        /// </summary>
        private sealed class Clip { public int Width, Size; public string Result; }
        private static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();

        /// <summary>
        /// Shared buffers that NineSlice refills on every call instead of allocating.
        /// </summary>
        private static readonly float[] SliceX = new float[4], SliceY = new float[4], SliceU = new float[4];
        /// <summary>
        /// Starts at −1 so no frame matches before an active tab has been drawn.
        /// </summary>
        private static int _activeTabFrame = -1;
        private static Rect _activeTab;
        /// <summary>
        /// Eight rotations in degrees, cycled by index.
        /// </summary>
        private static readonly float[] Tilts = { -1.6f, 1.2f, -0.7f, 1.7f, -1.2f, 0.6f, 1.4f, -1f };

        private static string Number(int value)
        {
            string s;
            if (Numbers.TryGetValue(value, out s)) return s;
            if (Numbers.Count > 256) Numbers.Clear();
            // Uses the current culture's group separator; under en-US, 1234567 becomes
            // "1,234,567".
            s = value.ToString("N0", CultureInfo.CurrentCulture);
            Numbers[value] = s;
            return s;
        }

        /// <summary>Ellipsise to the pixel width.</summary>
        private static string Clipped(string text, GUIStyle style, float width)
        {
            // Null or empty text, and widths of 1 pixel or less, are returned untouched.
            if (string.IsNullOrEmpty(text) || width <= 1f) return text;
            // The width is truncated to whole pixels for the cache check.
            int w = (int)width, size = style.fontSize;
            Clip c;
            if (Clips.TryGetValue(text, out c) && c.Width == w && c.Size == size) return c.Result;
            if (Clips.Count > 512) Clips.Clear();
            string result = text;
            // Text that already fits is cached and returned unchanged.
            if (style.CalcSize(Content(text)).x > width)
            {
                // The ellipsis counts toward the width it was cut to fit.
                int lo = 0, hi = text.Length;
                // Binary search for the longest prefix whose trimmed text plus the ellipsis fits.
                // mid rounds up, so setting lo = mid always moves forward. If no prefix fits, lo
                // ends at 0 and the result is the ellipsis alone.
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    // TrimEnd keeps a space from sitting just before the ellipsis.
                    if (style.CalcSize(Content(text.Substring(0, mid).TrimEnd() + "…")).x <= width)
                        lo = mid;
                    else hi = mid - 1;
                }
                result = text.Substring(0, lo).TrimEnd() + "…";
            }
            Clips[text] = new Clip { Width = w, Size = size, Result = result };
            return result;
        }

        private static GUIStyle _text;
        private static GUIStyle Style(er style, float s, TextAnchor anchor, bool wrap)
        {
            // One shared style, built lazily from the label skin, so the first call must come from
            // inside OnGUI. Every call overwrites its font, size, italics, alignment, wrap and
            // colour, so the returned style is only valid until the next call.
            if (_text == null) _text = new GUIStyle(GUI.skin.label)
            {
                richText = true, clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
            };
            _text.font = SerifFont();
            // The font size never drops below 10; a Px of 12 at s = 0.5 gives 9, which is raised
            // to 10.
            _text.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(style.Px, s)));
            _text.fontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal;
            _text.alignment = anchor;
            _text.wordWrap = wrap;
            _text.normal.textColor = style.Color;
            return _text;
        }

        /// <summary>The menu's serif face, supplied by the shared font holder.</summary>
        private static Font SerifFont()
        {
            return MtFonts.Text();
        }

        /// <summary>A tile on the board; the selected one is ringed in the highlight colour.</summary>
        public static Rect Paper(Rect r, float s, bool selected)
        {
            // The selection ring is a solid highlight shape 2 units larger than the tile; the
            // border thickness of 0 is raised to 1 by Box, in the same colour.
            if (selected) Box(Grow(r, Px(2f, s)), eq.Highlight, eq.Highlight, 0f, Px(4f, s));
            Box(r, eq.Sheet, eq.SheetBorder, Line(s), Px(2f, s));
            float m = Px(8f, s);
            return new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m);
        }

        /// <summary>Tilts the GUI around the rect's centre by a fixed angle per index; returns the
        /// matrix to restore with <see cref="Straighten"/>.</summary>
        public static Matrix4x4 Tilt(Rect r, int index)
        {
            // The returned matrix must be passed to Straighten after drawing, or every later
            // control stays rotated.
            var before = GUI.matrix;
            // The double modulo wraps negative indexes too: −1 gives ((−1 % 8) + 8) % 8 = 7.
            GUIUtility.RotateAroundPivot(Tilts[(index % Tilts.Length + Tilts.Length) % Tilts.Length], r.center);
            return before;
        }

        /// <summary>Restores the matrix that <see cref="Tilt"/> returned.</summary>
        public static void Straighten(Matrix4x4 before)
        {
            GUI.matrix = before;
        }

        /// <summary>A plain bar: a border, a dark back and the filled share.</summary>
        public static void Bar(Rect r, float fill, float s)
        {
            float line = Line(s);
            // Three layered fills: the border colour over the whole rect, the back inset by one
            // line, then the share. With width 102, one pixel lines and fill 0.5, the share is 50
            // pixels. Fill is used instead of Box, so there is no rounding or pixel snapping.
            Fill(r, eq.ButtonBorder);
            Fill(new Rect(r.x + line, r.y + line, r.width - 2f * line, r.height - 2f * line), eq.BarBack);
            Fill(new Rect(r.x + line, r.y + line, (r.width - 2f * line) * Mathf.Clamp01(fill), r.height - 2f * line), eq.WarningInk);
        }

        /// <summary>A − count + stepper on a sheet; held with Shift it moves ten at a time.
        /// The result is clamped between minimum and maximum.</summary>
        public static int Quantity(Rect r, int value, int maximum, float s, int minimum = 1)
        {
            float line = Line(s);
            Fill(r, eq.SheetBorder);
            Fill(new Rect(r.x + line, r.y + line, r.width - 2f * line, r.height - 2f * line), eq.Sheet);
            float third = r.width / 3f;
            // Holding Shift during the click event makes each press move by 10.
            int step = Event.current.shift ? 10 : 1;
            var dec = new Rect(r.x, r.y, third, r.height);
            var inc = new Rect(r.xMax - third, r.y, third, r.height);
            Write(dec, "−", er.Sheet, s, TextAnchor.MiddleCenter);
            Write(new Rect(r.x + third, r.y, third, r.height), Number(value), er.Sheet, s, TextAnchor.MiddleCenter);
            Write(inc, "+", er.Sheet, s, TextAnchor.MiddleCenter);
            if (GUI.Button(dec, GUIContent.none, GUIStyle.none)) value -= step;
            if (GUI.Button(inc, GUIContent.none, GUIStyle.none)) value += step;
            // The clamp runs even with no click, so an out-of-range value passed in is corrected.
            // An upper bound below minimum collapses to minimum; for example, 3 minus 10 gives −7,
            // which becomes 1.
            return Mathf.Clamp(value, minimum, Mathf.Max(minimum, maximum));
        }

        /// <summary>A text field on the wood: a list-coloured well, the highlight border on the one
        /// with focus. Returns the typed text.</summary>
        public static string WoodTextField(Rect r, string name, string value, int maximum, float s)
        {
            return TextField(r, name, value, maximum, s, true);
        }

        /// <summary>The same field on a sheet, with the sheet's ground and border.</summary>
        public static string SheetTextField(Rect r, string name, string value, int maximum, float s)
        {
            return TextField(r, name, value, maximum, s, false);
        }

        private static string TextField(Rect r, string name, string value, int maximum, float s, bool onWood)
        {
            // Focus is matched by the name set just before the field, so each field needs its own
            // name.
            bool focused = GUI.GetNameOfFocusedControl() == name;
            Box(r, onWood ? eq.List : eq.Sheet, focused ? eq.Highlight : onWood ? eq.WoodBorder : eq.SheetBorder,
                Line(s), 0f);
            if (_field == null) _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleCenter };
            // The skin's backgrounds are cleared, so the Box drawn just before shows through as
            // the well.
            _field.normal.background = _field.hover.background =
                _field.active.background = _field.focused.background = null;
            _field.font = SerifFont();
            // Sized from the Sheet style like sheet text, with the same 10 pixel floor.
            _field.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(er.Sheet.Px, s)));
            var ink = onWood ? eq.WoodText : eq.Ink;
            _field.normal.textColor = _field.hover.textColor = _field.active.textColor =
                _field.focused.textColor = ink;
            // The name only attaches to the control created immediately after it, so this must
            // directly precede the field.
            GUI.SetNextControlName(name);
            return GUI.TextField(r, value, maximum, _field);
        }

        private static GUIStyle _field;

        /// <summary>A text block that scrolls when it overflows, with room kept for the scrollbar.</summary>
        public static void ScrollText(Rect r, ref Vector2 scroll, string text, er style, float s)
        {
            // 14 units are kept for the vertical scrollbar. The text is measured at the reduced
            // width, so its wrapping matches what is drawn.
            float w = Mathf.Max(1f, r.width - Px(14f, s));
            // The content is at least as tall as the view.
            float height = Mathf.Max(r.height, Height(text, style, s, w));
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, w, height));
            // Inside the scroll view, coordinates start at (0, 0).
            Write(new Rect(0f, 0f, w, height), text, style, s, TextAnchor.UpperLeft, true);
            GUI.EndScrollView();
        }

        public static Rect Grow(Rect r, float d)
        {
            // A negative d shrinks the rect.
            return new Rect(r.x - d, r.y - d, r.width + 2f * d, r.height + 2f * d);
        }

        /// <summary>The shared width/height probe, set to the text — never a fresh content per measure.</summary>
        private static GUIContent Content(string text)
        {
            // Returns the same object every time, so its text is only valid until the next call.
            Measure.text = text;
            return Measure;
        }

        // Snaps a rect's edges to whole screen pixels.
        private static Rect Whole(Rect r)
        {
            // Rounding is done in screen space, so edges land on real pixels even inside groups or
            // scroll views. With o.x = 10.4 and r.x = 5.3, round(15.7) = 16, so x becomes 5.6.
            var o = GUIUtility.GUIToScreenPoint(Vector2.zero);
            float x = Mathf.Round(r.x + o.x) - o.x, y = Mathf.Round(r.y + o.y) - o.y;
            // The size comes from rounded far edges minus rounded near edges, so neighbouring
            // rects that share an edge snap to the same pixel.
            return new Rect(x, y, Mathf.Round(r.xMax + o.x) - o.x - x, Mathf.Round(r.yMax + o.y) - o.y - y);
        }

        /// <summary>A flat fill when the radius is under 0.75; otherwise the rounded texture, nine-sliced
        /// to the radius.</summary>
        private static void Shape(Rect r, Color c, float radius)
        {
            // Non-positive sizes are skipped, so the fill of a box no larger than twice its border
            // draws nothing.
            if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
            if (radius < 0.75f) { Fill(r, c); return; }
            var tint = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * tint.a);
            // The margin of 0.25 equals ShapeRadius / ShapeSide (16 / 64), so each corner slice
            // maps exactly onto the texture's curved corner. The corner is capped at half the
            // shorter side; an 18 pixel chip gets 9.
            NineSlice(r, RoundedShape(), 0.25f, Mathf.Min(radius, Mathf.Min(r.width, r.height) / 2f));
            GUI.color = tint;
        }

        /// <summary>Corners fixed, edges and middle stretched — a 9-slice, so a texture of any budget
        /// draws any rounded shape without distortion.</summary>
        private static void NineSlice(Rect r, Texture2D tex, float uvMargin, float corner)
        {
            float[] x = SliceX, y = SliceY, u = SliceU;
            // The four x and y boundaries cut the rect into three columns and three rows, with
            // corners of fixed size.
            x[0] = r.x;           x[1] = r.x + corner; x[2] = r.xMax - corner; x[3] = r.xMax;
            y[0] = r.y;           y[1] = r.y + corner; y[2] = r.yMax - corner; y[3] = r.yMax;
            u[0] = 0f;            u[1] = uvMargin;     u[2] = 1f - uvMargin;   u[3] = 1f;
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                {
                    var dest = new Rect(x[i], y[j], x[i + 1] - x[i], y[j + 1] - y[j]);
                    // Slices of zero size are skipped, for example the middle row when the corner
                    // equals half the height.
                    if (dest.width <= 0f || dest.height <= 0f) continue;
                    // The v coordinate is flipped because texture rows start at the bottom; the
                    // top row (j = 0) samples v from 0.75 to 1.
                    var uv = new Rect(u[i], 1f - u[j + 1], u[i + 1] - u[i], u[j + 1] - u[j]);
                    GUI.DrawTextureWithTexCoords(dest, tex, uv, true);
                }
        }

        private const int ShapeSide = 64, ShapeRadius = 16;
        private static Texture2D _shape;

        /// <summary>A white rounded square with its rim feathered over a texel, the alpha the only channel
        /// it carries. Drawn with the colour and alpha stack, so every surface is one texture.</summary>
        private static Texture2D RoundedShape()
        {
            // Built once and reused. HideAndDontSave keeps it out of the hierarchy and across
            // scene loads; Clamp stops bilinear sampling from bleeding across the edges.
            if (_shape != null) return _shape;
            var tex = new Texture2D(ShapeSide, ShapeSide, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            _shape = tex;
            var colors = new Color32[ShapeSide * ShapeSide];
            for (int y = 0; y < ShapeSide; y++)
                for (int x = 0; x < ShapeSide; x++)
                {
                    // dx and dy measure how far the texel centre lies past the inner square of the
                    // rounded corner, and are zero along the straight bands, so edges stay fully
                    // opaque.
                    float dx = Mathf.Max(0f, Mathf.Max(ShapeRadius - (x + .5f), (x + .5f) - (ShapeSide - ShapeRadius)));
                    float dy = Mathf.Max(0f, Mathf.Max(ShapeRadius - (y + .5f), (y + .5f) - (ShapeSide - ShapeRadius)));
                    // d is the signed distance to the rounded rim. Alpha is 255 more than half a
                    // texel inside and 0 more than half a texel outside; texel (0, 0) gives d ≈
                    // 5.92, so it is transparent.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - ShapeRadius;
                    colors[y * ShapeSide + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255f));
                }
            _shape.SetPixels32(colors);
            _shape.Apply();
            return _shape;
        }
    }
}
