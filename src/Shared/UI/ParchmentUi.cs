using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;

namespace PRIRONOR.Shared.UI
{
    /// <summary>Immediate-mode mud-on-parchment chrome. Sizes are CSS px;
    /// Px scales them by K and the display scale s to physical pixels.</summary>
    internal static class ParchmentUi
    {
        // CSS px ×1.5 → plugin coords.
        public const float K = 1.5f;
        private const float WindowPad = 12f;
        private const float WindowBorder = 2f;
        private const float WindowRadius = 6f;
        private const float SheetRadius = 3f;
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
        private const int ShapeSide = 64;
        private const int ShapeRadius = 16;

        private static GUIStyle _text;
        private static Texture2D _shape;
        private static GUIStyle _field;

        #region Scaling / geometry
        public static float Px(float css, float s) => css * K * s;
        /// <summary>
        /// At least one pixel: 0.67 CSS px is about 1 plugin px at scale 1 and would fall below a
        /// pixel when the panel is scaled down.
        /// </summary>
        public static float Line(float s) => Mathf.Max(1f, Px(0.67f, s));
        #endregion

        #region Frames & headers

        /// <summary>The overlay frame: a solid wood frame that follows the
        /// content. Every window boundary is screen-pixel aligned.</summary>
        public static Rect Window(Rect r, float s)
        {
            Box(r, ParchmentPalette.Wood, ParchmentPalette.WoodBorder, Px(WindowBorder, s), Px(WindowRadius, s));
            // The content inset is the padding plus the border: (12+2)·1.5 = 21 plugin px at scale
            // 1.
            float p = Px(WindowPad + WindowBorder, s);
            return new Rect(r.x + p, r.y + p, r.width - 2f * p, r.height - 2f * p);
        }

        /// <summary>Fit the panel to the display (never upscaled). 24 px margin
        /// keeps it off the screen edge.</summary>
        public static float Scale(float width, float height) =>
            Mathf.Min(1f, (Screen.width - 2f * 12f) / width, (Screen.height - 2f * 12f) / height);

        /// <summary>Pixel-snap a rect to the screen grid.</summary>
        private static Rect Whole(Rect r)
        {
            // The GUI origin may sit at a fractional screen position inside groups or scroll
            // views, so rounding happens in screen space and is then converted back.
            Vector2 p = GUIUtility.GUIToScreenPoint(Vector2.zero);
            float x = Mathf.Round(r.x + p.x) - p.x;
            float y = Mathf.Round(r.y + p.y) - p.y;
            // Width and height come from the rounded far edges, not the rounded size, so adjacent
            // rects that share an edge still meet without a gap.
            return new Rect(x, y, Mathf.Round(r.xMax + p.x) - p.x - x, Mathf.Round(r.yMax + p.y) - p.y - y);
        }

