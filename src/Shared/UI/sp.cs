using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Shared.UI
{
    internal static class sp
    {
        public const float K = 1.5f; // the mockup's size unit

        private const float WindowPad = 12f;
        private const float WindowBorder = 2f; // after ×K: a 3px rim
        private const float WindowRadius = 6f;
        private const float SheetRadius = 3f; // rounded paper corners
        private const float IconSide = 34f;
        private const float IconGap = 8f;
        private const float TitleLine = 34f;
        private const float SubLine = 15f;
        private const float TitleMargin = 2f;
        private const float SubMargin = 10f;
        private const float ButtonPadX = 10f;
        private const float ButtonGap = 8f;

        public const float ButtonHeight = 26f;
        public const float RowHeight = 25f;
        public const float TabHeight = 25f;

        private static readonly GUIContent Measure = new();
        private static readonly Dictionary<int, string> Numbers = new();
        private static readonly Dictionary<string, Clip> Clips = new();
        private static readonly float[] SliceX = new float[4];
        private static readonly float[] SliceY = new float[4];
        private static readonly float[] SliceU = new float[4];
        private static readonly float[] Tilts = { -1.6f, 1.2f, -0.7f, 1.7f, -1.2f, 0.6f, 1.4f, -1f };
        private static GUIStyle _text;
        private static GUIStyle _field;
        private static Rect _activeTab;
        private static int _activeTabFrame = -1;

        private const int ShapeSide = 64;
        private const int ShapeRadius = 16;
        private static Texture2D _shape;

        private sealed class Clip
        {
            public int Width;
            public int Size;
            public string Result;
        }

        public static float Px(float css, float s)
        {
            return css * K * s;
        }

        public static float Line(float s)
        {
            // A hairline never falls below one pixel; at s = 1 it is 0.67 × 1.5 ≈ 1.
            return Mathf.Max(1f, Px(0.67f, s));
        }

        // The layout is sized for the given width and height and shrunk uniformly, only as
        // much as the game window needs; it is never scaled up.
        public static float Scale(float width, float height)
        {
            // 24 pixels are kept clear in total, 12 on each side; e.g. a 1000-wide layout on a
            // 976-wide screen gets 952/1000 = 0.952.
            return Mathf.Min(1f, (Screen.width - 24f) / width, (Screen.height - 24f) / height);
        }

        public static Rect Centered(float width, float height, float s)
        {
            float w = width * s, h = height * s;
            // Integer position is not forced; Box snaps rims later.
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        // --- Chrome ---

        // A wooden window: wood band and rim. Returns the inner field.
        public static Rect Window(Rect r, float s)
        {
            Box(r, sn.Wood, sn.WoodBorder, Px(WindowBorder, s), Px(6f, s));
            float pad = Px(14f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2 * pad, r.height - 2 * pad);
        }

        // The window title: optional icon left of the centred title, an optional subtitle
        // below. Returns the height consumed so callers do not overlap it.
        public static float Header(Rect c, float s, Texture2D icon, string title, string subtitle)
        {
            float glyph = icon != null ? Px(34f, s) : 0f;
            float gap = icon != null ? Px(8f, s) : 0f;
            // The title block is capped to the space left beside the icon, so a long title clips
            // rather than shifting the icon off the field.
            float blockWidth = Mathf.Min(Width(title, so.Title, s), c.width - glyph - gap);
            float left = c.center.x - (glyph + gap + blockWidth) / 2f;
            float titleHeight = Px(34f, s);
            if (icon != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(left, c.y, glyph, glyph), icon, ScaleMode.ScaleToFit, true);
            // The two extra pixels keep measured text from clipping its last glyph due to
            // rounding.
            Write(new Rect(left + glyph + gap, c.y, blockWidth + 2f, titleHeight), title, so.Title, s);
            // Without a subtitle only the title line and bottom margin are used.
            if (string.IsNullOrEmpty(subtitle)) return titleHeight + Px(SubMargin, s);
            float subTop = c.y + titleHeight + Px(2f, s);
            Write(new Rect(c.x, subTop, c.width, Px(SubLine, s)), subtitle, so.Subtitle, s, TextAnchor.UpperCenter);
            return titleHeight + Px(SubLine + TitleMargin + SubMargin, s);
        }

        // --- Buttons: wood command buttons, right-aligned in a row ---

        // Width ButtonRight would give for this button — for sizing other controls next to it.
        public static float ButtonWidth(string text, float s, CommonUiIcon? icon = null)
        {
            return Width(text, so.Button, s) + Px(22f + (icon != null ? 24f : 0f), s);
        }

        // A wood button.
        public static bool Button(Rect r, string text, float s, CommonUiIcon? icon = null)
        {
            // Hover is ignored while GUI is disabled, so a disabled button never lights up.
            bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
            Color fill = hot ? Color.Lerp(sn.Button, sn.ButtonBorder, 0.35f) : sn.Button;
            Color old = GUI.color;
            // Disabled buttons draw at half the current alpha; the colour is restored before the
            // click check.
            if (!GUI.enabled) GUI.color = new Color(old.r, old.g, old.b, old.a * 0.5f);
            Box(r, fill, sn.ButtonBorder, Line(s), Px(3f, s));
            Rect label = r;
            if (icon != null)
            {
                float side = Px(18f, s), gap = Px(6f, s);
                CommonUiIcons.Draw(new Rect(r.x + gap, r.center.y - side / 2f, side, side), icon.Value);
                label.xMin += side + gap;
            }

            Write(label, text, so.Button, s, TextAnchor.MiddleCenter);
            GUI.color = old;
            // The invisible button comes last so it takes the click over the drawn rect; it
            // returns false while disabled.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // Places a button ending at x and moves x on — for a right-aligned button row.
        public static bool ButtonRight(ref float x, float y, string text, float s, CommonUiIcon? icon = null)
        {
            float width = ButtonWidth(text, s, icon);
            // x moves left by the width before drawing, so x marks the right edge of the next
            // button, then the gap is taken off.
            x -= width;
            bool pressed = Button(new Rect(x, y, width, Px(ButtonHeight, s)), text, s, icon);
            x -= Px(ButtonGap, s);
            return pressed;
        }

        // --- Tabs: wood tabs, joined to the panel below ---

        // The tab is sized to its text. Returns the x to flow the next tab from.
        public static bool Tab(ref float x, float y, string text, bool active, float s, CommonUiIcon? icon = null)
        {
            float width = Width(text, so.Tab, s) + Px(22f, s);
            float height = Px(TabHeight, s);
            float rim = Line(s);
            float rise = Px(4f, s);
            if (icon != null) width += Px(22f, s);
            Rect tab = new(x, y, width, height);
            // The active tab reaches down over the panel's top rule, so it joins the panel below.
            Rect body = active
                ? new Rect(tab.x, tab.y, tab.width, tab.height + rise + rim)
                : new Rect(tab.x, tab.y + Px(2f, s), tab.width, tab.height - Px(2f, s) + rise);
            // The active tab takes the panel's colour so the two read as one surface.
            Color surface = active ? sn.List : tab.Contains(Event.current.mousePosition) ? sn.SelectedRow : sn.Wood;
            Box(body, surface, sn.WoodBorder, rim, rise);
            float contentLeft = icon != null ? Px(22f, s) : 0f;
            if (icon != null)
                CommonUiIcons.Draw(new Rect(tab.x + Px(5f, s), body.y + Px(4f, s), Px(17f, s), Px(17f, s)), icon.Value);
            Write(new Rect(tab.x + contentLeft, body.y, tab.width - contentLeft, height - (body.y - tab.y)), text,
                active ? so.Wood : so.Tab, s, TextAnchor.MiddleCenter);
            if (active)
            {
                _activeTab = tab;
                _activeTabFrame = Time.frameCount;
            }

            // Tabs are spaced three scaled units apart.
            x = x + (width + Px(3f, s));
            return GUI.Button(tab, GUIContent.none, GUIStyle.none);
        }

        // --- Wrapping for narrow windows: tabs and bottom buttons wrap instead of clipping ---

        // A tab that would run past the bounds wraps to the next line.
        public static bool WrappedTab(ref float x, ref float y, Rect bounds, string text, bool active, float s,
            CommonUiIcon icon)
        {
            // This estimate adds 44 units of padding, more than Tab's 22 plus 22 for an icon would
            // total only when an icon is given, so wrapping decides on the widest form.
            float width = Width(text, so.Tab, s) + Px(44f, s);
            // A tab wraps only if something already sits on the line; the first tab on a line is
            // placed even when too wide, so the loop never wraps endlessly.
            if (x + width > bounds.xMax && x > bounds.x + Px(8f, s))
            {
                x = bounds.x + Px(6f, s);
                y = y + Px(28f, s);
            }

            return Tab(ref x, y, text, active, s, icon);
        }

        // A button row that wraps onto a new line instead of running past the bounds.
        public static bool WrappedButton(ref float right, ref float y, Rect bounds, string text, float s, CommonUiIcon icon)
        {
            // Unlike tabs, a button that does not fit wraps even when it is first on the line.
            if (right - ButtonWidth(text, s, icon) < bounds.x)
            {
                right = bounds.xMax;
                y = y + Px(34f, s);
            }

            return ButtonRight(ref right, y, text, s, icon);
        }

        // --- Panels and rows ---

        // A content panel under a tab row. When the active tab of this frame sits on its
        // top edge, the top rule is covered under that tab so the two join.
        // Returns the padded field the panel's contents belong in.
        public static Rect Panel(Rect r, float s)
        {
            Box(r, sn.List, sn.WoodBorder, Line(s), Px(4f, s));
            // The join applies only when a tab was drawn active in this same frame and its bottom
            // lies within two scaled pixels of the panel top, so a stale tab from an earlier frame
            // is ignored.
            if (_activeTabFrame == Time.frameCount &&
                Mathf.Abs(_activeTab.yMax - r.y) <= Px(2f, s))
            {
                float rim = Line(s);
                // The patch spans three rims from just above the panel top, covering the panel's
                // top rule and the tab's lower rim, but stops one rim short on each side so the
                // tab's side rims stay.
                Fill(new Rect(_activeTab.x + rim, r.y - rim, _activeTab.width - 2f * rim, 3f * rim), sn.List);
            }

            float pad = Px(6f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2 * pad, r.height - 2 * pad);
        }

        // A recessed list panel with square corners.
        public static Rect List(Rect r, float s)
        {
            Box(r, sn.List, sn.WoodBorder, Line(s), 0f);
            float pad = Px(4f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2 * pad, r.height - 2 * pad);
        }

        // A list row: hairline bottom rule, hover and selected states, optional sprite
        // and right-hand text.
        public static bool Row(Rect r, float s, string left, string right, bool selected, bool dim, Sprite icon)
        {
            if (selected)
                Fill(r, sn.SelectedRow);
            else if (r.Contains(Event.current.mousePosition))
                Fill(r, sn.ListRule);
            Fill(new Rect(r.x, r.yMax - Line(s), r.width, Line(s)), sn.ListRule);
            var figure = dim ? so.ListDim : so.List;
            float left0 = r.x + Px(6f, s);
            if (icon != null)
            {
                float side = r.height - Px(6f, s);
                DrawSprite(new Rect(left0, r.y + Px(3f, s), side, side), icon, dim ? 0.5f : 1f);
                left0 += side + Px(6f, s);
            }
            float rightWidth = string.IsNullOrEmpty(right) ? 0f : Width(right, figure, s) + Px(6f, s);
            Write(new Rect(left0, r.y, r.xMax - left0 - rightWidth - Px(6f, s), r.height), left, figure, s);
            if (rightWidth > 0)
                Write(new Rect(r.xMax - rightWidth - Px(6f, s), r.y, rightWidth, r.height), right, figure, s, TextAnchor.MiddleRight);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // A rounded pill with centred text; returns its width.
        public static float Chip(float centerX, float y, string text, Color fill, Color rim, float s)
        {
            float width = Width(text, so.SheetSmall, s) + Px(16f, s);
            float height = Px(18f, s);
            Rect r = new(centerX - width / 2f, y, width, height);
            Box(r, fill, rim, Line(s), height / 2f);
            Write(r, text, so.SheetSmall, s, TextAnchor.MiddleCenter);
            return width;
        }

        // --- The parchment sheet ---
        // A paper sheet; returns its padded text field.
        public static Rect Sheet(Rect r, float s)
        {
            Box(r, sn.Sheet, sn.SheetBorder, Line(s), Px(SheetRadius, s));
            return new Rect(r.x + Px(WindowPad, s), r.y + Px(10f, s),
                r.width - Px(24f, s), r.height - Px(20f, s));
        }

        // Title, sub-head, margin rule
        public static void SheetTitle(ref float y, Rect sheet, string title, string sub, float s)
        {
            float titleHeight = Mathf.Max(Px(20f, s), Height(title, so.SheetTitle, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, titleHeight), title, so.SheetTitle, s, TextAnchor.UpperLeft, true);
            y = y + (titleHeight + Px(2f, s));
            if (string.IsNullOrEmpty(sub))
                return;
            float subHeight = Mathf.Max(Px(SubLine, s), Height(sub, so.Soft, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, subHeight), sub, so.Soft, s, TextAnchor.UpperLeft, true);
            y = y + (subHeight + Px(5f, s));
            Fill(new Rect(sheet.x, y, sheet.width, Line(s)), sn.Rule);
            y = y + Px(8f, s);
        }

        // A body paragraph; the icon, when given, hangs in the leftmost column at the
        // paragraph's top line. margin = gap below the paragraph.
        public static void Paragraph(ref float y, Rect sheet, string text, so style, float s, float margin = 8f,
            CommonUiIcon? icon = null)
        {
            if (string.IsNullOrEmpty(text))
                return;
            if (icon != null)
            {
                float glyph = Px(22f, s);
                CommonUiIcons.Draw(new Rect(sheet.x, y, glyph, glyph), icon.Value);
                sheet.xMin += glyph + Px(6f, s);
            }

            float height = Height(text, style, s, sheet.width);
            if (icon != null) height = Mathf.Max(height, Px(22f, s));
            Write(new Rect(sheet.x, y, sheet.width, height), text, style, s, TextAnchor.UpperLeft, true);
            y = y + (height + Px(margin, s));
        }

        // A gold line — a label with a right-aligned coin amount; moves y on.
        public static void GoldField(ref float y, Rect sheet, string label, int gold, float s, so figure = null)
        {
            so trunk = figure ?? so.Sheet;
            // The row is at least 17 units tall, or 1.25 times the figure's font size when that is
            // larger.
            float height = Mathf.Max(Px(17f, s), Px(trunk.Px * 1.25f, s));
            Write(new Rect(sheet.x, y, sheet.width * 0.65f, height), label, so.Sheet, s);
            Gold(new Rect(sheet.x, y, sheet.width, height), gold, trunk, s, TextAnchor.MiddleRight);
            y = y + (height + Px(4f, s));
        }

        // The gold coin followed by the amount — the coin stands in for the unit.
        // Right- or center-anchored in r, or flowed from r.x; returns the width consumed.
        public static float Gold(Rect r, int gold, so style, float s, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            string text = Number(gold);
            // The coin is one unit larger than the text's font size.
            float glyph = Px(style.Px + 1f, s);
            float gap = Px(4f, s);
            float textWidth = Width(text, style, s);
            float width = glyph + gap + textWidth;
            float left = anchor == TextAnchor.MiddleRight ? r.xMax - width :
                anchor == TextAnchor.MiddleCenter ? r.center.x - width / 2f : r.x;
            // Coin size and position are rounded to whole pixels so the icon stays crisp.
            float side = Mathf.Round(glyph);
            CommonUiIcons.Draw(new Rect(Mathf.Round(left), Mathf.Round(r.center.y - side / 2f), side, side),
                CommonUiIcon.Coins);
            Write(new Rect(left + glyph + gap, r.y, textWidth + 2f, r.height), text, style, s);
            return width;
        }

        // --- Text, fills, boxes ---
        public static void Write(Rect r, string text, so style, float s, TextAnchor anchor = TextAnchor.MiddleLeft,
            bool wrap = false)
        {
            GUIStyle built = Style(style, s, anchor, wrap);
            // Wrapped text is left to wrap and is not ellipsised.
            GUI.Label(r, wrap ? text : Clipped(text, built, r.width), built);
        }

        public static float Width(string text, so style, float s)
        {
            return Style(style, s, TextAnchor.MiddleLeft, false).CalcSize(Content(text)).x;
        }

        public static float Height(string text, so style, float s, float width)
        {
            return Style(style, s, TextAnchor.UpperLeft, true).CalcHeight(Content(text), width);
        }

        public static void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            // The fill's alpha is multiplied by the current GUI alpha, so fades and disabled
            // dimming carry through.
            GUI.color = new Color(c.r, c.g, c.b, c.a * old.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        // A filled rectangle with a rim inside it — never outside, so an exact-size
        // rect holds all four rims.
        public static void Box(Rect r, Color fill, Color border, float thickness, float radius = 0f)
        {
            r = Whole(r);
            // The rim is at least one whole pixel; a fractional rim would blur after snapping.
            thickness = Mathf.Max(1f, Mathf.Round(thickness));
            Shape(r, border, radius);
            Shape(new Rect(r.x + thickness, r.y + thickness,
                    r.width - 2f * thickness, r.height - 2f * thickness), fill, Mathf.Max(0f, radius - thickness));
        }

        // Draws only the sprite's region of its texture.
        private static void DrawSprite(Rect r, Sprite sprite, float alpha)
        {
            if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
            Rect cell = sprite.textureRect;
            Texture2D tex = sprite.texture;
            // Sprite rects are in pixels; dividing by texture size gives the 0..1 coordinates
            // DrawTextureWithTexCoords needs.
            Rect coords = new(cell.x / tex.width, cell.y / tex.height, cell.width / tex.width,
                cell.height / tex.height);
            Color old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, old.a * alpha);
            GUI.DrawTextureWithTexCoords(r, tex, coords, true);
            GUI.color = old;
        }

        // --- Cached results: formatting and clipping would otherwise allocate every frame ---

        private static string Number(int value)
        {
            if (Numbers.TryGetValue(value, out string text)) return text;
            // Past 256 entries the cache is cleared instead of evicting single values.
            if (Numbers.Count > 256) Numbers.Clear(); // a gold stepper can wander a lot
            // Grouping follows the current culture, e.g. 12345 shows as "12,345" under an English
            // culture.
            text = value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            Numbers[value] = text;
            return text;
        }

        // Shortens text that does not fit the width, ending it with an ellipsis.
        private static string Clipped(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text) || width <= 1f) return text;
            int whole = (int)width;
            int size = style.fontSize;
            // A hit must match width and font size too; one text in two columns or scales keeps
            // only its latest entry and is recomputed when they alternate.
            if (Clips.TryGetValue(text, out Clip hit) && hit.Width == whole && hit.Size == size) return hit.Result;
            // The whole cache is dropped past 512 entries, bounding memory when many distinct
            // strings pass through.
            if (Clips.Count > 512) Clips.Clear();
            string result = text;
            if (style.CalcSize(Content(text)).x > width)
            {
                int fit = 0, high = text.Length;
                while (fit < high) // the longest prefix whose ellipsised form still fits
                {
                    // Rounding mid up keeps the search moving when fit = mid; with fit 3 and high
                    // 4 it tests 4, not 3 again.
                    int mid = (fit + high + 1) / 2;
                    // Trailing spaces are trimmed before the ellipsis so "word …" never appears;
                    // the same trim is applied to the final result.
                    if (style.CalcSize(Content(text.Substring(0, mid).TrimEnd() + "…")).x <= width) fit = mid;
                    else high = mid - 1;
                }

                // When even one character plus the ellipsis does not fit, fit stays 0 and the
                // result is the ellipsis alone.
                result = text.Substring(0, fit).TrimEnd() + "…";
            }

            Clips[text] = new Clip { Width = whole, Size = size, Result = result };
            return result;
        }

        private static GUIStyle Style(so style, float s, TextAnchor anchor, bool wrap)
        {
            // One shared style is reused and reconfigured per call, so a returned GUIStyle holds
            // only until the next Style, Width or Height call.
            if (_text == null)
                _text = new GUIStyle(GUI.skin.label)
                {
                    richText = true, clipping = TextClipping.Clip,
                    padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0)
                };
            _text.font = SerifFont();
            // Font size never falls below 10 however far the layout shrinks.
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

        // A paper card: parchment with a rim and an inset text block.
        // `selected` adds a highlight around it.
        public static Rect Paper(Rect r, float s, bool selected)
        {
            if (selected)
                Box(Grow(r, Px(2f, s)), sn.Highlight, sn.Highlight, 0f, Px(4f, s));
            Box(r, sn.Sheet, sn.SheetBorder, Line(s), Px(2f, s));
            float pad = Px(8f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2 * pad);
        }

        // Rotates following GUI drawing slightly around the rect's centre, by an angle picked
        // from the index; returns the matrix to restore with Straighten.
        public static Matrix4x4 Tilt(Rect r, int index)
        {
            Matrix4x4 old = GUI.matrix;
            // The double modulo maps negative indices into range, e.g. −1 picks the last angle,
            // 1.7 degrees... no, −1; index −1 gives 7.
            GUIUtility.RotateAroundPivot(Tilts[(index % Tilts.Length + Tilts.Length) % Tilts.Length], r.center);
            return old;
        }

        public static void Straighten(Matrix4x4 before)
        {
            GUI.matrix = before;
        }

        // A progress bar: rim, background and a fill of the given fraction.
        public static void Bar(Rect r, float fill, float s)
        {
            float rim = Line(s);
            Fill(r, sn.ButtonBorder);
            Fill(new Rect(r.x + rim, r.y + rim, r.width - 2 * rim, r.height - 2 * rim), sn.BarBack);
            Fill(new Rect(r.x + rim, r.y + rim, (r.width - 2 * rim) * Mathf.Clamp01(fill), r.height - 2 * rim),
                sn.WarningInk);
        }

        // A number stepper — − value + — clamped to the bounds; shift steps by 10.
        public static int Quantity(Rect r, int value, int maximum, float s, int minimum = 1)
        {
            float rim = Line(s);
            Fill(r, sn.SheetBorder);
            Fill(new Rect(r.x + rim, r.y + rim, r.width - 2 * rim, r.height - 2 * rim), sn.Sheet);
            float third = r.width / 3f;
            int step = Event.current.shift ? 10 : 1;
            Rect less = new(r.x, r.y, third, r.height), more = new(r.xMax - third, r.y, third, r.height);
            Write(less, "−", so.Sheet, s, TextAnchor.MiddleCenter);
            Write(new Rect(r.x + third, r.y, third, r.height), Number(value), so.Sheet, s, TextAnchor.MiddleCenter);
            Write(more, "+", so.Sheet, s, TextAnchor.MiddleCenter);
            // The step reads the shift state of the current event, so shift must be held while
            // clicking.
            if (GUI.Button(less, GUIContent.none, GUIStyle.none)) value -= step;
            if (GUI.Button(more, GUIContent.none, GUIStyle.none)) value += step;
            // When maximum is below minimum the bound becomes minimum, so the result is always at
            // least minimum.
            return Mathf.Clamp(value, minimum, Mathf.Max(minimum, maximum));
        }

        public static string WoodTextField(Rect r, string name, string value, int maximum, float s)
        {
            return TextField(r, name, value, maximum, s, true);
        }

        public static string SheetTextField(Rect r, string name, string value, int maximum, float s)
        {
            return TextField(r, name, value, maximum, s, false);
        }

        private static string TextField(Rect r, string name, string value, int maximum, float s, bool onWood)
        {
            // The focused field gets a highlighted rim.
            bool active = GUI.GetNameOfFocusedControl() == name;
            Box(r, onWood ? sn.List : sn.Sheet, active ? sn.Highlight : onWood ? sn.WoodBorder : sn.SheetBorder,
                Line(s));
            if (_field == null)
                _field = new GUIStyle(GUI.skin.textField)
                    { alignment = TextAnchor.MiddleCenter };
            // The skin's backgrounds are dropped; the box above is the field's surface.
            _field.normal.background = _field.hover.background =
                _field.active.background = _field.focused.background = null;
            _field.font = SerifFont();
            _field.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(so.Sheet.Px, s)));
            Color color = onWood
                ? sn.WoodText
                : sn.Ink;
            _field.normal.textColor = _field.hover.textColor = _field.active.textColor =
                _field.focused.textColor = color;
            // The name must be set directly before the TextField call so it tags that control.
            GUI.SetNextControlName(name);
            return GUI.TextField(r, value, maximum, _field);
        }

        // Wrapped text in a vertical scroll view.
        public static void ScrollText(Rect r, ref Vector2 scroll, string text, so style, float s)
        {
            // 14 units are kept for the vertical scrollbar.
            float viewWidth = Mathf.Max(1f, r.width - Px(14f, s));
            // The content is at least the view's height, so short text still starts at the top.
            float height = Mathf.Max(r.height, Height(text, style, s, viewWidth));
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, viewWidth, height));
            Write(new Rect(0f, 0f, viewWidth, height), text, style, s, TextAnchor.UpperLeft, true);
            GUI.EndScrollView();
        }

        // Grows a rect outward on every side — around an outer rim, e.g. a selection
        public static Rect Grow(Rect r, float d)
        {
            return new Rect(r.x - d, r.y - d, r.width + 2 * d, r.height + 2 * d);
        }

        private static GUIContent Content(string text)
        {
            // The same GUIContent is overwritten each call; its text is valid only until the next
            // measure.
            Measure.text = text;
            return Measure;
        }

        // Snaps a rect to whole screen pixels, so that rims drawn from fractional
        // coordinates keep an even thickness.
        private static Rect Whole(Rect r)
        {
            Vector2 origin = GUIUtility.GUIToScreenPoint(Vector2.zero);
            // Rounding happens in screen space, then the GUI offset is removed, so the snap holds
            // inside groups and scroll views whose origin is fractional.
            float x = Mathf.Round(r.x + origin.x) - origin.x, y = Mathf.Round(r.y + origin.y) - origin.y;
            // Both edges are rounded and the size is taken from them, so adjacent rects share an
            // edge instead of leaving a one-pixel gap.
            return new Rect(x, y, Mathf.Round(r.xMax + origin.x) - origin.x - x,
                Mathf.Round(r.yMax + origin.y) - origin.y - y);
        }

        // A filled rounded rectangle; a radius under 0.75 draws a plain fill.
        private static void Shape(Rect r, Color c, float radius)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            if (radius < 0.75f)
            {
                Fill(r, c);
                return;
            }

            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * old.a);
            // The corner is capped at half the shorter side so the two corner slices never cross;
            // 0.25 matches ShapeRadius / ShapeSide (16 / 64), the texture's corner fraction.
            NineSlice(r, RoundedShape(), 0.25f, Mathf.Min(radius, Mathf.Min(r.width, r.height) / 2f));
            GUI.color = old;
        }

        // A nine-slice draw: the texture's corners render at the corner size and its
        // edges and centre stretch, so the rounding is never distorted. `uvMargin` is the
        // corner's UV fraction.
        private static void NineSlice(Rect r, Texture2D tex, float uvMargin, float corner)
        {
            float[] x = SliceX, y = SliceY, u = SliceU;
            x[0] = r.x;
            x[1] = r.x + corner;
            x[2] = r.xMax - corner;
            x[3] = r.xMax;
            y[0] = r.y;
            y[1] = r.y + corner;
            y[2] = r.yMax - corner;
            y[3] = r.yMax;
            u[0] = 0f;
            u[1] = uvMargin;
            u[2] = 1f - uvMargin;
            u[3] = 1f;
            for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
            {
                Rect draw = new(x[column], y[row], x[column + 1] - x[column], y[row + 1] - y[row]);
                // A rect thinner than two corners leaves zero-width middle slices; they are
                // skipped rather than drawn.
                if (draw.width <= 0 || draw.height <= 0) continue;
                // Texture V runs bottom-up while GUI rows run top-down, so row bounds are flipped
                // with 1 − u.
                Rect texels = new(u[column], 1f - u[row + 1], u[column + 1] - u[column], u[row + 1] - u[row]);
                GUI.DrawTextureWithTexCoords(draw, tex, texels, true);
            }
        }

        // A white rounded-square texture, generated once, antialiased at the corners.
        private static Texture2D RoundedShape()
        {
            if (_shape != null) return _shape;
            var tex = new Texture2D(ShapeSide, ShapeSide, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            _shape = tex;
            var pixels = new Color32[ShapeSide * ShapeSide];
            for (int py = 0; py < ShapeSide; py++)
            for (int px = 0; px < ShapeSide; px++)
            {
                // Distance from the inner square whose corners sit ShapeRadius in from each edge;
                // zero inside it, so only the four corner quarters curve. With ShapeSide 64 and
                // ShapeRadius 16 a corner pixel centre at 0.5 lies 15.5 out on each axis.
                float cx = Mathf.Max(0f, Mathf.Max(ShapeRadius - (px + 0.5f), px + 0.5f - (ShapeSide - ShapeRadius)));
                float cy = Mathf.Max(0f, Mathf.Max(ShapeRadius - (py + 0.5f), py + 0.5f - (ShapeSide - ShapeRadius)));
                float outside = Mathf.Sqrt(cx * cx + cy * cy) - ShapeRadius;
                // Alpha ramps across one pixel around the circle edge: 0.5 − distance, clamped, so
                // a pixel centred on the curve gets half coverage.
                pixels[py * ShapeSide + px] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - outside) * 255f));
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }
    }
}
