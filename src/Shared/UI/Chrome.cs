using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Presentation;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Shared.UI
{
    /// <summary>
    /// One drawing language for every Mushoku panel. Sizes are given in CSS-like units and
    /// converted to screen pixels by Px, which applies K and the panel scale.
    /// </summary>
    internal static class Chrome
    {
        /// <summary>The CLI text is sized for the canvas this is converted from.</summary>
        public const float K = 1.5f;
        /// <summary>
        /// Scale arguments s are screen factors; every layout size below is multiplied by K and s
        /// through Px, so a value of 12 at s = 1 draws as 18 pixels.
        /// </summary>
        private const float WindowPad = 12f, WindowBorder = 2f, WindowRadius = 6f, SheetRadius = 3f;
        private const float IconSide = 34f, IconGap = 8f, TitleLine = 34f, SubLine = 15f;
        private const float TitleMargin = 2f, SubMargin = 10f;
        private const float ButtonPadX = 10f, ButtonGap = 8f;
        public const float ButtonHeight = 26f;
        public const float RowHeight = 25f;
        public const float TabHeight = 25f;
        private static GUIStyle _text;
        private static GUIStyle _field;

        /// <summary>
        /// Example: Px(14, 0.8) = 14 × 1.5 × 0.8 = 16.8 screen pixels.
        /// </summary>
        public static float Px(float css, float s) { return css * K * s; }

        /// <summary>One screen pixel. Borders, rules and tiny ornaments use this; a border of
        /// two real pixels on fine panel art read as a chunky frame rather than a hairline.</summary>
        public static float Line(float s) { return Mathf.Max(1f, Px(0.67f, s)); }

        /// <summary>
        /// Shrinks a panel to fit the screen with a 12 pixel margin on each side, but never
        /// enlarges it past 1. Example: an 800 × 600 panel on a 1024 × 500 screen gets
        /// min(1000/800, 476/600) = 0.793.
        /// </summary>
        public static float Scale(float width, float height)
        {
            return Mathf.Min(1f,
                Mathf.Min((Screen.width - 24f) / width, (Screen.height - 24f) / height));
        }

        public static Rect Centered(float width, float height, float s)
        {
            // Width and height are already in pixels here and are only scaled by s, not converted
            // through Px.
            var w = width * s;
            var h = height * s;
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        public static Rect Window(Rect r, float s)
        {
            Box(r, gv.Wood, gv.WoodBorder, Px(WindowBorder, s), Px(WindowRadius, s));
            // The content inset is a fixed 14 units rather than WindowPad.
            var p = Px(14f, s);
            return new Rect(r.x + p, r.y + p, r.width - 2f * p, r.height - 2f * p);
        }

        /// <summary>Icon beside title, subtitle below. Returns the height consumed so callers
        /// that stack below it cannot drift.</summary>
        public static float Header(Rect c, float s, Texture2D icon, string title, string subtitle)
        {
            var hasIcon = icon != null;
            var iconSide = hasIcon ? Px(IconSide, s) : 0f;
            var iconGap = hasIcon ? Px(IconGap, s) : 0f;
            // Hug the text, then centre cluster+text as one unit.
            var titleWidth = Mathf.Min(Width(title, gw.Title, s), c.width - iconSide - iconGap);
            var w = iconSide + iconGap + titleWidth;
            var left = c.center.x - w / 2f;
            var titleLine = Px(TitleLine, s);
            // Drawing happens only on Repaint; layout and input events pass through without
            // painting.
            if (hasIcon && Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(left, c.y, iconSide, iconSide), icon, ScaleMode.ScaleToFit, true);
            }
            // A little slack: GUIStyle rounds the measured width up, so an exact-fit content
            // rect can clip its own glyph.
            Write(new Rect(left + iconSide + iconGap, c.y, titleWidth + 2f, titleLine), title, gw.Title, s,
                TextAnchor.MiddleLeft);
            // With no subtitle the header consumes the title line plus the bottom margin only.
            if (string.IsNullOrEmpty(subtitle))
                return titleLine + Px(SubMargin, s);
            var subTop = c.y + titleLine + Px(TitleMargin, s);
            Write(new Rect(c.x, subTop, c.width, Px(SubLine, s)), subtitle, gw.Subtitle, s, TextAnchor.MiddleCenter);
            // Must match the layout above: title line, the margin before the subtitle, the
            // subtitle line and the bottom margin.
            return titleLine + Px(SubLine + SubMargin + TitleMargin, s);
        }

        /// <summary>Width a button takes, so a row of buttons can be packed before drawing.</summary>
        public static float ButtonWidth(string text, float s, CommonUiIcon? icon = null)
        {
            // The 22 units cover both sides of the label padding; an icon adds 24 more for its 18
            // unit square plus gap.
            return Width(text, gw.Button, s) + Px(22f + (icon.HasValue ? 24f : 0f), s);
        }

        public static bool Button(Rect r, string text, float s, CommonUiIcon? icon = null)
        {
            // No hover highlight while disabled, so a greyed button never reacts to the mouse.
            var hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            var fill = hover ? Color.Lerp(gv.Button, gv.ButtonBorder, 0.35f) : gv.Button;
            // GUIStyle.none has no disabled look; dim the whole button instead.
            var was = GUI.color;
            if (!GUI.enabled) GUI.color = new Color(was.r, was.g, was.b, was.a * 0.5f);
            Box(r, fill, gv.ButtonBorder, Line(s), Px(3f, s));
            var label = r;
            if (icon.HasValue)
            {
                var side = Px(18f, s);
                var gap = Px(6f, s);
                CommonUiIcons.Draw(new Rect(r.x + gap, r.center.y - side / 2f, side, side), icon.Value);
                // The label rect starts after the icon, so centred text is centred in the space
                // left over.
                label.xMin += side + gap;
            }
            Write(label, text, gw.Button, s, TextAnchor.MiddleCenter);
            // Restored before the click test so the dimmed alpha never leaks into later drawing.
            GUI.color = was;
            // An invisible button over the drawn art supplies the click, so the look stays
            // entirely under this code's control.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Right-to-left layout for the common button bar. Keeping this as its own
        /// helper is what stops a view from recomputing x by hand and either leaving a stale
        /// expression behind or using the previous button's right edge instead of its origin.</summary>
        public static bool ButtonRight(ref float x, float y, string text, float s, CommonUiIcon? icon = null)
        {
            var width = ButtonWidth(text, s, icon);
            // x is the right edge on entry and the left edge of the next button on return; the
            // button is placed at its own origin, not at the previous edge.
            x -= width;
            var pressed = Button(new Rect(x, y, width, Px(ButtonHeight, s)), text, s, icon);
            x -= Px(ButtonGap, s);
            return pressed;
        }

        /// <summary>A tab that joins the panel below it: the active tab shares the panel's fill
        /// and reaches down over the join, which Panel then wipes. Inactive tabs sit slightly
        /// lower in the wood colour, or the selection colour under the mouse.</summary>
        public static bool Tab(ref float x, float y, string text, bool active, float s, CommonUiIcon? icon = null)
        {
            var width = Width(text, gw.Tab, s) + Px(22f, s);
            // One constant height for every tab, so a row of tabs lines up.
            var height = Px(TabHeight, s);
            var line = Line(s);
            var radius = Px(4f, s);
            if (icon.HasValue) width += Px(22f, s);
            var rect = new Rect(x, y, width, height);
            // The active face extends down by the radius plus one line so its rounded bottom
            // corners and border go under the panel's top edge; inactive faces start 2 units lower
            // and stop behind the panel.
            var face = active
                ? new Rect(rect.x, rect.y, rect.width, rect.height + radius + line)
                : new Rect(rect.x, rect.y + Px(2f, s), rect.width, rect.height - Px(2f, s) + radius);
            var colour = active ? gv.List
                : (rect.Contains(Event.current.mousePosition) ? gv.SelectedRow : gv.Wood);
            Box(face, colour, gv.WoodBorder, line, radius);
            var indent = icon.HasValue ? Px(22f, s) : 0f;
            if (icon.HasValue)
            {
                CommonUiIcons.Draw(new Rect(rect.x + Px(5f, s), face.y + Px(4f, s), Px(17f, s), Px(17f, s)), icon.Value);
            }
            Write(new Rect(rect.x + indent, face.y, rect.width - indent, height - (face.y - rect.y)), text,
                active ? gw.Wood : gw.Tab, s, TextAnchor.MiddleCenter);
            if (active)
            {
                // Remembered with the frame number so only a Panel drawn in the same frame wipes
                // the join below this tab.
                _activeTab = rect;
                _activeTabFrame = Time.frameCount;
            }
            // Tabs are separated by a 3 unit gap.
            x += width + Px(3f, s);
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Tabs flow left to right and then down rather than running one row and off the
        /// panel. Wrapping is by whole tabs, and the caller advances its own baseline by the
        /// rows it drew.
        /// </summary>
        public static bool WrappedTab(ref float x, ref float y, Rect bounds, string text, bool active, float s,
            CommonUiIcon icon)
        {
            // Measured as Tab measures it: label, padding and icon, so the wrap test sees the
            // width actually drawn.
            var width = Width(text, gw.Tab, s) + Px(44f, s);
            // The second test stops an endless wrap when a single tab is wider than the bounds: a
            // tab at the start of a line is drawn anyway.
            if (x + width > bounds.xMax && x > bounds.x + Px(8f, s))
            {
                x = bounds.x + Px(6f, s);
                // 28 units is the tab height plus the 3 unit gap between rows.
                y += Px(28f, s);
            }
            return Tab(ref x, y, text, active, s, icon);
        }

        /// <summary>Buttons packed from the right edge and, since x only walks leftward, a
        /// button that cannot fit moves the whole row down a line instead of running off the
        /// panel.</summary>
        public static bool WrappedButton(ref float right, ref float y, Rect bounds, string text, float s,
            CommonUiIcon icon)
        {
            var width = ButtonWidth(text, s, icon);
            // Wrapping restarts at the right edge one button height plus gap lower; a button wider
            // than the bounds still draws once after the wrap.
            if (right - width < bounds.x)
            {
                right = bounds.xMax;
                y += Px(ButtonHeight + ButtonGap, s);
            }
            return ButtonRight(ref right, y, text, s, icon);
        }

        /// <summary>A pane, joined to the active tab above it when one was drawn on its top
        /// edge this frame.</summary>
        public static Rect Panel(Rect r, float s)
        {
            Box(r, gv.List, gv.WoodBorder, Line(s), Px(4f, s));
            // The join is wiped only when the active tab from this frame ends within 2 units of
            // the panel's top edge.
            if (_activeTabFrame == Time.frameCount && Mathf.Abs(_activeTab.yMax - r.y) <= Px(2f, s))
            {
                var line = Line(s);
                // The fill is inset by one line on each side so the tab's side borders remain, and
                // spans three lines to cover the panel border and the tab's own bottom rule.
                Fill(new Rect(_activeTab.x + line, r.y - line, _activeTab.width - 2f * line, 3f * line), gv.List);
            }
            var pad = Px(6f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>A list well: square corners and a thin border, with a small inset.</summary>
        public static Rect List(Rect r, float s)
        {
            Box(r, gv.List, gv.WoodBorder, Line(s), 0f);
            var pad = Px(4f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>A clickable row: selection fill rather than a border, a hairline under
        /// every row, an optional icon, a flexible label, and a tabular column after it so
        /// many values line up.</summary>
        public static bool Row(Rect r, float s, string left, string right, bool selected, bool dim,
            Sprite icon)
        {
            // Selection takes priority over hover; a hovered unselected row gets the rule colour
            // as a light fill.
            if (selected) Fill(r, gv.SelectedRow);
            else if (r.Contains(Event.current.mousePosition)) Fill(r, gv.ListRule);
            Fill(new Rect(r.x, r.yMax - Line(s), r.width, Line(s)), gv.ListRule);
            var style = dim ? gw.ListDim : gw.List;
            var x = r.x + Px(6f, s);
            if (icon != null)
            {
                var side = r.height - Px(6f, s);
                DrawSprite(new Rect(x, r.y + Px(3f, s), side, side), icon, dim ? 0.5f : 1f);
                x += side + Px(6f, s);
            }
            // The right column is sized to its text plus a gap, and the label takes whatever width
            // remains.
            var column = string.IsNullOrEmpty(right) ? 0f : Width(right, style, s) + Px(6f, s);
            Write(new Rect(x, r.y, r.xMax - x - column - Px(6f, s), r.height), left, style, s);
            if (column > 0f)
                Write(new Rect(r.xMax - column - Px(6f, s), r.y, column, r.height), right, style, s, TextAnchor.MiddleRight);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>A filled pill around a short label.
        /// Returns its width so a caller can centre a group without measuring twice.</summary>
        public static float Chip(float centerX, float y, string text, Color fill, Color rim, float s)
        {
            var width = Width(text, gw.SheetSmall, s) + Px(16f, s);
            var height = Px(18f, s);
            var r = new Rect(centerX - width / 2f, y, width, height);
            // A radius of half the height turns the ends into semicircles.
            Box(r, fill, rim, Line(s), height / 2f);
            Write(r, text, gw.SheetSmall, s, TextAnchor.MiddleCenter);
            return width;
        }

        // === SHEET LANGUAGE =====================================================
        // Parchment helpers shared by the modal sheets; each advances a running y.

        /// <summary>Parchment sheet with its inner content rect.</summary>
        public static Rect Sheet(Rect r, float s)
        {
            Box(r, gv.Sheet, gv.SheetBorder, Line(s), Px(SheetRadius, s));
            return new Rect(r.x + Px(12f, s), r.y + Px(10f, s), r.width - Px(24f, s), r.height - Px(20f, s));
        }

        /// <summary>Title, then an optional subtitle with a rule beneath it.</summary>
        public static void SheetTitle(ref float y, Rect sheet, string title, string sub, float s)
        {
            // The title rect is at least 20 units tall even when the measured text is shorter.
            var h = Mathf.Max(Px(20f, s), Height(title, gw.SheetTitle, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, h), title, gw.SheetTitle, s, TextAnchor.UpperLeft, true);
            y += h + Px(2f, s);
            if (string.IsNullOrEmpty(sub)) return;
            // Measured, not fixed: a subtitle that wraps would otherwise paint over the rule
            // and the fields beneath.
            var subH = Mathf.Max(Px(15f, s), Height(sub, gw.Soft, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, subH), sub, gw.Soft, s, TextAnchor.UpperLeft, true);
            y += subH + Px(5f, s);
            Fill(new Rect(sheet.x, y, sheet.width, Line(s)), gv.Rule);
            y += Px(8f, s);
        }

        /// <summary>A block of text wrapped to the sheet, with an optional leading icon.</summary>
        public static void Paragraph(ref float y, Rect sheet, string text, gw style, float s, float margin = 8f,
            CommonUiIcon? icon = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (icon.HasValue)
            {
                var side = Px(22f, s);
                CommonUiIcons.Draw(new Rect(sheet.x, y, side, side), icon.Value);
                // Indent the wrapped lines past the icon.
                sheet.xMin += side + Px(6f, s);
            }
            var h = Height(text, style, s, sheet.width);
            // An icon paragraph is at least as tall as its icon, so a one line text does not let
            // the next block overlap it.
            if (icon.HasValue) h = Mathf.Max(h, Px(22f, s));
            Write(new Rect(sheet.x, y, sheet.width, h), text, style, s, TextAnchor.UpperLeft, true);
            y += h + Px(margin, s);
        }

        /// <summary>A label with a right-aligned gold figure.</summary>
        public static void GoldField(ref float y, Rect sheet, string label, int gold, float s, gw figure = null)
        {
            // The face tracks the figure: a gold value may want a larger cut than the
            // small cut every label sits in.
            var n = figure ?? gw.Sheet;
            // One line per value in the face's own size: 1.25 times its scaled em, never below 17.
            var h = Mathf.Max(Px(17f, s), Px(n.Px * 1.25f, s));
            // The label gets only 65% of the width so it cannot run under the right-aligned
            // figure.
            Write(new Rect(sheet.x, y, sheet.width * 0.65f, h), label, gw.Sheet, s);
            Gold(new Rect(sheet.x, y, sheet.width, h), gold, n, s, TextAnchor.MiddleRight);
            y += h + Px(4f, s);
        }

        public static float Gold(Rect r, int gold, gw style, float s, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var text = Number(gold);
            // The coin is one unit larger than the face's size so it reads next to the digits.
            var side = Px(style.Px + 1f, s);
            var gap = Px(4f, s);
            var figure = Width(text, style, s);
            var width = side + gap + figure;
            var x = anchor == TextAnchor.MiddleRight ? r.xMax - width
                : anchor == TextAnchor.MiddleCenter ? r.center.x - width / 2f
                : r.x;

            // The coin rect is rounded to whole pixels so the small icon does not blur from a
            // fractional position.
            var px = Mathf.Round(side);
            CommonUiIcons.Draw(new Rect(Mathf.Round(x), Mathf.Round(r.center.y - px / 2f), px, px),
                CommonUiIcon.Coins);
            // Two pixels of slack, as in Header, keep the rounded-up measurement from clipping the
            // last digit.
            Write(new Rect(x + side + gap, r.y, figure + 2f, r.height), text, style, s);
            return width;
        }

        public static void Write(Rect r, string text, gw style, float s,
            TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
        {
            var look = Style(style, s, anchor, wrap);
            // Wrapped text is left to wrap; single-line text is shortened with an ellipsis to fit
            // the width.
            GUI.Label(r, wrap ? text : Clipped(text, look, r.width), look);
        }

        /// <summary>Width of a single line, for layouts sized to their content.</summary>
        public static float Width(string text, gw style, float s)
        {
            return Style(style, s, TextAnchor.MiddleLeft, false).CalcSize(Content(text)).x;
        }

        /// <summary>Height of a wrapped block at a known width, for stacking below it.</summary>
        public static float Height(string text, gw style, float s, float width)
        {
            return Style(style, s, TextAnchor.UpperLeft, true).CalcHeight(Content(text), width);
        }

        /// <summary>One label style, reconfigured for each call.</summary>
        private static GUIStyle Style(gw style, float s, TextAnchor anchor, bool wrap)
        {
            if (_text == null)
            {
                _text = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    clipping = TextClipping.Clip,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0)
                };
            }
            _text.font = SerifFont();
            // The font size is never below 10 so small scales stay readable.
            _text.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(style.Px, s)));
            _text.fontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal;
            _text.alignment = anchor;
            _text.wordWrap = wrap;
            _text.normal.textColor = style.Color;
            return _text;
        }

        private static Font SerifFont()
        {
            return MtFonts.Text();
        }

        public static void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The draw color belongs to whoever painted before us. Painting without saving it let
            // a tilted label leak its color into everything after, which disordered the window.
            var was = GUI.color;
            // The fill alpha is multiplied by the current draw alpha, so a dimmed button also dims
            // the boxes inside it.
            GUI.color = new Color(c.r, c.g, c.b, c.a * was.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }

        /// <summary>A rounded panel with a flat border: the border shape first, then the fill
        /// inset by the border's thickness on top of it.</summary>
        public static void Box(Rect r, Color fill, Color border, float thickness, float radius = 0f)
        {
            r = Whole(r);
            // A border thinner than one pixel is raised to one, and fractional thickness is
            // rounded so the inset fill lines up with whole pixels.
            thickness = Mathf.Max(1f, Mathf.Round(thickness));
            Shape(r, border, radius);
            Shape(new Rect(r.x + thickness, r.y + thickness, r.width - 2f * thickness, r.height - 2f * thickness),
                fill, Mathf.Max(0f, radius - thickness));
        }

        private static void DrawSprite(Rect r, Sprite sprite, float alpha)
        {
            if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
            var src = sprite.textureRect;
            var tex = sprite.texture;
            // Sprite rects are in texels; dividing by the texture size gives the 0..1 coordinates
            // the draw call expects.
            var uv = new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height);
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, previous.a * alpha);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
            GUI.color = previous;
        }

        /// <summary>Numbers arrive every repaint and change rarely, so each distinct one is
        /// formatted once. The cap is larger than any real set of figures on a screen.</summary>
        private static readonly Dictionary<int, string> Numbers = new Dictionary<int, string>();

        private static string Number(int value)
        {
            if (Numbers.TryGetValue(value, out var text)) return text;
            // Clearing everything once past 256 bounds the cache without tracking usage; values
            // are simply formatted again.
            if (Numbers.Count > 256) Numbers.Clear();
            // N0 adds group separators in the current culture and no decimals, e.g. 12345 becomes
            // 12,345 in English.
            return Numbers[value] = value.ToString("N0", CultureInfo.CurrentCulture);
        }

        /// <summary>IMGUI has no ellipsis, and a label that simply runs past its panel both
        /// disorders the layout and lets the next line paint over it. Values that outgrow
        /// their rect are shortened to fit it, and each result is cached per width and size.</summary>
        private sealed class Clip { public int Width, Size; public string Result; }
        private static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();

        private static string Clipped(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text) || width <= 1f) return text;

            // The key drops the fraction of the width, so widths that differ only in sub-pixels
            // share one cached result.
            var key = (int)width;
            // Only one entry is kept per string; the same text at another width or font size
            // replaces it.
            if (Clips.TryGetValue(text, out var hit) && hit.Width == key && hit.Size == style.fontSize)
                return hit.Result;
            if (Clips.Count > 512) Clips.Clear();

            var result = text;
            if (style.CalcSize(Content(text)).x > width)
            {
                var lo = 0;
                var hi = text.Length;
                // Binary search for the longest prefix that still fits with the ellipsis; mid
                // rounds up so lo always advances and the loop ends.
                while (lo < hi)
                {
                    var mid = (lo + hi + 1) / 2;
                    if (style.CalcSize(Content(text.Substring(0, mid).TrimEnd() + "…")).x <= width) lo = mid;
                    else hi = mid - 1;
                }
                // If even one character does not fit, lo is 0 and the result is the ellipsis
                // alone.
                result = text.Substring(0, lo).TrimEnd() + "…";
            }
            Clips[text] = new Clip { Width = key, Size = style.fontSize, Result = result };
            return result;
        }

        private static readonly GUIContent Measure = new GUIContent();

        /// <summary>One instance lent at a time; each result is consumed before the next call.</summary>
        private static GUIContent Content(string text)
        {
            Measure.text = text;
            return Measure;
        }

        /// <summary>GUI space is screen space offset by the transform the host put there, so
        /// window edges that are whole in one are generally fractional in the other — and a
        /// fractional rect sets every border off a different amount of its corner arc.</summary>
        private static Rect Whole(Rect r)
        {
            // The GUI origin in screen space; rounding in screen space and then converting back
            // puts edges on real pixels.
            var s = GUIUtility.GUIToScreenPoint(Vector2.zero);
            var left = Mathf.Round(r.x + s.x) - s.x;
            var top = Mathf.Round(r.y + s.y) - s.y;
            // Both edges are rounded rather than the width, so neighbouring rects that share an
            // edge still meet.
            return new Rect(left, top,
                Mathf.Round(r.xMax + s.x) - s.x - left,
                Mathf.Round(r.yMax + s.y) - s.y - top);
        }

        /// <summary>
        /// Reused buffers avoid allocating on every draw; NineSlice is therefore not reentrant.
        /// </summary>
        private static readonly float[] SliceX = new float[4];
        private static readonly float[] SliceY = new float[4];
        private static readonly float[] SliceU = new float[4];

        /// <summary>Uses the draw color as-is, so callers own color and alpha.</summary>
        private static void NineSlice(Rect r, Texture2D tex, float uvMargin, float corner)
        {
            var x = SliceX;
            var y = SliceY;
            var u = SliceU;
            x[0] = r.x; x[1] = r.x + corner; x[2] = r.xMax - corner; x[3] = r.xMax;
            y[0] = r.y; y[1] = r.y + corner; y[2] = r.yMax - corner; y[3] = r.yMax;
            u[0] = 0f; u[1] = uvMargin; u[2] = 1f - uvMargin; u[3] = 1f;
            for (var j = 0; j < 3; j++)
            {
                for (var i = 0; i < 3; i++)
                {
                    var target = new Rect(x[i], y[j], x[i + 1] - x[i], y[j + 1] - y[j]);
                    // Zero-size cells occur when the corner fills the rect, and skipping them
                    // avoids degenerate draws.
                    if (target.width <= 0f || target.height <= 0f) continue;
                    // Texture v runs bottom-up while GUI y runs top-down, so rows are flipped.
                    var src = new Rect(u[i], 1f - u[j + 1], u[i + 1] - u[i], u[j + 1] - u[j]);
                    GUI.DrawTextureWithTexCoords(target, tex, src, true);
                }
            }
        }

        private static Rect _activeTab;
        private static int _activeTabFrame = -1;

        private const int ShapeSide = 64;
        private const int ShapeRadius = 16;
        private static Texture2D _shape;

        /// <summary>One anti-aliased rounded square, nine-sliced for every corner radius.
        /// The shape lives in the alpha alone — the colour is the draw color, so one texture
        /// serves every shade or tint anything is ever drawn in.</summary>
        private static Texture2D RoundedShape()
        {
            if (_shape != null) return _shape;
            _shape = new Texture2D(ShapeSide, ShapeSide, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };

            var pixels = new Color32[ShapeSide * ShapeSide];
            for (var y = 0; y < ShapeSide; y++)
            {
                for (var x = 0; x < ShapeSide; x++)
                {
                    // Distance outside the inner square of side 64 − 2 × 16, measured from the
                    // pixel centre.
                    var dx = Mathf.Max(0f, Mathf.Max(ShapeRadius - (x + .5f), x + .5f - (ShapeSide - ShapeRadius)));
                    var dy = Mathf.Max(0f, Mathf.Max(ShapeRadius - (y + .5f), y + .5f - (ShapeSide - ShapeRadius)));
                    var d = Mathf.Sqrt(dx * dx + dy * dy) - ShapeRadius;
                    // Alpha falls linearly across one pixel at the edge: 0.5 inside the edge gives
                    // full opacity, 0.5 outside gives none.
                    pixels[y * ShapeSide + x] = new Color32(255, 255, 255,
                        (byte)(Mathf.Clamp01(.5f - d) * 255f));
                }
            }
            _shape.SetPixels32(pixels);
            _shape.Apply();
            return _shape;
        }

        private static void Shape(Rect r, Color c, float radius)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
            // Radii below three quarters of a pixel would not show a curve, so a plain fill is
            // used.
            if (radius < .75f)
            {
                Fill(r, c);
                return;
            }
            var was = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * was.a);
            // The uv margin matches the baked 16 pixel radius, and the corner is capped at half
            // the short side so opposite corners never overlap.
            NineSlice(r, RoundedShape(), 16f / ShapeSide, Mathf.Min(radius, Mathf.Min(r.width, r.height) / 2f));
            GUI.color = was;
        }

        /// <summary>A parchment card, ringed in the highlight colour when selected. Returns
        /// its content rect.</summary>
        public static Rect Paper(Rect r, float s, bool selected)
        {
            // The highlight ring is drawn first, 2 units larger, so the sheet covers all but its
            // outer edge.
            if (selected) Box(Grow(r, Px(2f, s)), gv.Highlight, gv.Highlight, 0f, Px(4f, s));
            Box(r, gv.Sheet, gv.SheetBorder, Line(s), Px(2f, s));
            var pad = Px(8f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>A filled bar between border rules; fill is a fraction from 0 to 1.</summary>
        public static void Bar(Rect r, float fill, float s)
        {
            var line = Line(s);
            Fill(r, gv.ButtonBorder);
            Fill(new Rect(r.x + line, r.y + line, r.width - 2f * line, r.height - 2f * line), gv.BarBack);
            // The fill is clamped, so values outside 0..1 draw as empty or full.
            Fill(new Rect(r.x + line, r.y + line, (r.width - 2f * line) * Mathf.Clamp01(fill), r.height - 2f * line),
                gv.WarningInk);
        }

        /// <summary>
        /// A − count + stepper, clamped to minimum..maximum. Shift steps by ten.
        /// </summary>
        public static int Quantity(Rect r, int value, int maximum, float s, int minimum = 1)
        {
            var line = Line(s);
            Fill(r, gv.SheetBorder);
            Fill(new Rect(r.x + line, r.y + line, r.width - 2f * line, r.height - 2f * line), gv.Sheet);

            var third = r.width / 3f;
            // With Shift held each click moves ten steps instead of one.
            var bigStep = Event.current.shift ? 10 : 1;
            var minus = new Rect(r.x, r.y, third, r.height);
            var plus = new Rect(r.xMax - third, r.y, third, r.height);
            Write(minus, "−", gw.Sheet, s, TextAnchor.MiddleCenter);
            Write(new Rect(r.x + third, r.y, third, r.height), Number(value), gw.Sheet, s, TextAnchor.MiddleCenter);
            Write(plus, "+", gw.Sheet, s, TextAnchor.MiddleCenter);
            if (GUI.Button(minus, GUIContent.none, GUIStyle.none)) value -= bigStep;
            if (GUI.Button(plus, GUIContent.none, GUIStyle.none)) value += bigStep;
            // A maximum below the minimum collapses to the minimum, so the result is always at
            // least minimum.
            return Mathf.Clamp(value, minimum, Mathf.Max(minimum, maximum));
        }

        private static string TextField(Rect r, string name, string value, int maximum, float s,
            bool onWood)
        {
            // Focus is tracked by control name, which SetNextControlName assigns just before the
            // field.
            var focused = GUI.GetNameOfFocusedControl() == name;
            Box(r, onWood ? gv.List : gv.Sheet, focused ? gv.Highlight
                : (onWood ? gv.WoodBorder : gv.SheetBorder), Line(s), 0f);
            if (_field == null) _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleCenter };
            // Same look focused or not: the box drawn above is the field's only frame.
            _field.normal.background = _field.hover.background = _field.active.background
                = _field.focused.background = null;
            _field.font = SerifFont();
            _field.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(gw.Sheet.Px, s)));
            var ink = onWood ? gv.WoodText : gv.Ink;
            _field.normal.textColor = _field.hover.textColor = _field.active.textColor
                = _field.focused.textColor = ink;
            GUI.SetNextControlName(name);
            return GUI.TextField(r, value, maximum, _field);
        }

        public static string WoodTextField(Rect r, string name, string value, int maximum, float s)
        { return TextField(r, name, value, maximum, s, true); }

        public static string SheetTextField(Rect r, string name, string value, int maximum, float s)
        { return TextField(r, name, value, maximum, s, false); }

        /// <summary>Wrapped text in a scroll view as tall as the text needs.</summary>
        public static void ScrollText(Rect r, ref Vector2 scroll, string text, gw style, float s)
        {
            var pad = Px(7f, s);
            var width = Mathf.Max(1f, r.width - pad * 2f);
            var height = Mathf.Max(r.height, Height(text, style, s, width));
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, width, height));
            Write(new Rect(0f, 0f, width, height), text, style, s, TextAnchor.UpperLeft, true);
            GUI.EndScrollView();
        }

        public static Rect Grow(Rect r, float d) { return new Rect(r.x - d, r.y - d, r.width + 2f * d, r.height + 2f * d); }

        /// <summary>Per-index rotation, in degrees, used by Tilt.</summary>
        private static readonly float[] Tilts =
            { -1.6f, 1.2f, -0.7f, 1.7f, -1.2f, 0.6f, 1.4f, -1f };

        /// <summary>
        /// Rotates what follows around the rect's centre by the index's tilt and returns the
        /// matrix from before, to be handed to Straighten.
        /// </summary>
        public static Matrix4x4 Tilt(Rect r, int index)
        {
            var before = GUI.matrix;
            // The double modulo keeps negative indices in range, e.g. index −1 takes the last
            // tilt, 1 degree.
            GUIUtility.RotateAroundPivot(Tilts[(index % Tilts.Length + Tilts.Length) % Tilts.Length], r.center);
            return before;
        }

        /// <summary>
        /// Restore the matrix an earlier Tilt returned.
        /// </summary>
        public static void Straighten(Matrix4x4 before) { GUI.matrix = before; }
    }
}