        /// <summary>Structural plugin-space rect centered on the screen.</summary>
        public static Rect Centered(float width, float height, float s)
        {
            // Centered scales by s only, not by K, so callers pass sizes already in plugin
            // coordinates.
            float w = width * s, h = height * s;
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        /// <summary>Icon medallion, centered title and a one-line centered
        /// subtitle. Returns the header height.</summary>
        public static float Header(Rect c, float s, Texture2D icon, string title, string subtitle)
        {
            float iside = icon != null ? Px(IconSide, s) : 0f;
            float gap = icon != null ? Px(IconGap, s) : 0f;
            // The title is capped at the space left beside the icon; longer titles get an
            // ellipsis, and the icon and title are centered together as one group.
            float tw = Mathf.Min(Width(title, ParchmentText.Title, s), c.width - iside - gap);
            float x = c.center.x - (iside + gap + tw) / 2f;
            float tileTop = c.y;
            float line = Px(TitleLine, s);
            if (icon != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(x, tileTop, iside, iside), icon, ScaleMode.ScaleToFit, true);
            // +2 guards against a sub-pixel width round making Clipped drop the
            // final glyph.
            Write(new Rect(x + iside + gap, tileTop, tw + 2f, line), title, ParchmentText.Title, s, TextAnchor.MiddleLeft);
            // Without a subtitle only the title line and the bottom margin are kept.
            if (string.IsNullOrEmpty(subtitle)) return line + Px(SubMargin, s);
            float subTop = c.y + line + Px(2f, s);
            Write(new Rect(c.x, subTop, c.width, Px(SubLine, s)), subtitle, ParchmentText.Subtitle, s, TextAnchor.MiddleCenter);
            return line + Px(TitleMargin + SubLine + SubMargin, s);
        }
        #endregion

        #region Controls

        /// <summary>Mud-filled plank button with an optional icon before the
        /// text. Returns whether it was clicked.</summary>
        public static bool Button(Rect r, string text, float s, CommonUiIcon? icon = null)
        {
            bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
            Color fill = hot ? Color.Lerp(ParchmentPalette.Button, ParchmentPalette.ButtonBorder, 0.35f) : ParchmentPalette.Button;
            Color prior = GUI.color;
            // Disabled buttons draw at half alpha; GUI.color is restored before the hit test.
            if (!GUI.enabled)
                GUI.color = new Color(prior.r, prior.g, prior.b, prior.a * 0.5f);
            Box(r, fill, ParchmentPalette.ButtonBorder, Line(s), Px(3f, s));
            Rect label = r;
            if (icon != null)
            {
                float side = Px(18f, s);
                float pad = Px(6f, s);
                CommonUiIcons.Draw(new Rect(r.x + pad, r.center.y - side / 2f, side, side), icon.Value);
                label.xMin += side + pad;
            }
            Write(label, text, ParchmentText.Button, s, TextAnchor.MiddleCenter);
            GUI.color = prior;
            // The invisible button is drawn last, after the plank and label, so it takes the click
            // without painting anything over them.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Plugin-space button width: text + icon + side padding.</summary>
        public static float ButtonWidth(string text, float s, CommonUiIcon? icon = null)
            => Width(text, ParchmentText.Button, s) + Px(22f + (icon != null ? 24f : 0f), s);

        /// <summary>Right-aligned button that advances the cursor leftward, for
        /// action rows (Reset  Overwrite  Save).</summary>
        public static bool ButtonRight(ref float x, float y, string text, float s, CommonUiIcon? icon = null)
        {
            float w = ButtonWidth(text, s, icon);
            x -= w;
            bool result = Button(new Rect(x, y, w, Px(ButtonHeight, s)), text, s, icon);
            // The 8 CSS px gap is left to the left of the button just drawn, ready for the next
            // one.
            x -= Px(8f, s);
            return result;
        }

        /// <summary>Paper tab with an optional icon; the active tab flows into
        /// the panel below it like a real parchment tab. Advances the cursor
        /// rightward and returns whether it was clicked.</summary>
        public static bool Tab(ref float x, float y, string text, bool active, float s, CommonUiIcon? icon = null)
        {
            float w = Width(text, ParchmentText.Tab, s) + Px(22f, s);
            float h = Px(TabHeight, s);
            float bottom = Line(s);
            float down = Px(4f, s);
            if (icon != null) w += Px(22f, s);
            Rect frame = new Rect(x, y, w, h);
            // The active tab reaches down past its frame by the corner size plus one line,
            // overlapping the panel so its lower rounded corners are hidden behind the panel.
            // Inactive tabs start 2 CSS px lower and so sit visually behind it.
            Rect tab = active
                ? new Rect(frame.x, frame.y, frame.width, frame.height + down + bottom)
                : new Rect(frame.x, frame.y + Px(2f, s), frame.width, frame.height - Px(2f, s) + down);
            Color fill = active ? ParchmentPalette.List : frame.Contains(Event.current.mousePosition) ? ParchmentPalette.SelectedRow : ParchmentPalette.Wood;
            Box(tab, fill, ParchmentPalette.WoodBorder, bottom, down);
            float bonus = icon != null ? Px(22f, s) : 0f;
            if (icon != null)
                CommonUiIcons.Draw(new Rect(frame.x + Px(5f, s), tab.y + Px(4f, s), Px(17f, s), Px(17f, s)), icon.Value);
            // The label height subtracts the inactive tab's 2 px drop so the text stays centered
            // in the visible part of the tab.
            Write(new Rect(frame.x + bonus, tab.y, frame.width - bonus, h - (tab.y - frame.y)),
                text, active ? ParchmentText.Wood : ParchmentText.Tab, s, TextAnchor.MiddleCenter);
            if (active)
            {
                _activeTab = frame;
                _activeTabFrame = Time.frameCount;
            }
            x += w + Px(3f, s);
            // Clicks use the unshifted frame, so active and inactive tabs have the same hit area.
            return GUI.Button(frame, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Icon tab that wraps to a fresh row when it would overrun
        /// <paramref name="bounds"/>.</summary>
        public static bool WrappedTab(ref float x, ref float y, Rect bounds, string text, bool active, float s, CommonUiIcon icon)
        {
            // 44 CSS px matches the width Tab adds for side padding (22) plus an icon (22).
            float need = Width(text, ParchmentText.Tab, s) + Px(44f, s);
            // The wrap only happens when the cursor has already moved past the row start, so one
            // tab too wide for the bounds still draws on the current row instead of wrapping
            // forever.
            if (x + need > bounds.xMax && x > bounds.x + Px(8f, s))
            {
                x = bounds.x + Px(6f, s);
                y += Px(28f, s);
            }
            return Tab(ref x, y, text, active, s, icon);
        }

        /// <summary>Icon action button with the same right-to-left contract as
        /// ButtonRight; wraps to a fresh right edge on its own row if the bar
        /// is full.</summary>
        public static bool WrappedButton(ref float right, ref float y, Rect bounds, string text, float s, CommonUiIcon icon)
        {
            // Unlike WrappedTab, this wraps even when the row is empty, so a button wider than the
            // bounds moves down one row each time.
            if (right - ButtonWidth(text, s, icon) < bounds.x)
            {
                right = bounds.xMax;
                y += Px(34f, s);
            }
            return ButtonRight(ref right, y, text, s, icon);
        }
        #endregion

        private static Rect _activeTab;

        /// <summary>List panel; an active tab drawn this frame directly above it
        /// joins the panel. Returns the content rect; rows draw into it.</summary>
        public static Rect Panel(Rect r, float s)
        {
            // Thin border only: the panel must read as paper sitting ON the
            // wood, not as a wood border around the paper.
            Box(r, ParchmentPalette.List, ParchmentPalette.WoodBorder, Line(s), Px(4f, s));
            // The join only happens when Tab drew an active tab in this same frame and its bottom
            // lies within 2 CSS px of the panel top, so a stale tab from an earlier frame never
            // cuts into a panel.
            if (_activeTabFrame == Time.frameCount && Mathf.Abs(_activeTab.yMax - r.y) <= Px(2f, s))
            {
                // Cover the panel's rim under the active tab.
                float rim = Line(s);
                // The patch is three rims tall, starting one rim above the panel, so it covers the
                // panel's top border and the tab's bottom border between the tab's side rims.
                Fill(new Rect(_activeTab.x + rim, r.y - rim, _activeTab.width - 2f * rim, 3f * rim), ParchmentPalette.List);
            }
            float pad = Px(6f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>Flush ledger panel with straight corners.</summary>
        public static Rect List(Rect r, float s)
        {
            Box(r, ParchmentPalette.List, ParchmentPalette.WoodBorder, Line(s), 0f);
            float inset = Px(4f, s);
            return new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset);
        }

        /// <summary>Selectable list row with a rule under it. Dim fades the row;
        /// the right label is reserved only when present and the name label
        /// clips to the remaining width instead of overlapping it.</summary>
        public static bool Row(Rect r, float s, string left, string right, bool selected, bool dim, Sprite icon)
        {
            if (selected) Fill(r, ParchmentPalette.SelectedRow);
            else if (r.Contains(Event.current.mousePosition)) Fill(r, ParchmentPalette.ListRule);
            Fill(new Rect(r.x, r.yMax - Line(s), r.width, Line(s)), ParchmentPalette.ListRule);
            ParchmentText style = dim ? ParchmentText.ListDim : ParchmentText.List;
            float x = r.x + Px(6f, s);
            if (icon != null)
            {
                // The icon is square and leaves a 3 CSS px margin above and below it inside the
                // row.
                float isize = r.height - Px(6f, s);
                DrawSprite(new Rect(x, r.y + Px(3f, s), isize, isize), icon, dim ? 0.5f : 1f);
                x += isize + Px(6f, s);
            }
            float rw = string.IsNullOrEmpty(right) ? 0f : Width(right, style, s) + Px(6f, s);
            // The name's width leaves room for the right label plus a 6 px margin on each side, so
            // a long name is cut with an ellipsis instead of running under the figure.
            Write(new Rect(x, r.y, r.xMax - x - rw - Px(6f, s), r.height), left, style, s, TextAnchor.MiddleLeft);
            if (rw > 0f)
                Write(new Rect(r.xMax - rw - Px(6f, s), r.y, rw, r.height), right, style, s, TextAnchor.MiddleRight);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Status chip centered at <paramref name="centerX"/>; returns its width.</summary>
        public static float Chip(float centerX, float y, string text, Color fill, Color rim, float s)
        {
            float w = Width(text, ParchmentText.SheetSmall, s) + Px(16f, s);
            float h = Px(18f, s);
            Rect r = new Rect(centerX - w / 2f, y, w, h);
            // The radius is half the height, which gives pill-shaped ends.
            Box(r, fill, rim, Line(s), h / 2f);
            Write(r, text, ParchmentText.SheetSmall, s, TextAnchor.MiddleCenter);
            return w;
        }

        /// <summary>Sheet (mission) paper; returns the content rect.</summary>
        public static Rect Sheet(Rect r, float s)
        {
            Box(r, ParchmentPalette.Sheet, ParchmentPalette.SheetBorder, Line(s), Px(SheetRadius, s));
            return new Rect(r.x + Px(12f, s), r.y + Px(10f, s), r.width - Px(24f, s), r.height - Px(20f, s));
        }

        /// <summary>Wrapped sheet title + subtitle under a rule.</summary>
        public static void SheetTitle(ref float y, Rect sheet, string title, string sub, float s)
        {
            // Title height is at least 20 CSS px, so an empty or very short title still moves the
            // cursor down a full line.
            float lineh = Mathf.Max(Px(20f, s), Height(title, ParchmentText.SheetTitle, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, lineh), title, ParchmentText.SheetTitle, s, TextAnchor.UpperLeft, wrap: true);
            y += lineh + Px(2f, s);
            if (string.IsNullOrEmpty(sub)) return;
            float subh = Mathf.Max(Px(SubLine, s), Height(sub, ParchmentText.Soft, s, sheet.width));
            Write(new Rect(sheet.x, y, sheet.width, subh), sub, ParchmentText.Soft, s, TextAnchor.UpperLeft, wrap: true);
            y += subh + Px(5f, s);
            Fill(new Rect(sheet.x, y, sheet.width, Line(s)), ParchmentPalette.Rule);
            y += Px(8f, s);
        }

        /// <summary>Wrapped body paragraph; advances the sheet cursor. An icon
        /// slots before the text and the text wraps beside it.</summary>
        public static void Paragraph(ref float y, Rect sheet, string text, ParchmentText style, float s, float margin = 8f, CommonUiIcon? icon = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (icon != null)
            {
                float isize = Px(22f, s);
                CommonUiIcons.Draw(new Rect(sheet.x, y, isize, isize), icon.Value);
                // Narrowing the local copy of the rect makes the text wrap in the space beside the
                // icon.
                sheet.xMin += isize + Px(6f, s);
            }
            float h = Height(text, style, s, sheet.width);
            // With an icon, the block is at least as tall as the icon, so the next paragraph does
            // not overlap it.
            if (icon != null) h = Mathf.Max(h, Px(22f, s));
            Write(new Rect(sheet.x, y, sheet.width, h), text, style, s, TextAnchor.UpperLeft, wrap: true);
            y += h + Px(margin, s);
        }

        /// <summary>Right-aligned gold amount line ("Pay  ⛁ 730").</summary>
        public static void GoldField(ref float y, Rect sheet, string label, int gold, float s, ParchmentText figure = null)
        {
            ParchmentText figureText = figure ?? ParchmentText.Sheet;
            // Line height is 1.25 times the figure size, but at least 17 CSS px.
            float h = Mathf.Max(Px(17f, s), Px(figureText.Px * 1.25f, s));
            Write(new Rect(sheet.x, y, sheet.width * 0.65f, h), label, ParchmentText.Sheet, s, TextAnchor.MiddleLeft);
            Gold(new Rect(sheet.x, y, sheet.width, h), gold, figureText, s, TextAnchor.MiddleRight);
            y += h + Px(4f, s);
        }

        /// <summary>Coin icon + number; the icon side follows the text size.
        /// Returns the drawn width for anchoring.</summary>
        public static float Gold(Rect r, int gold, ParchmentText style, float s, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            string num = Number(gold);
            // The coin is one CSS px larger than the text size so it lines up with the digits' cap
            // height.
            float side = Px(style.Px + 1f, s);
            float gap = Px(4f, s);
            float textWidth = Width(num, style, s);
            float w = side + gap + textWidth;
            float x = anchor == TextAnchor.MiddleRight ? r.xMax - w : anchor == TextAnchor.MiddleCenter ? r.center.x - w / 2f : r.x;
            // Round the side once and center from that value so the icon
            // stays square.
            float rounded = Mathf.Round(side);
            CommonUiIcons.Draw(new Rect(Mathf.Round(x), Mathf.Round(r.center.y - rounded / 2f), rounded, rounded), CommonUiIcon.Coins);
            // The extra 2 px keeps the clip from dropping the final digit after rounding, as in
            // Header.
            Write(new Rect(x + side + gap, r.y, textWidth + 2f, r.height), num, style, s, TextAnchor.MiddleLeft);
            return w;
        }

        private static readonly Dictionary<int, string> Numbers = new Dictionary<int, string>();
        private static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
        private static readonly float[] SliceX = new float[4];
        private static readonly float[] SliceY = new float[4];
        private static readonly float[] SliceU = new float[4];
        private static int _activeTabFrame = -1;
        private static readonly float[] Tilts = { -1.6f, 1.2f, -0.7f, 1.7f, -1.2f, 0.6f, 1.4f, -1f };

        private sealed class Clip
        {
            public int Width, Size;
            public string Result;
        }

        public static void Write(Rect r, string text, ParchmentText style, float s, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
        {
            GUIStyle gui = Style(style, s, anchor, wrap);
            // Wrapped text is left to the label's own clipping; single-line text is cut with an
            // ellipsis to fit the rect width.
            GUI.Label(r, wrap ? text : Clipped(text, gui, r.width), gui);
        }

        public static float Width(string text, ParchmentText style, float s)
            => Style(style, s, TextAnchor.MiddleLeft, false).CalcSize(Content(text)).x;

        /// <summary>Wrapped height (sheet paragraphs: item notes can grow).</summary>
        public static float Height(string text, ParchmentText style, float s, float width)
            => Style(style, s, TextAnchor.UpperLeft, true).CalcHeight(Content(text), width);

        /// <summary>Solid fill, painted only during Repaint; its alpha is
        /// multiplied by the current GUI.color alpha.</summary>
        public static void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color prior = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prior.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prior;
        }

        /// <summary>Pixel-snapped fill with a solid border of whole-pixel
        /// thickness, both with rounded corners.</summary>
        public static void Box(Rect r, Color fill, Color border, float thickness, float radius = 0f)
        {
            // Snapping happens before both shapes, so the border and the fill share the same pixel
            // grid and the inset stays exactly thickness wide.
            r = Whole(r);
            // At least one whole pixel, so a border never vanishes or blurs at small display
            // scales.
            thickness = Mathf.Max(1f, Mathf.Round(thickness));
            Shape(r, border, radius);
            // The inner radius shrinks by the border thickness so the fill's corner stays
            // concentric with the border's corner; it floors at zero for thick borders on small
            // radii.
            Shape(new Rect(r.x + thickness, r.y + thickness, r.width - 2f * thickness, r.height - 2f * thickness), fill, Mathf.Max(0f, radius - thickness));
        }

        private static void DrawSprite(Rect r, Sprite sprite, float alpha)
        {
            if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
            Rect uv = sprite.textureRect;
            Texture2D tex = sprite.texture;
            Rect texCoords = new Rect(uv.x / tex.width, uv.y / tex.height, uv.width / tex.width, uv.height / tex.height);
            Color prior = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, prior.a * alpha);
            GUI.DrawTextureWithTexCoords(r, tex, texCoords, true);
            GUI.color = prior;
        }

        private static string Number(int value)
        {
            if (Numbers.TryGetValue(value, out string cached)) return cached;
            // The number cache is cleared whole past 256 entries. The strings use the current
            // culture's group separator, so 730000 may show as "730,000".
            if (Numbers.Count > 256) Numbers.Clear();
            cached = value.ToString("N0", CultureInfo.CurrentCulture);
            Numbers[value] = cached;
            return cached;
        }

        private static string Clipped(string text, GUIStyle style, float width)
        {
            // Empty text, or a width of one pixel or less, is returned unchanged, with no
            // ellipsis.
            if (string.IsNullOrEmpty(text) || width <= 1f) return text;
            int size = style.fontSize;
            // The cache is keyed by text but only valid for the same integer width and font size;
            // a mismatch recomputes and overwrites the entry.
            if (Clips.TryGetValue(text, out Clip cached) && cached.Width == (int)width && cached.Size == size) return cached.Result;
            // The cache is emptied as a whole once it passes 512 entries, which bounds memory when
            // many distinct strings are drawn.
            if (Clips.Count > 512) Clips.Clear();
            string result = text;
            if (style.CalcSize(Content(text)).x > width)
            {
                // Binary search for the longest prefix that still fits with the ellipsis. lo can
                // reach zero, leaving just "…".
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    // Rounding mid up keeps the loop from stalling when hi is lo + 1.
                    int mid = (lo + hi + 1) / 2;
                    if (style.CalcSize(Content(text.Substring(0, mid).TrimEnd() + "…")).x <= width) lo = mid;
                    else hi = mid - 1;
                }
                result = text.Substring(0, lo).TrimEnd() + "…";
            }
            Clips[text] = new Clip { Width = (int)width, Size = size, Result = result };
            return result;
        }

        // Reused GUIContent so measuring and clipping do not allocate per call.
        private static readonly GUIContent Measure = new GUIContent();

        private static GUIContent Content(string text)
        {
            // The shared content is overwritten on every call, so its result is only valid until
            // the next measure.
            Measure.text = text;
            return Measure;
        }

        private static GUIStyle Style(ParchmentText style, float s, TextAnchor anchor, bool wrap)
        {
            // Identical to GUI.skin.label except font and face, with padding
            // and margin zeroed so measured sizes match the drawn text.
            if (_text == null)
                _text = new GUIStyle(GUI.skin.label) { richText = true, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            _text.font = SerifFont();
            // Font size is at least 10 so tiny display scales still produce readable text.
            _text.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(style.Px, s)));
            _text.fontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal;
            _text.alignment = anchor;
            _text.wordWrap = wrap;
            _text.normal.textColor = style.Color;
            return _text;
        }

        private static Font SerifFont() => MtFonts.Text();

        /// <summary>Paper card; a selected card gets a highlight halo behind
        /// it. Returns the content rect.</summary>
        public static Rect Paper(Rect r, float s, bool selected)
        {
            if (selected)
                Box(Grow(r, Px(2f, s)), ParchmentPalette.Highlight, ParchmentPalette.Highlight, 0f, Px(4f, s));
            Box(r, ParchmentPalette.Sheet, ParchmentPalette.SheetBorder, Line(s), Px(2f, s));
            float pad = Px(8f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>Rotates the GUI around the rect's center by a small tilt
        /// picked from the index. Pair every call with <see cref="Straighten"/>.</summary>
        public static Matrix4x4 Tilt(Rect r, int index)
        {
            // The matrix from before the rotation is returned so Straighten can undo exactly this
            // tilt even when tilts are nested.
            Matrix4x4 prior = GUI.matrix;
            // Double modulo keeps negative indices in range; for example index -1 picks the last
            // tilt, 1.
            GUIUtility.RotateAroundPivot(Tilts[((index % Tilts.Length) + Tilts.Length) % Tilts.Length], r.center);
            return prior;
        }

        public static void Straighten(Matrix4x4 before) => GUI.matrix = before;

        /// <summary>Progress bar: border, dark back and a fill proportional to
        /// <paramref name="fill"/> (clamped to 0..1).</summary>
        public static void Bar(Rect r, float fill, float s)
        {
            float th = Line(s);
            Fill(r, ParchmentPalette.ButtonBorder);
            Fill(new Rect(r.x + th, r.y + th, r.width - 2f * th, r.height - 2f * th), ParchmentPalette.BarBack);
            Fill(new Rect(r.x + th, r.y + th, (r.width - 2f * th) * Mathf.Clamp01(fill), r.height - 2f * th), ParchmentPalette.WarningInk);
        }

        /// <summary>Quantity stepper: − / value / +, Shift steps by 10. Clamped to
        /// <paramref name="minimum"/>..<paramref name="maximum"/> (at least minimum).</summary>
        public static int Quantity(Rect r, int value, int maximum, float s, int minimum = 1)
        {
            float th = Line(s);
            Fill(r, ParchmentPalette.SheetBorder);
            Fill(new Rect(r.x + th, r.y + th, r.width - 2f * th, r.height - 2f * th), ParchmentPalette.Sheet);
            float third = r.width / 3f;
            // Shift is read from the current event, so it applies on the same click that presses a
            // button.
            int step = Event.current.shift ? 10 : 1;
            Rect minus = new Rect(r.x, r.y, third, r.height);
            Rect plus = new Rect(r.xMax - third, r.y, third, r.height);
            Write(minus, "−", ParchmentText.Sheet, s, TextAnchor.MiddleCenter);
            Write(new Rect(r.x + third, r.y, third, r.height), Number(value), ParchmentText.Sheet, s, TextAnchor.MiddleCenter);
            Write(plus, "+", ParchmentText.Sheet, s, TextAnchor.MiddleCenter);
            if (GUI.Button(minus, GUIContent.none, GUIStyle.none)) value -= step;
            if (GUI.Button(plus, GUIContent.none, GUIStyle.none)) value += step;
            // The upper bound is raised to minimum when maximum is smaller, so Mathf.Clamp always
            // gets a valid range and the result is never below minimum.
            return Mathf.Clamp(value, minimum, Mathf.Max(minimum, maximum));
        }

        /// <summary>Wood-frame text field; returns the edited value.</summary>
        public static string WoodTextField(Rect r, string name, string value, int maximum, float s)
            => TextField(r, name, value, maximum, s, onWood: true);

        /// <summary>Parchment-frame text field (Sheet face / SheetBorder rim);
        /// returns the edited value.</summary>
        public static string SheetTextField(Rect r, string name, string value, int maximum, float s)
            => TextField(r, name, value, maximum, s, onWood: false);

        private static string TextField(Rect r, string name, string value, int maximum, float s, bool onWood)
        {
            // Focus is checked before drawing, so the highlighted rim reflects the state of the
            // previous event.
            bool focused = GUI.GetNameOfFocusedControl() == name;
            Box(r, onWood ? ParchmentPalette.List : ParchmentPalette.Sheet, focused ? ParchmentPalette.Highlight : onWood ? ParchmentPalette.WoodBorder : ParchmentPalette.SheetBorder, Line(s), 0f);
            if (_field == null)
                _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleCenter };
            // The skin's backgrounds are cleared each call so only the Box frame shows behind the
            // text.
            _field.normal.background = _field.hover.background = _field.active.background = _field.focused.background = null;
            _field.font = SerifFont();
            _field.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(ParchmentText.Sheet.Px, s)));
            Color textColor = onWood ? ParchmentPalette.WoodText : ParchmentPalette.Ink;
            _field.normal.textColor = _field.hover.textColor = _field.active.textColor = _field.focused.textColor = textColor;
            // The name must be set right before the field so the focus check above refers to this
            // control on the next frame.
            GUI.SetNextControlName(name);
            return GUI.TextField(r, value, maximum, _field);
        }

        /// <summary>Wrapped body text clipped to a fixed rect with its own
        /// scroll (no GUILayout — the skeleton is pure immediate rects).</summary>
        public static void ScrollText(Rect r, ref Vector2 scroll, string text, ParchmentText style, float s)
        {
            // 14 CSS px are reserved for the vertical scrollbar.
            float innerWidth = Mathf.Max(1f, r.width - Px(14f, s));
            // The content is never shorter than the view, so short text does not show a scrollbar.
            float innerHeight = Mathf.Max(r.height, Height(text, style, s, innerWidth));
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, innerWidth, innerHeight));
            Write(new Rect(0f, 0f, innerWidth, innerHeight), text, style, s, TextAnchor.UpperLeft, wrap: true);
            GUI.EndScrollView();
        }

        /// <summary>Expands a rect by <paramref name="d"/> on every side.</summary>
        public static Rect Grow(Rect r, float d) => new Rect(r.x - d, r.y - d, r.width + 2f * d, r.height + 2f * d);

        /// <summary>Rounded-rect fill, drawn as a nine-slice of the shared
        /// rounded texture; tiny radii fall back to a plain fill.</summary>
        private static void Shape(Rect r, Color c, float radius)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
            // Below three quarters of a pixel the curve is invisible, so a plain fill is cheaper
            // and avoids nine draws.
            if (radius < 0.75f)
            {
                Fill(r, c);
                return;
            }
            Color prior = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prior.a);
            // The uv margin 0.25 matches ShapeRadius/ShapeSide (16/64), so each corner cell
            // samples exactly one rounded corner of the texture. Corner size is capped at half the
            // shorter side so the slices never cross; at that cap the middle cells have zero size
            // and are skipped.
            NineSlice(r, RoundedShape(), 0.25f, Mathf.Min(radius, Mathf.Min(r.width, r.height) / 2f));
            GUI.color = prior;
        }

        private static void NineSlice(Rect r, Texture2D tex, float uvMargin, float corner)
        {
            float[] xs = SliceX;
            float[] ys = SliceY;
            float[] us = SliceU;
            xs[0] = r.x;
            xs[1] = r.x + corner;
            xs[2] = r.xMax - corner;
            xs[3] = r.xMax;
            ys[0] = r.y;
            ys[1] = r.y + corner;
            ys[2] = r.yMax - corner;
            ys[3] = r.yMax;
            us[0] = 0f;
            us[1] = uvMargin;
            us[2] = 1f - uvMargin;
            us[3] = 1f;
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    Rect cell = new Rect(xs[col], ys[row], xs[col + 1] - xs[col], ys[row + 1] - ys[row]);
                    // Zero or negative cells come from a corner as wide as half the rect; skipping
                    // them avoids drawing inverted slices.
                    if (cell.width <= 0f || cell.height <= 0f) continue;
                    // Texture v runs bottom-up, GUI y runs top-down.
                    Rect uv = new Rect(us[col], 1f - us[row + 1], us[col + 1] - us[col], us[row + 1] - us[row]);
                    GUI.DrawTextureWithTexCoords(cell, tex, uv, true);
                }
            }
        }

        private static Texture2D RoundedShape()
        {
            if (_shape != null) return _shape;
            _shape = new Texture2D(ShapeSide, ShapeSide, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _shape.wrapMode = TextureWrapMode.Clamp;
            _shape.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[ShapeSide * ShapeSide];
            for (int y = 0; y < ShapeSide; y++)
            {
                for (int x = 0; x < ShapeSide; x++)
                {
                    // Distance from the pixel center to the nearest point of the inner 32x32
                    // square; zero on the straight edges, so only the four 16 px corners curve.
                    float dx = Mathf.Max(0f, Mathf.Max(ShapeRadius - (x + 0.5f), x + 0.5f - (ShapeSide - ShapeRadius)));
                    float dy = Mathf.Max(0f, Mathf.Max(ShapeRadius - (y + 0.5f), y + 0.5f - (ShapeSide - ShapeRadius)));
                    float distance = Mathf.Sqrt(dx * dx + dy * dy) - ShapeRadius;
                    // Alpha covers one pixel of antialiasing: 0.5 minus the signed distance, so a
                    // pixel centered on the arc gets about half coverage (127) and one a full
                    // pixel inside gets 255.
                    pixels[y * ShapeSide + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - distance) * 255f));
                }
            }
            _shape.SetPixels32(pixels);
            _shape.Apply();
            return _shape;
        }
    }
}
