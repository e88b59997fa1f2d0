/*
 * Lays out and paints journal pages with Unity's immediate-mode GUI. One instance implements every
 * journal section interface, so page content calls its drawing methods one after another. Most
 * public Draw methods read the running cursor (X, Y, Width, Scale) and measure their text first.
 * They paint only on Repaint events, react to clicks on MouseDown, and then advance Y so the next
 * call starts below them. Reset must run before a page is drawn: it places the cursor, refreshes
 * the shared static styles and clears the per-frame power cards, the sheet gap and the rank-header
 * hand-off. Several features span more than one call through instance fields:
 * BeginTwoColumns/NextColumn/EndTwoColumns, BeginTiles/DrawTile/EndTiles, DrawRankHeader then
 * DrawSegmentLabels, and DrawPowerGrid/DrawPowerDetail then FlushPowerDetail into a separate
 * viewport. The GUIStyles are static and shared, so any method that changes a style's alignment,
 * font or colour for one label puts it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Talents;
using PRIRONOR.Journal.Localization;
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
    /// <summary>
    /// One object serves all of these section interfaces, so every section drawn through it shares
    /// the same layout cursor, selection dictionaries and style instances.
    /// </summary>
    internal sealed class JournalContextImpl :
        IJournalBodyStudyContext,
        IJournalCalloutContext,
        IJournalChecklistContext,
        IJournalChipsContext,
        IJournalContext,
        IJournalColumnsContext,
        IJournalFigureContext,
        IJournalIconContext,
        IJournalIllustrationContext,
        IJournalMasteryContext,
        IJournalPowerGridContext,
        IJournalRankTrackContext,
        IJournalRankHeaderContext,
        IJournalSegmentLabelsContext,
        IJournalSegmentIconsContext,
        IJournalSketchContext,
        IJournalTabsContext,
        IJournalIconTabsContext,
        IJournalTalentTreeContext,
        IJournalTilesContext,
        IJournalTrackCardContext,
        IJournalTraitContext
    {
        /// <summary>
        /// Translucent paper wash used as the fill of checklist boxes, unlocked perk rows and the
        /// light rank header.
        /// </summary>
        private static readonly Color BoxWash = new Color(1f, 0.97f, 0.9f, 0.35f);
        /// <summary>
        /// Translucent brown used for box outlines, the dashed border of locked items and the
        /// dotted rule under log rows.
        /// </summary>
        private static readonly Color BoxLine = new Color(0.38f, 0.28f, 0.18f, 0.35f);
        /// <summary>
        /// Green ink for finished checklist values and the fill bars of finished rows.
        /// </summary>
        private static readonly Color DoneInk = new Color(0.25f, 0.42f, 0.16f);
        /// <summary>
        /// Muted brown used for the text of locked perk rows.
        /// </summary>
        private static readonly Color LockInk = new Color(0.54f, 0.45f, 0.35f);
        /// <summary>
        /// Scratch content reused for every chip width measurement. Being static, it is overwritten
        /// on each use, so the measured text must be read back right away.
        /// </summary>
        private static readonly GUIContent ChipContent = new GUIContent();


        /// <summary>
        /// Callout styles are created on the first DrawCallout call. Their font sizes and colours
        /// are then reapplied on every call, so they follow the current Scale.
        /// </summary>
        private static GUIStyle _calloutTagStyle;
        private static GUIStyle _calloutTitleStyle;
        private static GUIStyle _calloutTextStyle;

        /// <summary>
        /// True only between BeginTwoColumns and EndTwoColumns. The saved X, Y and Width restore
        /// the full-width cursor, and _colLeftMaxY keeps the bottom of the left column for the
        /// final Y.
        /// </summary>
        private bool _inColumns;
        private float _colSavedX;
        private float _colSavedY;
        private float _colSavedWidth;
        private float _colLeftMaxY;

        /// <summary>
        /// Draws a body figure beside a five-axis radar chart, then an optional caption. With no
        /// outline id, only the radar is drawn, across the full width at 216·s tall. Otherwise a
        /// square silhouette of size min(0.39·Width, 200·s) sits at the left, its fill texture
        /// rising from the bottom in proportion to fill, and the radar takes the rest of the width.
        /// </summary>
        public void DrawBodyStudy(string outlineId, string fillId, JournalFigureBounds imageCrop, float fill, int auraLevel, IReadOnlyList<JournalFigureRegion> axes, string caption)
        {
            float top = Y;
            float s = Scale;
            if (string.IsNullOrEmpty(outlineId))
            {
                // The radar has no interaction, so it is painted only on Repaint. Y still advances
                // on every event type, which keeps layout positions the same in all passes.
                if (Event.current.type == EventType.Repaint) DrawBodyRadar(new Rect(X, top, Width, 216f * s), axes);
                Y = top + 224f * s;
                if (!string.IsNullOrEmpty(caption)) DrawParagraph(caption);
                return;
            }
            // Example: Width 568 at Scale 1 gives min(221.5, 200) = 200, so the silhouette is
            // 200×200 and the radar starts 204 units to its right.
            float size = Mathf.Min(Width * 0.39f, 200f * s);
            float textHeight = 224f * s;
            // The square starts 10·s left of X, reaching into the page padding that Reset adds.
            Rect bounds = new Rect(X - 10f * s, top, size, size);
            Rect crop = new Rect(imageCrop.X, imageCrop.Y, imageCrop.Width, imageCrop.Height);
            if (Event.current.type == EventType.Repaint)
            {
                // An aura level of 10 or more turns the halo blue at alpha 0.7. Lower positive
                // levels give an orange halo at alpha 0.4, and level 0 draws no halo.
                Color aura = auraLevel >= 10 ? new Color(0.06f, 0.4f, 0.95f) : new Color(0.88f, 0.51f, 0.17f);
                if (auraLevel > 0)
                {
                    // The halo is the outline texture enlarged by 3·s on every side and drawn
                    // first, so it shows as a tinted rim behind the figure.
                    Rect haloBounds = bounds;
                    haloBounds.x -= 3f * s;
                    haloBounds.y -= 3f * s;
                    haloBounds.width += 6f * s;
                    haloBounds.height += 6f * s;
                    DrawStudyTexture(outlineId, haloBounds, crop, new Color(aura.r, aura.g, aura.b, auraLevel >= 10 ? 0.7f : 0.4f));
                }
                // The fill reveals the bottom part of the figure. Example: fill 0.25 on a 200-tall
                // square gives a 50-tall rect starting 150 below the top, and the crop is cut the
                // same way so the texture does not stretch.
                float ratio = Mathf.Clamp01(fill);
                Rect filledBounds = new Rect(bounds.x, bounds.y + bounds.height * (1f - ratio), bounds.width, bounds.height * ratio);
                Rect filledCrop = new Rect(crop.x, crop.y + crop.height * (1f - ratio), crop.width, crop.height * ratio);
                // The fill is drawn before the ink outline, so the outline stays visible over the
                // coloured part.
                DrawStudyTexture(fillId, filledBounds, filledCrop, Color.white);
                DrawStudyTexture(outlineId, bounds, crop, InkColor);
                float radarLeft = X + size + 4f * s;
                DrawBodyRadar(new Rect(radarLeft, top, Mathf.Max(0f, Width - size - 4f * s), 216f * s), axes);
            }
            // Y moves past whichever is taller: the 224·s text block or the square plus 12·s.
            // Example: a 200 square gives max(224, 212) = 224.
            Y = top + Mathf.Max(textHeight, size + 12f * s);
            if (!string.IsNullOrEmpty(caption)) DrawParagraph(caption);
        }

        /// <summary>
        /// Draws one cropped, tinted texture. It returns quietly when the rect has no height (fill
        /// 0) or the icon is not cached yet, and it restores GUI.color afterwards.
        /// </summary>
        private static void DrawStudyTexture(string id, Rect bounds, Rect crop, Color color)
        {
            if (bounds.height <= 0f || !IconService.TryGetCachedIcon(id, out Texture2D texture) || texture == null) return;
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTextureWithTexCoords(bounds, texture, ToUv(crop), true);
            GUI.color = previous;
        }

        /// <summary>
        /// Scratch array holding the five radar profile points between the vertex pass and the band
        /// fill and outline passes. It is reused on every call.
        /// </summary>
        private readonly Vector2[] _radarVertices = new Vector2[5];

        /// <summary>
        /// Radar with exactly five axes. Any other count, a null list or a zero-width rect draws
        /// nothing. It paints four pentagon rings and the spokes, labels each axis, fills the
        /// progress profile as horizontal bands and then outlines it in gold.
        /// </summary>
        private void DrawBodyRadar(Rect bounds, IReadOnlyList<JournalFigureRegion> axes)
        {
            if (axes == null || axes.Count != 5 || bounds.width <= 0f) return;
            Vector2 center = bounds.center;
            // Example: a 400-wide rect at Scale 1 gives radius min(120, 78) = 78.
            float radius = Mathf.Min(bounds.width * 0.3f, 78f * Scale);
            Color grid = new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.3f);
            // The four rings sit at a quarter, half, three quarters and the full radius.
            for (int level = 1; level <= 4; level++)
            {
                float ringRadius = radius * level / 4f;
                for (int i = 0; i < 5; i++)
                    JournalAmbience.Stroke(RadarPoint(center, ringRadius, i), RadarPoint(center, ringRadius, (i + 1) % 5), grid, Scale);
            }
            for (int i = 0; i < 5; i++)
            {
                Vector2 end = RadarPoint(center, radius, i);
                JournalAmbience.Stroke(center, end, grid, Scale);
                // Each vertex lies along its spoke at the axis progress clamped to 0..1, so an
                // axis at 0 collapses to the centre.
                _radarVertices[i] = RadarPoint(center, radius * Mathf.Clamp01(axes[i].Progress), i);
                // Labels sit 25·s beyond the outer ring. Their rect is clamped inside the bounds
                // horizontally, so the left and right labels stay inside the chart area.
                Vector2 labelCenter = RadarPoint(center, radius + 25f * Scale, i);
                float width = Mathf.Min(104f * Scale, bounds.width * 0.42f);
                Rect label = new Rect(Mathf.Clamp(labelCenter.x - width / 2f, bounds.x, bounds.xMax - width), labelCenter.y - 14f * Scale, width, 40f * Scale);
                // The shared stat label style is switched to centred text for the axis labels and
                // restored right after each label.
                TextAnchor anchor = _statLabelStyle.alignment;
                _statLabelStyle.alignment = TextAnchor.UpperCenter;
                GUI.Label(label, axes[i].Label, _statLabelStyle);
                _statLabelStyle.alignment = anchor;
            }
            // Paint the profile as horizontal bands.
            for (float y = center.y - radius; y < center.y + radius; y += 3f * Scale)
            {
                // For each band, only the leftmost and rightmost edge crossings are kept, so the
                // band spans from the first to the last crossing.
                float left = float.MaxValue, right = float.MinValue;
                for (int i = 0; i < 5; i++)
                {
                    Vector2 a = _radarVertices[i], b = _radarVertices[(i + 1) % 5];
                    // Half-open test: an edge counts when exactly one end is at or above the band
                    // line. A vertex shared by two edges is counted once, and horizontal edges
                    // never pass, which keeps the division below from hitting zero.
                    if ((a.y <= y && b.y > y) || (b.y <= y && a.y > y))
                    {
                        // Linear interpolation along edge a→b gives the x where it meets the
                        // band's y.
                        float x = a.x + (y - a.y) * (b.x - a.x) / (b.y - a.y);
                        left = Mathf.Min(left, x);
                        right = Mathf.Max(right, x);
                    }
                }
                // Bands that found fewer than two crossings leave right ≤ left and draw nothing.
                if (right > left) DrawRect(new Rect(left, y, right - left, 3f * Scale), new Color(0.55f, 0.36f, 0.05f, 0.22f));
            }
            for (int i = 0; i < 5; i++) JournalAmbience.Stroke(_radarVertices[i], _radarVertices[(i + 1) % 5], GoldInkColor, 1.5f * Scale);
        }

        /// <summary>
        /// Spoke 0 points straight up at −90°, and each next spoke turns 72° further. Because GUI y
        /// grows downward, spoke 1 at −18° sits right of the centre and slightly above it.
        /// </summary>
        private static Vector2 RadarPoint(Vector2 center, float radius, int index)
        {
            float angle = -Mathf.PI / 2f + index * Mathf.PI * 2f / 5f;
            return center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        /// <summary>
        /// Draws a wood panel with an optional gold tab, a ringed disc holding an icon, a bold
        /// title and body text. Everything is measured first, so the panel height is known before
        /// painting. Afterwards Y moves below the panel and BeginSheet runs.
        /// </summary>
        public void DrawCallout(string iconId, string tag, string title, string text)
        {
            // All three callout styles are created together, so checking one of them for null
            // covers all three.
            if (_calloutTagStyle == null)
            {
                _calloutTagStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
                _calloutTitleStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold, wordWrap = true };
                _calloutTextStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperLeft, wordWrap = true };
            }
            _calloutTagStyle.fontSize = JournalLayoutRules.FontSize(11, Scale);
            _calloutTitleStyle.fontSize = JournalLayoutRules.FontSize(20, Scale);
            _calloutTextStyle.fontSize = JournalLayoutRules.FontSize(15, Scale);
            _calloutTagStyle.normal.textColor = PanelWoodDeep;
            _calloutTitleStyle.normal.textColor = PanelText;
            _calloutTextStyle.normal.textColor = new Color(0.86f, 0.78f, 0.6f);

            float s = Scale;
            float pad = 16f * s;
            float discSize = 80f * s;
            float accent = 20f * s;
            float contentLeft = X + pad + discSize + 16f * s;
            // The text column keeps at least 40·s of width, even when the panel is too narrow for
            // the disc and padding.
            float contentWidth = Mathf.Max(40f * s, X + Width - pad - contentLeft);
            float titleHeight = MeasureHeight(_calloutTitleStyle, title, contentWidth);
            float textHeight = string.IsNullOrEmpty(text) ? 0f : MeasureHeight(_calloutTextStyle, text, contentWidth);
            // Despite its name, this value is the panel's top edge: half a tab height below Y, so
            // a tag tab drawn at Y straddles the panel's upper border.
            float left = Y + accent * 0.5f;
            // Example at Scale 1 with a 26-tall title and 40-tall text: max(80, 26 + 6 + 40) = 80,
            // plus 32 of padding and 4 gives a 116-tall panel.
            float height = Mathf.Max(discSize, titleHeight + 6f * s + textHeight) + 2f * pad + 4f * s;
            if (Event.current.type == EventType.Repaint)
            {
                Rect panel = new Rect(X, left, Width, height);
                DrawRect(panel, PanelGold);
                DrawRect(new Rect(panel.x + 2f * s, panel.y + 2f * s, panel.width - 4f * s, panel.height - 4f * s), PanelWood);
                // A 3·s strip of deep wood just under the panel serves as a drop edge.
                DrawRect(new Rect(panel.x, panel.yMax, panel.width, 3f * s), PanelWoodDeep);
                if (!string.IsNullOrEmpty(tag))
                {
                    // The tag width is its measured text plus 20·s, so the tab hugs its label.
                    MeasureContent.text = tag;
                    float tagWidth = _calloutTagStyle.CalcSize(MeasureContent).x + 20f * s;
                    Rect tagRect = new Rect(X + 16f * s, Y, tagWidth, accent);
                    DrawRect(tagRect, PanelGold);
                    GUI.Label(tagRect, tag, _calloutTagStyle);
                }
                // The disc is centred vertically in the panel, whatever the text height.
                Rect disc = new Rect(X + pad, left + (height - discSize) * 0.5f, discSize, discSize);
                // Three stacked discs form a glow ring 5·s beyond the rim, the gold rim itself,
                // and a deep-wood face inset by 3·s.
                JournalIcons.DrawDisc(new Rect(disc.x - 5f * s, disc.y - 5f * s, discSize + 10f * s, discSize + 10f * s), RoadGlow);
                JournalIcons.DrawDisc(disc, PanelGold);
                JournalIcons.DrawDisc(new Rect(disc.x + 3f * s, disc.y + 3f * s, discSize - 6f * s, discSize - 6f * s), PanelWoodDeep);
                if (!string.IsNullOrEmpty(iconId)) JournalIcons.TryDraw(iconId, JournalIcons.FitDiscIcon(disc, 4f * s));
                float textTop = left + pad + 4f * s;
                GUI.Label(new Rect(contentLeft, textTop, contentWidth, titleHeight), title, _calloutTitleStyle);
                if (textHeight > 0f) GUI.Label(new Rect(contentLeft, textTop + titleHeight + 6f * s, contentWidth, textHeight), text, _calloutTextStyle);
            }
            // Y moves 18·s past the panel. BeginSheet then adds a further 18·s only if a section
            // was already open, and marks one open.
            Y = left + height + 18f * s;
            BeginSheet();
        }


        /// <summary>
        /// Draws a bordered checklist box with a gold left bar, a bold title with an optional
        /// right-hand tag, then one row per check. Each row has a square mark, a label in the left
        /// 62%, a value in the right 38%, and a fill bar when Fill is zero or more. An optional
        /// italic hint closes the box.
        /// </summary>
        public void DrawChecklist(string title, string tag, IReadOnlyList<JournalCheck> rows, string hint)
        {
            EnsureSmallStyle();
            float s = Scale;
            float pad = 10f * s;
            float mark = 16f * s;
            float gap = 8f * s;
            float innerWidth = Width - 2f * pad;

            // Измеряем всё, потом рисуем — высоту коробки заранее мы не знаем.
            float titleHeight = Mathf.Max(MeasureHeight(_statValueStyle, title, innerWidth * 0.7f), 20f * s);
            // The running height starts with top padding, the title and the gap. Each row then
            // adds its own share.
            float height = pad + titleHeight + gap;
            // A null rows list is treated as an empty one: the box still shows its title and hint.
            int count = rows?.Count ?? 0;
            // Label heights are stored, so the drawing pass uses exactly the heights that sized
            // the box.
            float[] labelHeights = new float[count];
            for (int i = 0; i < count; i++)
            {
                labelHeights[i] = Mathf.Max(20f * s, MeasureHeight(_statLabelStyle, rows[i].Label, innerWidth * 0.62f - mark - gap));
                // Per row: label height, plus 9·s when a bar follows (Fill ≥ 0), plus 3·s spacing.
                // The drawing loop below advances cy by the same amounts.
                height += labelHeights[i] + (rows[i].Fill >= 0f ? 9f * s : 0f) + 3f * s;
            }
            float hintHeight = string.IsNullOrEmpty(hint) ? 0f : MeasureHeight(_paragraphStyle, hint, innerWidth) + 2f * s;
            height += hintHeight + pad;

            Rect box = new Rect(X, Y, Width, height);
            if (Event.current.type == EventType.Repaint)
            {
                DrawRect(box, BoxWash);
                Outline(box, BoxLine);
                DrawRect(new Rect(box.x, box.y, 4f * s, box.height), PanelGold);

                // The value style is switched to left-aligned ink for the title and restored, so
                // later value labels stay right-aligned gold.
                TextAnchor anchor = _statValueStyle.alignment;
                _statValueStyle.alignment = TextAnchor.UpperLeft;
                Color ink = _statValueStyle.normal.textColor;
                _statValueStyle.normal.textColor = InkColor;
                GUI.Label(new Rect(X + pad, Y + pad, innerWidth * 0.7f, titleHeight), title, _statValueStyle);
                _statValueStyle.normal.textColor = ink;
                _statValueStyle.alignment = anchor;
                // The tag uses the small style (right-aligned, no wrap). EnsureSmallStyle at the
                // top of the method guarantees it exists.
                if (!string.IsNullOrEmpty(tag)) GUI.Label(new Rect(X + pad + innerWidth * 0.7f, Y + pad, innerWidth * 0.3f, titleHeight), tag, _smallStyle);
            }

            float cy = Y + pad + titleHeight + gap;
            for (int i = 0; i < count; i++)
            {
                JournalCheck row = rows[i];
                // The mark squares go through DrawRect, which paints only on Repaint, so this part
                // needs no event check of its own.
                Rect check = new Rect(X + pad, cy + 2f * s, mark, mark);
                // Done rows show a gold square with a deep-wood centre. Open rows show a pale
                // square with an ink outline.
                if (row.Done)
                {
                    DrawRect(check, PanelGold);
                    DrawRect(new Rect(check.x + 4f * s, check.y + 4f * s, check.width - 8f * s, check.height - 8f * s), PanelWoodDeep);
                }
                else
                {
                    DrawRect(check, new Color(0.95f, 0.89f, 0.75f));
                    Outline(check, InkColor);
                }

                float textLeft = X + pad + mark + gap;
                if (Event.current.type == EventType.Repaint)
                {
                    GUI.Label(new Rect(textLeft, cy, innerWidth * 0.62f - mark - gap, labelHeights[i]), row.Label, _statLabelStyle);
                    Color ink = _statValueStyle.normal.textColor;
                    // Values of done rows are green, the others gold. The style colour is put back
                    // right after.
                    _statValueStyle.normal.textColor = row.Done ? DoneInk : GoldInkColor;
                    GUI.Label(new Rect(X + pad + innerWidth * 0.62f, cy, innerWidth * 0.38f, labelHeights[i]), row.Value, _statValueStyle);
                    _statValueStyle.normal.textColor = ink;
                }
                cy += labelHeights[i];
                if (row.Fill >= 0f)
                {
                    // The bar runs from the label's left edge to the box's inner right edge, wider
                    // than the label column.
                    float trackWidth = X + pad + innerWidth - textLeft;
                    DrawRect(new Rect(textLeft, cy + s, trackWidth, 6f * s), new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.25f));
                    DrawRect(new Rect(textLeft, cy + s, trackWidth * Mathf.Clamp01(row.Fill), 6f * s), row.Done ? DoneInk : GoldInkColor);
                    cy += 9f * s;
                }
                cy += 3f * s;
            }

            // The hint is drawn only when measured non-empty. Italic and soft ink are applied for
            // it and then reverted.
            if (hintHeight > 0f && Event.current.type == EventType.Repaint)
            {
                FontStyle italic = _paragraphStyle.fontStyle; _paragraphStyle.fontStyle = FontStyle.Italic;
                Color muted = _paragraphStyle.normal.textColor; _paragraphStyle.normal.textColor = SoftInkColor;
                GUI.Label(new Rect(X + pad, cy, innerWidth, hintHeight), hint, _paragraphStyle);
                _paragraphStyle.normal.textColor = muted; _paragraphStyle.fontStyle = italic;
            }
            // Y advances by the precomputed box height, not by cy, so layout stays the same on
            // every event type.
            Y += height + 8f * s;
        }

        /// <summary>
        /// Draws an icon row whose text is "title — text" (just the text when the title is empty).
        /// Locked rows get a dashed outline, an icon at 45% alpha and LockInk text. Unlocked rows
        /// get a washed box with a solid outline.
        /// </summary>
        public void DrawPerkRow(string iconId, string title, string text, bool locked)
        {
            float pad = 5f * Scale;
            float iconSize = 34f * Scale;
            float gap = 8f * Scale;
            float textWidth = Width - 2f * pad - iconSize - gap;
            string line = string.IsNullOrEmpty(title) ? text : title + " — " + text;
            // The row is as tall as the wrapped text or the 34·s icon, whichever is larger, plus
            // padding above and below.
            float height = Mathf.Max(iconSize, MeasureHeight(_statLabelStyle, line, textWidth)) + 2f * pad;
            Rect row = new Rect(X, Y, Width, height);
            Color previous = GUI.color;
            if (Event.current.type == EventType.Repaint)
            {
                if (locked)
                {
                    DashedOutline(row, BoxLine);
                }
                else
                {
                    DrawRect(row, BoxWash);
                    Outline(row, BoxLine);
                }
            }
            // The lowered alpha on GUI.color covers both the icon and the label. It is restored at
            // the end of the method.
            if (locked) GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * 0.45f);
            JournalIcons.Draw(iconId, new Rect(X + pad, Y + (height - iconSize) / 2f, iconSize, iconSize));
            if (Event.current.type == EventType.Repaint)
            {
                Color ink = _statLabelStyle.normal.textColor;
                if (locked) _statLabelStyle.normal.textColor = LockInk;
                GUI.Label(new Rect(X + pad + iconSize + gap, Y + pad, textWidth, height - 2f * pad), line, _statLabelStyle);
                _statLabelStyle.normal.textColor = ink;
            }
            GUI.color = previous;
            Y += height + 4f * Scale;
        }

        /// <summary>
        /// Draws a log line: text on the left 72%, a right-hand value in the remaining 28%, and a
        /// dotted rule just below.
        /// </summary>
        public void DrawLogRow(string text, string value)
        {
            EnsureSmallStyle();
            float valueWidth = Width * 0.28f;
            float height = Mathf.Max(18f * Scale, MeasureHeight(_paragraphStyle, text, Width - valueWidth));
            if (Event.current.type == EventType.Repaint)
            {
                // The paragraph style is dropped to 14 for the log text only and returned to its
                // previous size.
                int fontSize = _paragraphStyle.fontSize;
                _paragraphStyle.fontSize = JournalLayoutRules.FontSize(14, Scale);
                GUI.Label(new Rect(X, Y, Width - valueWidth, height), text, _paragraphStyle);
                _paragraphStyle.fontSize = fontSize;
                Color ink = _statValueStyle.normal.textColor;
                GUI.Label(new Rect(X + Width - valueWidth, Y, valueWidth, height), value, _statValueStyle);
                _statValueStyle.normal.textColor = ink;
                // The dots are 1.5·s wide every 4·s, one Scale unit below the row.
                for (float dot = X; dot < X + Width; dot += 4f * Scale)
                {
                    DrawRect(new Rect(dot, Y + height + Scale, 1.5f * Scale, Scale), BoxLine);
                }
            }
            // Y advances on every event, so rows stay aligned whether or not this pass painted.
            Y += height + 5f * Scale;
        }

        /// <summary>
        /// Draws four strips along the inside of the rect's edges, at least 1 pixel thick, so the
        /// outline never spills outside the rect.
        /// </summary>
        private void Outline(Rect r, Color c)
        {
            float thickness = Mathf.Max(1f, Scale);
            DrawRect(new Rect(r.x, r.y, r.width, thickness), c);
            DrawRect(new Rect(r.x, r.yMax - thickness, r.width, thickness), c);
            DrawRect(new Rect(r.x, r.y, thickness, r.height), c);
            DrawRect(new Rect(r.xMax - thickness, r.y, thickness, r.height), c);
        }

        /// <summary>
        /// Dashes and gaps are both 5·s, starting from the top-left corner. The last dash on each
        /// side is cut to fit. Example: a 23-wide rect at Scale 1 gets top dashes at 0, 10 and 20
        /// with lengths 5, 5 and 3.
        /// </summary>
        private void DashedOutline(Rect r, Color c)
        {
            float thickness = Mathf.Max(1f, Scale);
            float dash = 5f * Scale;
            for (float x = r.x; x < r.xMax; x += dash * 2f)
            {
                float length = Mathf.Min(dash, r.xMax - x);
                DrawRect(new Rect(x, r.y, length, thickness), c);
                DrawRect(new Rect(x, r.yMax - thickness, length, thickness), c);
            }
            for (float y = r.y; y < r.yMax; y += dash * 2f)
            {
                float length = Mathf.Min(dash, r.yMax - y);
                DrawRect(new Rect(r.x, y, thickness, length), c);
                DrawRect(new Rect(r.xMax - thickness, y, thickness, length), c);
            }
        }

        /// <summary>
        /// Draws a soft-ink label in the left 24% and flows chips to its right, wrapping to new
        /// lines. Locked chips get a dashed outline, half alpha and a lock icon. Unlocked chips are
        /// wood with a gold outline.
        /// </summary>
        public void DrawChipRow(string label, IReadOnlyList<JournalChip> chips)
        {
            if (_chipStyle == null)
            {
                _chipStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
                _chipStyle.normal.textColor = InkColor;
            }
            // The chip style's font size is reset on each call, so it tracks Scale like the other
            // lazily built styles.
            _chipStyle.fontSize = JournalLayoutRules.FontSize(14, Scale);
            float labelWidth = Width * 0.24f;
            float gap = 5f * Scale;
            float pad = 7f * Scale;
            float chipHeight = 22f * Scale;
            float lockSize = 14f * Scale;
            float rowLeft = X + labelWidth;
            float rowRight = X + Width;
            float cx = rowLeft;
            float cy = Y;
            if (Event.current.type == EventType.Repaint)
            {
                Color ink = _statLabelStyle.normal.textColor;
                _statLabelStyle.normal.textColor = SoftInkColor;
                GUI.Label(new Rect(X, Y + 2f * Scale, labelWidth - gap, chipHeight), label, _statLabelStyle);
                _statLabelStyle.normal.textColor = ink;
            }
            for (int i = 0; i < chips.Count; i++)
            {
                JournalChip chip = chips[i];
                ChipContent.text = chip.Text;
                // A chip is its text width plus padding on both sides, plus the lock icon when
                // locked, capped at the full row width, so one long chip cannot overflow.
                float chipWidth = Mathf.Min(rowRight - rowLeft, _chipStyle.CalcSize(ChipContent).x + 2f * pad + (chip.Locked ? lockSize : 0f));
                // A chip wraps only when it would overflow and is not already first on its line. A
                // capped chip therefore gets a line to itself instead of wrapping forever.
                if (cx + chipWidth > rowRight && cx > rowLeft)
                {
                    cx = rowLeft;
                    cy += chipHeight + gap;
                }
                Rect rect = new Rect(cx, cy, chipWidth, chipHeight);
                if (Event.current.type == EventType.Repaint)
                {
                    if (chip.Locked)
                    {
                        DashedOutline(rect, BoxLine);
                    }
                    else
                    {
                        DrawRect(rect, PanelWood);
                        Outline(rect, PanelGold);
                    }
                    // Text colour is set for each chip: dark ink on locked (paper) chips, pale
                    // text on wood chips.
                    _chipStyle.normal.textColor = chip.Locked ? InkColor : PanelText;
                    Color previous = GUI.color;
                    if (chip.Locked) GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * 0.5f);
                    float textLeft = rect.x + pad;
                    if (chip.Locked)
                    {
                        // The lock icon sits in the left padding, and the text start moves right
                        // by its width.
                        JournalIcons.Draw("locked", new Rect(textLeft - 2f * Scale, rect.y + (chipHeight - lockSize) / 2f, lockSize, lockSize));
                        textLeft += lockSize;
                    }
                    GUI.Label(new Rect(textLeft, rect.y, rect.xMax - textLeft, chipHeight), chip.Text, _chipStyle);
                    GUI.color = previous;
                }
                cx += chipWidth + gap;
            }
            // Y lands below the last chip line, so the row's height depends on how many times the
            // chips wrapped.
            Y = cy + chipHeight + 6f * Scale;
        }

        /// <summary>
        /// Cursor state read by every drawing method. X and Width change only inside this class,
        /// while Y can also be set by callers to move the cursor.
        /// </summary>
        public long PlayerId { get; private set; }
        public float X { get; private set; }
        public float Y { get; set; }
        public float Width { get; private set; }
        public float Scale { get; private set; }

        /// <summary>
        /// Prepares for a new page. Scale is set first because Pad and the style font sizes read
        /// it. X and Width are inset by Pad on both sides. Example: x 0, width 600, scale 1 gives X
        /// 16 and Width 568. A scale below 0.5 is raised to 0.5.
        /// </summary>
        internal void Reset(long playerId, float x, float y, float width, float scale)
        {
            PlayerId = playerId;
            Scale = Mathf.Max(0.5f, scale);
            X = x + Pad;
            Y = y;
            Width = Mathf.Max(0f, width - 2f * Pad);
            // Clearing these drops any unfinished column or tile layout from the previous page,
            // and a DrawTile without BeginTiles then starts a fresh two-column grid.
            _inColumns = false;
            EnsureStyles();
            ResetPowerGrid();
            ResetSheets();
            // Clears the hero header hand-off so DrawSegmentLabels on this page cannot pick up
            // segments from an earlier page.
            _heroSegments = null;
            _tileColumns = 0;
        }


        /// <summary>
        /// Builds the right-aligned, non-wrapping soft-ink style on first use and refreshes its
        /// font size on every call.
        /// </summary>
        private void EnsureSmallStyle()
        {
            if (_smallStyle == null)
            {
                _smallStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperRight, wordWrap = false };
                _smallStyle.normal.textColor = SoftInkColor;
            }
            _smallStyle.fontSize = JournalLayoutRules.FontSize(13, Scale);
        }

        /// <summary>
        /// Creates the six shared styles on first use. Later calls only refresh their font sizes
        /// from Scale, so the colours and alignments set at creation persist. That is why methods
        /// that change them temporarily restore them.
        /// </summary>
        private void EnsureStyles()
        {
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontSize = JournalLayoutRules.FontSize(22, Scale),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperCenter,
                    wordWrap = true
                };
                _titleStyle.normal.textColor = InkColor;
            }
            else
            {
                _titleStyle.fontSize = JournalLayoutRules.FontSize(22, Scale);
            }
            if (_subtitleStyle == null)
            {
                _subtitleStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontSize = JournalLayoutRules.FontSize(15, Scale),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperCenter,
                    wordWrap = true
                };
                _subtitleStyle.normal.textColor = GoldInkColor;
            }
            else
            {
                _subtitleStyle.fontSize = JournalLayoutRules.FontSize(15, Scale);
            }
            if (_paragraphStyle == null)
            {
                _paragraphStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontSize = JournalLayoutRules.FontSize(16, Scale),
                    fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = true
                };
                _paragraphStyle.normal.textColor = InkColor;
            }
            else
            {
                _paragraphStyle.fontSize = JournalLayoutRules.FontSize(16, Scale);
            }
            if (_statLabelStyle == null)
            {
                _statLabelStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontSize = JournalLayoutRules.FontSize(16, Scale),
                    fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = true
                };
                _statLabelStyle.normal.textColor = InkColor;
            }
            else
            {
                _statLabelStyle.fontSize = JournalLayoutRules.FontSize(16, Scale);
            }
            if (_statValueStyle == null)
            {
                _statValueStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontSize = JournalLayoutRules.FontSize(16, Scale),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperRight,
                    wordWrap = true
                };
                _statValueStyle.normal.textColor = GoldInkColor;
            }
            else
            {
                _statValueStyle.fontSize = JournalLayoutRules.FontSize(16, Scale);
            }
            if (_buttonStyle == null)
            {
                _buttonStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontSize = JournalLayoutRules.FontSize(15, Scale),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                _buttonStyle.normal.textColor = ButtonText;
            }
            else
            {
                _buttonStyle.fontSize = JournalLayoutRules.FontSize(15, Scale);
            }
        }

        /// <summary>
        /// Null or empty text draws nothing and opens no section. Otherwise the centred title is
        /// drawn and BeginSheet runs after it.
        /// </summary>
        public void DrawTitle(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            float height = MeasureHeight(_titleStyle, text, Width);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X, Y, Width, height), text, _titleStyle);
            }
            Y += height + 6f * Scale;
            BeginSheet();
        }

        /// <summary>
        /// BeginSheet runs before measuring, so any gap between sections is inserted above the
        /// subtitle rather than below it.
        /// </summary>
        public void DrawSubtitle(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            BeginSheet();
            float height = MeasureHeight(_subtitleStyle, text, Width);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X, Y, Width, height), text, _subtitleStyle);
                // A printed banner separates its heading with an inked rule, not with whitespace alone.
                MeasureContent.text = text;
                // The text width is capped at Width, so wrapped subtitles leave no room for rules.
                float textWidth = Mathf.Min(Width, _subtitleStyle.CalcSize(MeasureContent).x);
                // Each rule gets half of the leftover width minus a 12·s gap beside the text.
                // Example: Width 568, text 200: (568 − 200) / 2 − 12 = 172 per side. Rules of 8·s
                // or less are skipped.
                float rule = (Width - textWidth) * 0.5f - 12f * Scale;
                float ruleY = Y + height * 0.5f;
                if (rule > 8f * Scale)
                {
                    Color inkRule = new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.55f);
                    // The left rule starts at X and the right one ends at the right edge, both at
                    // the subtitle's vertical middle.
                    DrawLine(X, ruleY, rule, 1.5f * Scale, inkRule);
                    DrawLine(X + Width - rule, ruleY, rule, 1.5f * Scale, inkRule);
                }
            }
            Y += height + 8f * Scale;
        }

        public void DrawParagraph(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Height comes from wrapping at the full width. Y advances by it plus 4·s even on
            // non-repaint passes.
            float height = MeasureHeight(_paragraphStyle, text, Width);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X, Y, Width, height), text, _paragraphStyle);
            }
            Y += height + 4f * Scale;
        }

        public void DrawStat(string label, string value)
        {
            // Two equal columns with a 10·s gutter. Example: Width 568 at Scale 1 gives two
            // 279-wide columns.
            float width = (Width - 10f * Scale) / 2f;
            // The row is as tall as the taller wrapped side, and never under 22·s.
            float height = Mathf.Max(22f * Scale, Mathf.Max(
                MeasureHeight(_statLabelStyle, label, width),
                MeasureHeight(_statValueStyle, value, width)));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X, Y, width, height), label, _statLabelStyle);
                GUI.Label(new Rect(X + width + 10f * Scale, Y, width, height), value, _statValueStyle);
            }
            Y += height + 3f * Scale;
        }

        /// <summary>
        /// Shows a label with a formatted "current / required / status" value, gold when current ≥
        /// required and red ink otherwise.
        /// </summary>
        public void DrawRequirement(string label, float current, float required)
        {
            bool met = current >= required;
            string status = Tr.Get(met ? "journal_requirement_met" : "journal_requirement_pending");
            // The translated format string receives current, required and the translated status as
            // arguments 0, 1 and 2.
            string value = string.Format(Tr.Get("journal_requirement_value"), current, required, status);
            float width = (Width - 10f * Scale) / 2f;
            float height = Mathf.Max(22f * Scale, MeasureHeight(_statLabelStyle, label, width));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X, Y, width, height), label, _statLabelStyle);
                Color ink = _statValueStyle.normal.textColor;
                _statValueStyle.normal.textColor = met ? GoldInkColor : RedInkColor;
                GUI.Label(new Rect(X + width + 10f * Scale, Y, width, height), value, _statValueStyle);
                _statValueStyle.normal.textColor = ink;
            }
            Y += height + 3f * Scale;
        }

        /// <summary>
        /// A stat row for label and right-hand text, then a bar under it: a soft-ink frame, a paper
        /// inset one Scale unit in, and a gold fill sized by fill01 clamped to 0..1.
        /// </summary>
        public void DrawProgress(string label, float fill01, string rightText)
        {
            DrawStat(label, rightText);
            float barHeight = 9f * Scale;
            if (Event.current.type == EventType.Repaint)
            {
                DrawRect(new Rect(X, Y, Width, barHeight), new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.55f));
                DrawRect(new Rect(X + Scale, Y + Scale, Width - 2f * Scale, barHeight - 2f * Scale), new Color(0.8f, 0.73f, 0.56f));
                DrawRect(new Rect(X + Scale, Y + Scale, (Width - 2f * Scale) * Mathf.Clamp01(fill01), barHeight - 2f * Scale), GoldInkColor);
            }
            Y += barHeight + 6f * Scale;
        }

        /// <summary>
        /// Adds vertical space in unscaled units. For example, 8 at Scale 1.5 moves Y by 12.
        /// </summary>
        public void DrawSpace(float pixels) => Y += pixels * Scale;

        public bool DrawButton(string label, bool enabled)
        {
            float height = 28f * Scale;
            // Buttons size to their label instead of taking the whole line.
            MeasureContent.text = label ?? string.Empty;
            // Example: a label 80 wide at Scale 1 gives a 120-wide button, never wider than the
            // column.
            float width = Mathf.Min(Width, _buttonStyle.CalcSize(MeasureContent).x + 40f * Scale);
            // The click result comes from DrawButtonAt, which also consumes the mouse event.
            bool clicked = DrawButtonAt(new Rect(X, Y, width, height), label, enabled);
            Y += height + 6f * Scale;
            return clicked;
        }

        public void BeginTwoColumns()
        {
            // Already in columns, or too narrow for two columns → draw one above the other.
            if (_inColumns || Width < 420f * Scale)
            {
                // The call returns without any change, and NextColumn and EndTwoColumns then see
                // _inColumns false and do nothing, so content falls back to one column.
                return;
            }
            _inColumns = true;
            _colSavedX = X;
            _colSavedY = Y;
            _colSavedWidth = Width;
            _colLeftMaxY = Y;
            // Each column gets half of the width left after a 20·s gutter. Example: Width 600 at
            // Scale 1 gives 290.
            Width = (_colSavedWidth - 20f * Scale) * 0.5f;
        }

        // Moves the layout to the right-hand column. No-op unless BeginTwoColumns is active.
        public void NextColumn()
        {
            // The rest of this method only runs while BeginTwoColumns is active.
            if (!_inColumns)
            {
                return;
            }
            // Records where the left column ended, then puts the cursor at the top of the right
            // column, one gutter past the left column.
            _colLeftMaxY = Y;
            X = _colSavedX + Width + 20f * Scale;
            Y = _colSavedY;
            // With no section open, the first titled block in the right column starts flush with
            // the left column's top.
            _sectionOpen = false;
        }

        /// <summary>
        /// Ends the columns. The new Y is the lower of the two column bottoms plus 8·s, and the
        /// full width and X come back. If NextColumn was never called, the saved bottom is the
        /// start Y, so the current Y wins.
        /// </summary>
        public void EndTwoColumns()
        {
            if (!_inColumns)
            {
                return;
            }
            _inColumns = false;
            X = _colSavedX;
            Width = _colSavedWidth;
            Y = Mathf.Max(_colLeftMaxY, Y) + 8f * Scale;
            // A section counts as open after the columns, so the next titled block gets the usual
            // sheet gap.
            _sectionOpen = true;
        }

        /// <summary>
        /// Draws two half-width buttons on one line. When both labels exist and either one, with
        /// 12·s padding, is wider than half the line, it stacks them through DrawButton instead. A
        /// lone left label takes the full width, while a lone right label keeps the right half.
        /// </summary>
        public void DrawButtonPair(string leftLabel, bool leftEnabled, string rightLabel, bool rightEnabled, out bool leftClicked, out bool rightClicked)
        {
            leftClicked = false;
            rightClicked = false;
            float gap = 8f * Scale;
            float minPadding = 12f * Scale;
            bool pairLabeled = !string.IsNullOrEmpty(leftLabel) && !string.IsNullOrEmpty(rightLabel);
            // Example: Width 568 at Scale 1 gives half = (568 − 8) / 2 = 280.
            float half = (Width - gap) * 0.5f;
            if (pairLabeled)
            {
                MeasureContent.text = leftLabel;
                float leftNeeded = _buttonStyle.CalcSize(MeasureContent).x + minPadding;
                MeasureContent.text = rightLabel;
                float rightNeeded = _buttonStyle.CalcSize(MeasureContent).x + minPadding;
                if (leftNeeded > half || rightNeeded > half)
                {
                    leftClicked = DrawButton(leftLabel, leftEnabled);
                    rightClicked = DrawButton(rightLabel, rightEnabled);
                    return;
                }
            }
            float height = 28f * Scale;
            if (!string.IsNullOrEmpty(leftLabel))
            {
                leftClicked = DrawButtonAt(new Rect(X, Y, string.IsNullOrEmpty(rightLabel) ? Width : half, height), leftLabel, leftEnabled);
            }
            if (!string.IsNullOrEmpty(rightLabel))
            {
                rightClicked = DrawButtonAt(new Rect(X + half + gap, Y, half, height), rightLabel, rightEnabled);
            }
            Y += height + 6f * Scale;
        }

        /// <summary>
        /// Paints a button and reports a left click inside it when enabled. A disabled button is
        /// drawn at half alpha and never reports a click. A reported click consumes the event, so
        /// later controls at the same spot ignore it.
        /// </summary>
        private static bool DrawButtonAt(Rect rect, string label, bool enabled)
        {
            Event e = Event.current;
            bool hover = enabled && rect.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                Color basePix = GUI.color;
                if (!enabled) GUI.color = new Color(basePix.r, basePix.g, basePix.b, basePix.a * 0.5f);
                // The sprite scale follows the button height relative to the 28-unit base, never
                // below 1. Example: a 42-tall button gives 1.5.
                float spriteScale = Mathf.Max(1f, rect.height / 28f);
                // The dark edge is offset 2 sprite units downward and peeks out below the border,
                // like a raised plank.
                DrawRect(new Rect(rect.x, rect.y + 2f * spriteScale, rect.width, rect.height), ButtonEdge);
                DrawRect(rect, ButtonBorder);
                // The inner face is inset by one sprite unit and blends 35% toward the border
                // colour on hover.
                DrawRect(new Rect(rect.x + spriteScale, rect.y + spriteScale, rect.width - 2f * spriteScale, rect.height - 2f * spriteScale), hover ? Color.Lerp(ButtonWood, ButtonBorder, 0.35f) : ButtonWood);
                // The label has a fixed 6-pixel inset on each side, independent of Scale.
                GUI.Label(new Rect(rect.x + 6f, rect.y, Mathf.Max(0f, rect.width - 12f), rect.height), label, _buttonStyle);
                GUI.color = basePix;
            }
            bool clicked = enabled && e.type == EventType.MouseDown && e.button == 0 && hover;
            if (clicked) e.Use();
            return clicked;
        }

        /// <summary>
        /// Null text is measured as empty. The static scratch content is overwritten, so the result
        /// must be used before measuring again.
        /// </summary>
        private static float MeasureHeight(GUIStyle style, string text, float width)
        {
            MeasureContent.text = text ?? string.Empty;
            return style.CalcHeight(MeasureContent, width);
        }

        private static void DrawLine(float x, float y, float w, float thickness, Color color)
        {
            DrawRect(new Rect(x, y, w, thickness), color);
        }

        /// <summary>
        /// Fills a rect with a flat colour by tinting the white texture. On any event other than
        /// Repaint it does nothing, so callers may call it during layout or input passes.
        /// </summary>
        public static void DrawRect(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color previous = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Draws a cropped picture in brown ink at the left, overlays each region tinted by its
        /// progress, and lists labelled regions as progress bars in the column beside it. Without a
        /// cached picture, the bars take the full width.
        /// </summary>
        public void DrawFigure(string iconId, JournalFigureBounds imageCrop, IReadOnlyList<JournalFigureRegion> regions)
        {
            Rect crop = new Rect(imageCrop.X, imageCrop.Y, imageCrop.Width, imageCrop.Height);
            IconService.TryGetCachedIcon(iconId, out Texture2D picture);
            float left = X;
            float width = Width;
            float top = Y;
            bool hasPicture = picture != null;
            // The picture is 38% of the width, capped at 180·s.
            float figureWidth = hasPicture ? Mathf.Min(Width * 0.38f, 180f * Scale) : 0f;
            // Height keeps the cropped aspect in pixels. Example: a full crop of a 256×512 texture
            // at 180 wide gives 180 × 512 / 256 = 360.
            float figureHeight = hasPicture ? figureWidth * crop.height * picture.height / (crop.width * picture.width) : 0f;
            Rect figure = new Rect(left, top, figureWidth, figureHeight);
            if (hasPicture && Event.current.type == EventType.Repaint)
            {
                Color previous = GUI.color;
                GUI.color = new Color(0.38f, 0.28f, 0.18f, 1f);
                GUI.DrawTextureWithTexCoords(figure, picture, ToUv(crop), true);
                GUI.color = previous;
                // Regions are drawn only when the picture exists, and only on Repaint.
                for (int i = 0; i < regions.Count; i++) DrawFigureRegion(figure, picture, crop, regions[i]);
            }
            // The text column starts 14·s right of the picture, and Width shrinks by the same
            // amount.
            X = left + (hasPicture ? figureWidth + 14f * Scale : 0f);
            Width = width - (X - left);
            // The finally block puts X and Width back even if a bar drawing call throws, so later
            // sections do not inherit the narrow column.
            try
            {
                for (int i = 0; i < regions.Count; i++)
                {
                    // Regions without a label still tint the picture but get no bar.
                    if (string.IsNullOrEmpty(regions[i].Label)) continue;
                    DrawProgress(regions[i].Label, regions[i].Progress, string.Empty);
                    DrawSpace(8f);
                }
            }
            finally
            {
                X = left;
                Width = width;
            }
            // Y ends below whichever is taller, the bar list or the picture, plus 12·s.
            Y = Mathf.Max(Y, top + figureHeight) + 12f * Scale;
        }

        /// <summary>
        /// Converts a crop given from the top-left into Unity's bottom-up texture coordinates.
        /// Example: y 0.2, height 0.3 gives uv y 1 − 0.5 = 0.5.
        /// </summary>
        private static Rect ToUv(Rect crop) => new Rect(crop.x, 1f - crop.yMax, crop.width, crop.height);

        /// <summary>
        /// Region bounds are fractions of the cropped picture. The same fractions pick both the
        /// on-screen rect and the texture sub-rect, so the overlay lines up with the picture
        /// beneath it.
        /// </summary>
        private static void DrawFigureRegion(Rect figure, Texture2D picture, Rect crop, JournalFigureRegion region)
        {
            JournalFigureBounds bounds = region.Bounds;
            Rect area = new Rect(figure.x + bounds.X * figure.width, figure.y + bounds.Y * figure.height, bounds.Width * figure.width, bounds.Height * figure.height);
            Rect part = new Rect(crop.x + bounds.X * crop.width, crop.y + bounds.Y * crop.height, bounds.Width * crop.width, bounds.Height * crop.height);
            Color previous = GUI.color;
            // The tint runs from tan at progress 0 to orange at 1.
            GUI.color = Color.Lerp(new Color(0.66f, 0.54f, 0.36f), new Color(0.95f, 0.46f, 0.12f), Mathf.Clamp01(region.Progress));
            // Alpha is then set to the clamped progress, so a region at 0 is invisible and one at
            // 1 is fully opaque.
            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, Mathf.Clamp01(region.Progress));
            GUI.DrawTextureWithTexCoords(area, picture, ToUv(part), true);
            GUI.color = previous;
        }

        /// <summary>
        /// Draws a 24·s icon and a stat row indented 28·s beside it, restoring X and Width
        /// afterwards.
        /// </summary>
        public void DrawIconStat(string iconId, string label, string value)
        {
            float indent = 28f * Scale;
            float top = Y;
            JournalIcons.Draw(iconId, new Rect(X, Y, 24f * Scale, 24f * Scale));
            float savedX = X, savedWidth = Width;
            X += indent;
            Width -= indent;
            DrawStat(label, value);
            X = savedX;
            Width = savedWidth;
            // Y is at least 27·s below the start, so a short stat row still clears the icon.
            Y = Mathf.Max(Y, top + 27f * Scale);
        }

        public void DrawIconParagraph(string iconId, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The "guidance" id draws the text as a plain paragraph with no icon or indent.
            if (iconId == "guidance")
            {
                DrawParagraph(text);
                return;
            }
            float indent = 28f * Scale;
            // The row is at least icon height (24·s), even for one short line.
            float height = Mathf.Max(24f * Scale, MeasureHeight(_paragraphStyle, text, Width - indent));
            JournalIcons.Draw(iconId, new Rect(X, Y, 24f * Scale, 24f * Scale));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X + indent, Y, Width - indent, height), text, _paragraphStyle);
            }
            Y += height + 4f * Scale;
        }

        /// <summary>
        /// Column headings sit at the right 42% of the row, in two 21% columns that line up with
        /// DrawAbility's resource and cooldown columns.
        /// </summary>
        public void DrawAbilityHeader(string resourceLabel, string cooldownLabel)
        {
            float column = Width * 0.21f;
            float height = Mathf.Max(22f * Scale, Mathf.Max(MeasureHeight(_paragraphStyle, resourceLabel, column), MeasureHeight(_paragraphStyle, cooldownLabel, column)));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X + Width - column * 2f, Y, column, height), resourceLabel, _paragraphStyle);
                GUI.Label(new Rect(X + Width - column, Y, column, height), cooldownLabel, _paragraphStyle);
            }
            Y += height + 4f * Scale;
        }

        /// <summary>
        /// Draws an ability row: state icon and name, then resource and cooldown columns each with
        /// an icon and a left-aligned value, then the detail line with its source icon, and a faint
        /// divider.
        /// </summary>
        public void DrawAbility(string name, string detail, string stateIconId, string sourceIconId, string resourceIconId, string resourceValue, string cooldownValue)
        {
            float iconSize = 24f * Scale;
            float indent = 28f * Scale;
            float column = Width * 0.21f;
            // Example: Width 568 at Scale 1 gives 119.28-wide columns and a name width of 568 −
            // 238.56 − 28 − 8 = 293.44.
            float nameWidth = Width - column * 2f - indent - 8f * Scale;
            float valueWidth = column - indent;
            float height = Mathf.Max(iconSize, Mathf.Max(MeasureHeight(_statLabelStyle, name, nameWidth),
                Mathf.Max(MeasureHeight(_statValueStyle, resourceValue, valueWidth), MeasureHeight(_statValueStyle, cooldownValue, valueWidth))));
            JournalIcons.Draw(stateIconId, new Rect(X, Y, iconSize, iconSize));
            float resourceLeft = X + Width - column * 2f;
            float cooldownLeft = X + Width - column;
            JournalIcons.Draw(resourceIconId, new Rect(resourceLeft, Y, iconSize, iconSize));
            JournalIcons.Draw("cooldown", new Rect(cooldownLeft, Y, iconSize, iconSize));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X + indent, Y, nameWidth, height), name, _statLabelStyle);
                // Values are left-aligned here so they sit right after their icons. The style's
                // usual alignment is restored after.
                TextAnchor anchor = _statValueStyle.alignment;
                _statValueStyle.alignment = TextAnchor.UpperLeft;
                GUI.Label(new Rect(resourceLeft + indent, Y, valueWidth, height), resourceValue, _statValueStyle);
                GUI.Label(new Rect(cooldownLeft + indent, Y, valueWidth, height), cooldownValue, _statValueStyle);
                _statValueStyle.alignment = anchor;
            }
            Y += height + 2f * Scale;
            // The detail goes through DrawIconParagraph, which skips empty text and draws the
            // guidance id without an icon.
            DrawIconParagraph(sourceIconId, detail);
            // DrawRect paints only on Repaint, so the divider needs no event check of its own.
            DrawRect(new Rect(X, Y, Width, Scale), new Color(0.38f, 0.28f, 0.18f, 0.16f));
            Y += 8f * Scale;
        }

        /// <summary>
        /// Draws a picture centred, up to 520·s wide, with its height from the given ratio clamped
        /// to 0.25..1.5, then the caption. When Get returns null, no space is reserved and only the
        /// caption appears.
        /// </summary>
        public void DrawIllustration(string iconId, string caption, float heightToWidth)
        {
            float width = Mathf.Min(Width, 520f * Scale);
            // Example: width 520 with a ratio of 2 clamps to 1.5, giving 780 tall.
            float height = width * Mathf.Clamp(heightToWidth, 0.25f, 1.5f);
            Texture2D picture = JournalIconRequests.Get(iconId);
            if (picture != null && Event.current.type == EventType.Repaint)
            {
                DrawNotebookSketch(new Rect(X + (Width - width) / 2f, Y, width, height), picture);
            }
            if (picture != null) Y += height + 12f * Scale;
            DrawParagraph(caption);
        }

        /// <summary>
        /// Draws badges in a grid of centred cells with icon, name, rank, progress text and a bar.
        /// Exactly three badges switch to the triangle chart instead. A null or empty list draws
        /// nothing.
        /// </summary>
        public void DrawMasteryBadges(IReadOnlyList<JournalMasteryBadge> badges)
        {
            if (badges == null || badges.Count == 0) return;
            if (badges.Count == 3)
            {
                DrawMasteryTriangle(badges);
                return;
            }
            TextAnchor labelAnchor = _statLabelStyle.alignment;
            TextAnchor valueAnchor = _statValueStyle.alignment;
            TextAnchor paragraphAnchor = _paragraphStyle.alignment;
            _statLabelStyle.alignment = TextAnchor.UpperCenter;
            _statValueStyle.alignment = TextAnchor.UpperCenter;
            _paragraphStyle.alignment = TextAnchor.UpperCenter;
            float gap = 10f * Scale;
            // Columns are one per 112·s of width, between 1 and the badge count. Example: Width
            // 568 with five badges: 568 / 112 = 5.07 gives 5 columns of (568 − 40) / 5 = 105.6.
            int columns = Mathf.Max(1, Mathf.Min(badges.Count, (int)(Width / (112f * Scale))));
            float cellWidth = (Width - gap * (columns - 1)) / columns;
            for (int start = 0; start < badges.Count; start += columns)
            {
                // The tallest text stack in a row is found first, so every bar in the row is drawn
                // at the same height.
                float textHeight = 0f;
                int end = Mathf.Min(start + columns, badges.Count);
                for (int i = start; i < end; i++)
                {
                    JournalMasteryBadge badge = badges[i];
                    float height = MeasureHeight(_statLabelStyle, badge.Name, cellWidth) + MeasureHeight(_statValueStyle, badge.Rank, cellWidth) + MeasureHeight(_paragraphStyle, badge.ProgressText, cellWidth);
                    textHeight = Mathf.Max(textHeight, height);
                }
                for (int i = start; i < end; i++)
                {
                    JournalMasteryBadge badge = badges[i];
                    float left = X + (i - start) * (cellWidth + gap);
                    float cy = Y;
                    // Nothing in a badge cell reacts to input, so other event types skip the
                    // drawing but Y still advances below.
                    if (Event.current.type != EventType.Repaint) continue;
                    Texture2D icon = JournalIconRequests.Get(badge.IconId);
                    if (icon != null) GUI.DrawTexture(new Rect(left + (cellWidth - 48f * Scale) / 2f, cy, 48f * Scale, 48f * Scale), icon, ScaleMode.ScaleToFit);
                    cy += 52f * Scale;
                    float lineHeight = MeasureHeight(_statLabelStyle, badge.Name, cellWidth);
                    GUI.Label(new Rect(left, cy, cellWidth, lineHeight), badge.Name, _statLabelStyle);
                    cy += lineHeight;
                    lineHeight = MeasureHeight(_statValueStyle, badge.Rank, cellWidth);
                    GUI.Label(new Rect(left, cy, cellWidth, lineHeight), badge.Rank, _statValueStyle);
                    cy += lineHeight;
                    lineHeight = MeasureHeight(_paragraphStyle, badge.ProgressText, cellWidth);
                    GUI.Label(new Rect(left, cy, cellWidth, lineHeight), badge.ProgressText, _paragraphStyle);
                    // The bar sits 56·s below the row top (a 48·s icon plus spacing) plus the
                    // row's tallest text block.
                    float barY = Y + 56f * Scale + textHeight;
                    DrawRect(new Rect(left, barY, cellWidth, 4f * Scale), new Color(0.38f, 0.28f, 0.18f, 0.2f));
                    DrawRect(new Rect(left, barY, cellWidth * Mathf.Clamp01(badge.Progress), 4f * Scale), GoldInkColor);
                }
                // A row takes 70·s plus its text height: icon, spacing, bar and the gap to the
                // next row.
                Y += 70f * Scale + textHeight;
            }
            // The three style alignments are restored only after all rows, since every cell uses
            // the centred form.
            _statLabelStyle.alignment = labelAnchor;
            _statValueStyle.alignment = valueAnchor;
            _paragraphStyle.alignment = paragraphAnchor;
        }

        /// <summary>
        /// Used only for exactly three badges, so the indexes 0..2 below always exist. It draws six
        /// triangular rings, three spokes, a gold profile joining each badge's overall progress,
        /// and labels at the three corners, in a fixed 330·s block.
        /// </summary>
        private void DrawMasteryTriangle(IReadOnlyList<JournalMasteryBadge> badges)
        {
            float radius = Mathf.Min(100f * Scale, Width * 0.2f);
            // The chart centre is 230·s below the top, leaving room for the top label above it.
            Vector2 center = new Vector2(X + Width * 0.5f, Y + 230f * Scale);
            if (Event.current.type == EventType.Repaint)
            {
                for (int ring = 1; ring <= 6; ring++)
                {
                    for (int i = 0; i < MasteryAxes.Length; i++)
                    {
                        // The outer ring is drawn at alpha 0.65 and the inner five at 0.22.
                        MasteryStroke(center + MasteryAxes[i] * radius * ring / 6f, center + MasteryAxes[(i + 1) % MasteryAxes.Length] * radius * ring / 6f, Scale,
                            new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, ring == 6 ? 0.65f : 0.22f));
                    }
                }
                for (int i = 0; i < MasteryAxes.Length; i++)
                {
                    int next = (i + 1) % MasteryAxes.Length;
                    MasteryStroke(center, center + MasteryAxes[i] * radius, Scale, SoftInkColor);
                    // Each profile side joins the progress point on axis i to the one on the next
                    // axis. A small gold square marks the start point.
                    Vector2 from = center + MasteryAxes[i] * radius * Mathf.Clamp01(badges[i].OverallProgress);
                    Vector2 to = center + MasteryAxes[next] * radius * Mathf.Clamp01(badges[next].OverallProgress);
                    MasteryStroke(from, to, 3f * Scale, GoldInkColor);
                    DrawRect(new Rect(from.x - 3f * Scale, from.y - 3f * Scale, 6f * Scale, 6f * Scale), GoldInkColor);
                }
                float labelWidth = Mathf.Min(190f * Scale, Width * 0.29f);
                for (int i = 0; i < badges.Count; i++)
                {
                    // Badge 0 is labelled above the centre. Badges 1 and 2 sit at 14.5% and 85.5%
                    // of the width, 158·s lower, near the lower corners.
                    float cx = i == 0 ? center.x : X + Width * (i == 1 ? 0.145f : 0.855f);
                    float top = Y + (i == 0 ? 0f : 158f) * Scale;
                    DrawMasteryLabel(badges[i], cx, top, labelWidth);
                }
            }
            Y += 330f * Scale;
        }

        /// <summary>
        /// Draws a centred label stack at cx: icon, name, rank, progress text and a short bar 80%
        /// of the label width. The three styles are switched to centred text and restored at the
        /// end.
        /// </summary>
        private void DrawMasteryLabel(JournalMasteryBadge badge, float cx, float y, float width)
        {
            TextAnchor labelAnchor = _statLabelStyle.alignment;
            TextAnchor valueAnchor = _statValueStyle.alignment;
            TextAnchor paragraphAnchor = _paragraphStyle.alignment;
            _statLabelStyle.alignment = _statValueStyle.alignment = _paragraphStyle.alignment = TextAnchor.UpperCenter;
            // The icon is drawn only when it is already cached. The text below is laid out the
            // same either way.
            if (IconService.TryGetCachedIcon(badge.IconId, out Texture2D icon) && icon != null)
            {
                GUI.DrawTexture(new Rect(cx - 20f * Scale, y, 40f * Scale, 40f * Scale), icon, ScaleMode.ScaleToFit, true);
            }
            y += 42f * Scale;
            float height = MeasureHeight(_statLabelStyle, badge.Name, width);
            GUI.Label(new Rect(cx - width * 0.5f, y, width, height), badge.Name, _statLabelStyle);
            y += height;
            height = MeasureHeight(_statValueStyle, badge.Rank, width);
            GUI.Label(new Rect(cx - width * 0.5f, y, width, height), badge.Rank, _statValueStyle);
            y += height + 3f * Scale;
            height = MeasureHeight(_paragraphStyle, badge.ProgressText, width);
            GUI.Label(new Rect(cx - width * 0.5f, y, width, height), badge.ProgressText, _paragraphStyle);
            y += height + 4f * Scale;
            DrawRect(new Rect(cx - width * 0.4f, y, width * 0.8f, 3f * Scale), SoftInkColor);
            DrawRect(new Rect(cx - width * 0.4f, y, width * 0.8f * Mathf.Clamp01(badge.Progress), 3f * Scale), GoldInkColor);
            _statLabelStyle.alignment = labelAnchor;
            _statValueStyle.alignment = valueAnchor;
            _paragraphStyle.alignment = paragraphAnchor;
        }

        /// <summary>
        /// Draws a thick line by rotating the GUI matrix around the start point to the segment's
        /// angle and filling a flat rect as long as the segment. The saved matrix is restored so
        /// later drawing is not rotated.
        /// </summary>
        private static void MasteryStroke(Vector2 from, Vector2 to, float thickness, Color color)
        {
            Matrix4x4 saved = GUI.matrix;
            Vector2 direction = to - from;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg, from);
            DrawRect(new Rect(from.x, from.y - thickness * 0.5f, direction.magnitude, thickness), color);
            GUI.matrix = saved;
        }

        /// <summary>
        /// The navigation style is created once. DrawPageNavigation sets its size, weight, colour
        /// and alignment for each row.
        /// </summary>
        internal void PrepareNavigationStyle()
        {
            if (_navigationStyle == null) _navigationStyle = new GUIStyle(JournalTypography.Label());
        }

        /// <summary>
        /// Clears the side navigation. DrawPageNavigation then returns false until DrawIconTabs
        /// supplies new labels, and no queued click carries over.
        /// </summary>
        internal void ResetPageNavigation()
        {
            _navigationLabels = null;
            _navigationLoadouts = null;
            _pendingNavigation = -1;
            _navigationChanged = false;
            _navigationScroll.Reset();
        }

        /// <summary>
        /// A viewport with positive width makes DrawIconTabs hand its labels to the side navigation
        /// instead of drawing inline tabs.
        /// </summary>
        internal void SetNavigationViewport(Rect area, float scale)
        {
            _navigationViewport = area;
            _navigationScale = scale;
        }

        /// <summary>
        /// Reports once whether a navigation row was clicked since the last call, clearing the
        /// flag.
        /// </summary>
        internal bool TakeNavigationChange()
        {
            bool changed = _navigationChanged;
            _navigationChanged = false;
            return changed;
        }

        /// <summary>
        /// Draws the side page list in its own viewport and scale. It returns false, drawing
        /// nothing, until DrawIconTabs has supplied labels and loadouts. Rows are 46·s tall and
        /// scroll through the shared scroll helper.
        /// </summary>
        internal bool DrawPageNavigation()
        {
            if (_navigationLabels == null || _navigationLoadouts == null) return false;

            float s = _navigationScale;
            Rect area = _navigationViewport;

            if (Event.current.type == EventType.Repaint)
            {
                DrawRect(area, NavigationBackground);
                DrawRect(new Rect(area.xMax - 2f * s, area.y, 2f * s, area.height), NavigationBorder);
            }

            float inset = 8f * s;
            float rowHeight = 46f * s;
            // The content height covers the insets above and below plus one row per label. The
            // scroll helper uses it to limit the offset.
            float contentHeight = inset * 2f + _navigationLabels.Count * rowHeight;
            _navigationScroll.HandleInput(area, contentHeight, s, false);
            // Inside the group, drawing coordinates and mousePosition are both local to the
            // viewport, so row rects start at 0.
            GUI.BeginGroup(area);
            try
            {
                for (int i = 0; i < _navigationLabels.Count; i++)
                {
                    // Rows move up by the scroll offset.
                    Rect row = new Rect(6f * s, inset + i * rowHeight - _navigationScroll.Offset, area.width - 14f * s, rowHeight - 4f * s);
                    Event e = Event.current;
                    bool selected = i == _navigationSelected;
                    bool hover = row.Contains(e.mousePosition);
                    if (e.type == EventType.Repaint)
                    {
                        // The selected row gets a filled background, a border and a 3·s accent bar
                        // on its left side. A hovered row only gets a lighter fill.
                        if (selected || hover) DrawRect(row, selected ? NavigationSelected : NavigationHover);
                        if (selected)
                        {
                            Outline(row, NavigationBorder);
                            DrawRect(new Rect(row.x, row.y, 3f * s, row.height), NavigationAccent);
                        }
                        Rect icon = new Rect(row.x + 8f * s, row.y + (row.height - 26f * s) * 0.5f, 26f * s, 26f * s);
                        // The loadout id is tried as a journal icon first, then as a weapon icon.
                        if (!JournalIcons.TryDraw(_navigationLoadouts[i], icon)) JournalWeaponIcons.Draw(_navigationLoadouts[i], icon, 1f);
                        // The font size follows the navigation scale, never below 10.
                        _navigationStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(15f * s));
                        _navigationStyle.fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
                        _navigationStyle.normal.textColor = selected ? NavigationText : NavigationSoft;
                        _navigationStyle.alignment = TextAnchor.MiddleLeft;
                        _navigationStyle.wordWrap = true;
                        GUI.Label(new Rect(row.x + 39f * s, row.y, row.width - 44f * s, row.height), _navigationLabels[i], _navigationStyle);
                    }
                    // A click records the row as pending, so the next DrawIconTabs call returns it
                    // as the selected page. Switching to a different page also clears the open
                    // power and talent details.
                    if (hover && e.type == EventType.MouseDown && e.button == 0)
                    {
                        if (_navigationSelected != i) ClearDetails();
                        _navigationSelected = i;
                        _pendingNavigation = i;
                        _navigationChanged = true;
                        e.Use();
                    }
                }
            }
            finally
            {
                // EndGroup in finally keeps Unity's group stack balanced even if a row throws.
                GUI.EndGroup();
            }
            // The scrollbar is drawn after the group closes, in the viewport's outer coordinates.
            _navigationScroll.DrawBar(area, contentHeight, s);
            return true;
        }


        /// <summary>
        /// Height of the cast-mode block for a card, or 0 when the action pack coordinator is
        /// missing or the action has neither options nor a single mode. The height is the caption,
        /// the cell rows with 6·s gaps, and a description note when the current mode has one.
        /// </summary>
        private float CastModeHeight(JournalPowerCard card, float width, float s)
        {
            if (!MTFoundationPlugin.TryGetActionPacks(out Foundation.Public.Actions.IActionPackCoordinator packs)) return 0f;
            int optionCount = packs.GetCastModeCount(card.ActionId);
            if (optionCount <= 0 && !packs.TryGetCastMode(card.ActionId, out _, out _)) return 0f;
            CastModeLayout(card, packs, width, s, out int count, out int columns, out float cellWidth, out float cellHeight);
            float note = packs.TryGetCastMode(card.ActionId, out string name, out string description) && !string.IsNullOrEmpty(description)
                ? _detailBodyStyle.CalcHeight(DetailContent(description), width) + 6f * s : 0f;
            // The caption is translated once and then reused.
            _castModeCaption ??= Tr.Get("journal_cast_mode");
            // Example: three options in two columns give ceil(3 / 2) = 2 rows. With no options,
            // max(1, 0) still reserves one row for the single-mode cell.
            return _detailMetaStyle.CalcHeight(DetailContent(_castModeCaption), width) + 6f * s
                + Mathf.Ceil(Mathf.Max(1, count) / (float)columns) * (cellHeight + 6f * s) + note;
        }

        /// <summary>
        /// Shared by measuring and drawing, so both agree on the grid. Columns fit in 150·s steps,
        /// between 1 and the option count. Cells are at least 64·s tall and grow to fit the longest
        /// name under the 40·s icon area.
        /// </summary>
        private void CastModeLayout(JournalPowerCard card, Foundation.Public.Actions.IActionPackCoordinator packs, float width, float s, out int count, out int columns, out float cellWidth, out float height)
        {
            count = packs.GetCastModeCount(card.ActionId);
            // Example: width 400 at Scale 1 with three options: floor(406 / 150) = 2 columns of
            // (400 − 6) / 2 = 197.
            columns = Mathf.Clamp(Mathf.FloorToInt((width + 6f * s) / (150f * s)), 1, Mathf.Max(1, count));
            cellWidth = (width - (columns - 1) * 6f * s) / columns;
            height = 64f * s;
            // With no options, the loop runs once and measures the single current mode.
            for (int i = 0; i < Mathf.Max(1, count); i++)
            {
                string name, description;
                bool available;
                if (count > 0)
                {
                    // Options the coordinator cannot describe are skipped, so they do not affect
                    // the cell height.
                    if (!packs.TryGetCastModeOption(card.ActionId, i, out name, out description, out available)) continue;
                }
                else if (!packs.TryGetCastMode(card.ActionId, out name, out description)) continue;
                height = Mathf.Max(height, 40f * s + _detailBodyStyle.CalcHeight(DetailContent(name), Mathf.Max(1f, cellWidth - 12f * s)));
            }
        }

        /// <summary>
        /// Draws the caption and one cell per cast mode. A left click on an inactive option selects
        /// it with SetCastMode. With no option list, a click cycles the single mode. Clicks on the
        /// active option do nothing.
        /// </summary>
        private void DrawPowerCastMode(JournalPowerCard card, Rect row)
        {
            if (!MTFoundationPlugin.TryGetActionPacks(out Foundation.Public.Actions.IActionPackCoordinator packs)) return;
            _castModeCaption ??= Tr.Get("journal_cast_mode");
            float s = Scale;
            CastModeLayout(card, packs, row.width, s, out int count, out int columns, out float cellWidth, out float cellHeight);
            Event e = Event.current;
            Color savedMeta = _detailMetaStyle.normal.textColor;
            TextAnchor savedMetaAlignment = _detailMetaStyle.alignment;
            float label = _detailMetaStyle.CalcHeight(DetailContent(_castModeCaption), row.width) + 6f * s;
            if (e.type == EventType.Repaint)
            {
                _detailMetaStyle.normal.textColor = GoldInkColor;
                GUI.Label(new Rect(row.x, row.y, row.width, label), _castModeCaption, _detailMetaStyle);
            }
            // Cells start below the caption line, at the same offset that CastModeHeight reserved.
            float cells = row.y + label;
            for (int i = 0; i < Mathf.Max(1, count); i++)
            {
                string name, icon;
                bool active;
                if (count > 0)
                {
                    // In this method, the option's second out value is used as the cell's icon id.
                    if (!packs.TryGetCastModeOption(card.ActionId, i, out name, out icon, out active)) continue;
                }
                else
                {
                    if (!packs.TryGetCastMode(card.ActionId, out name, out _)) continue;
                    // The single-mode icon comes from CastModeIcons, using the card's cast kind or
                    // Item when the card has no usage data.
                    icon = CastModeIcons.GetModeIconId(card.ActionId, card.Usage != null ? card.Usage.CastKind : ActionCastKind.Item);
                    // A single mode always counts as active, so it is drawn gold, yet a click
                    // still cycles it because the count check comes first.
                    active = true;
                }
                // Cells fill row by row. Example: with two columns, index 3 lands in column 1 of
                // row 1.
                Rect cell = new Rect(row.x + i % columns * (cellWidth + 6f * s), cells + i / columns * (cellHeight + 6f * s), cellWidth, cellHeight);
                bool hover = cell.Contains(e.mousePosition);
                if (e.type == EventType.MouseDown && e.button == 0 && hover)
                {
                    if (count <= 0 || !active)
                    {
                        if (count > 0) packs.SetCastMode(card.ActionId, i);
                        else packs.CycleCastMode(card.ActionId);
                        e.Use();
                    }
                }
                if (e.type == EventType.Repaint)
                {
                    DrawRect(cell, active ? PanelGold : hover ? new Color(0.91f, 0.84f, 0.66f) : SlotPaper);
                    Edge(cell, (active ? 2f : 1f) * s, active ? PanelWood : SlotEdge);
                    Texture2D texture = PowerIcon(icon);
                    if (texture != null) GUI.DrawTexture(new Rect(cell.center.x - 16f * s, cell.y + 4f * s, 32f * s, 32f * s), texture, ScaleMode.ScaleToFit);
                    GUI.Label(new Rect(cell.x + 6f * s, cell.y + 38f * s, cell.width - 12f * s, cell.height - 40f * s), name, _detailBodyStyle);
                }
            }
            if (e.type == EventType.Repaint && packs.TryGetCastMode(card.ActionId, out _, out string detail))
            {
                // The note starts under the last cell row and fills whatever height the row rect
                // has left.
                float noteTop = cells + Mathf.Ceil(Mathf.Max(1, count) / (float)columns) * (cellHeight + 6f * s);
                GUI.Label(new Rect(row.x, noteTop, row.width, Mathf.Max(0f, row.yMax - noteTop)), detail, _detailBodyStyle);
            }
            // The meta style's colour and alignment go back to their saved values, since the
            // detail header uses them too.
            _detailMetaStyle.normal.textColor = savedMeta;
            _detailMetaStyle.alignment = savedMetaAlignment;
        }

        /// <summary>
        /// Drops every page's selected power, closes any open talent node, cancels the talent reset
        /// confirmation and scrolls the detail back to the top.
        /// </summary>
        internal void ClearDetails()
        {
            _selectedByPage.Clear();
            _visibleDetailPage = null;
            _activeTalentNode = null;
            _talentResetConfirm = false;
            _detailScrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Closes the innermost open detail: first an open talent node, otherwise the selection on
        /// the visible detail page. Returns false when nothing was open.
        /// </summary>
        internal bool TryDismissDetail()
        {
            if (_activeTalentNode != null)
            {
                _activeTalentNode = null;
                return true;
            }
            if (_visibleDetailPage == null || !_selectedByPage.Remove(_visibleDetailPage)) return false;
            _visibleDetailPage = null;
            _detailScrollOffset = Vector2.zero;
            return true;
        }

        /// <summary>
        /// True only when the page has a selected action id and that card was registered by
        /// DrawPowerGrid since the last Reset.
        /// </summary>
        internal bool HasSelectedPower(string pageKey) => pageKey != null && _selectedByPage.TryGetValue(pageKey, out string id) && !string.IsNullOrEmpty(id) && _framePowerCards.ContainsKey(id);

        /// <summary>
        /// A zero-sized viewport hides the detail. The visible page becomes null, which turns off
        /// HandlePowerDetailClose and the page branch of TryDismissDetail.
        /// </summary>
        internal void SetDetailViewport(Rect area, float scale, string pageKey)
        {
            _detailViewport = area;
            _detailScale = scale;
            _visibleDetailPage = area.width > 0f && area.height > 0f ? pageKey : null;
        }

        /// <summary>
        /// Handles a left click on the detail's close area, hit-tested in screen space with the
        /// same JournalDetailCloseRules that size the close button in FlushPowerDetail. The event
        /// is consumed only when something was dismissed.
        /// </summary>
        internal bool HandlePowerDetailClose()
        {
            Event e = Event.current;
            if (_visibleDetailPage == null || e.type != EventType.MouseDown || e.button != 0 || !JournalDetailCloseRules.Contains(e.mousePosition.x, e.mousePosition.y, _detailViewport.x, _detailViewport.y, _detailViewport.width, _detailScale)) return false;
            bool dismissed = TryDismissDetail();
            if (dismissed) e.Use();
            return dismissed;
        }

        /// <summary>
        /// Clears the per-page registry of power cards and the detail hand-off, so FlushPowerDetail
        /// draws only cards seen after this Reset.
        /// </summary>
        private void ResetPowerGrid()
        {
            _framePowerCards.Clear();
            _detailPage = null;
            _detailSlotY = float.NaN;
        }

        public void DrawPowerDetail(string pageKey)
        {
            // A null page key becomes empty, matching the key DrawPowerGrid uses. The key is
            // recorded even when nothing is selected, and FlushPowerDetail looks up with it.
            _detailPage = pageKey ?? string.Empty;
            if (!_selectedByPage.TryGetValue(_detailPage, out string selectedId) || string.IsNullOrEmpty(selectedId)) return;
            // Запоминаем, где на листе стоит место под подробности.
            _detailSlotY = Y;
        }

        /// <summary>
        /// Draws power cards in a grid. Every card is registered for FlushPowerDetail, and a left
        /// click on a cell toggles it as the page's selection. Selection is kept per page key, so
        /// each page remembers its own choice.
        /// </summary>
        public void DrawPowerGrid(string pageKey, IReadOnlyList<JournalPowerCard> cards)
        {
            if (cards == null || cards.Count == 0) return;
            EnsurePowerStyles();
            pageKey ??= string.Empty;
            _selectedByPage.TryGetValue(pageKey, out string selectedId);

            Event e = Event.current;
            float s = Scale;
            float portrait = 76f * s;
            float gap = 14f * s;
            float labelHeight = 18f * s;
            // Columns fit 150·s cells with 14·s gaps, between 1 and 7. Example: Width 568 at Scale
            // 1: (582) / 164 = 3.5 gives 3 columns of 189.3, each 76 + 18 + 50 = 144 tall.
            int columns = Mathf.Clamp((int)((Width + gap) / (150f * s + gap)), 1, 7);
            float cellWidth = Width / columns;
            float cellHeight = portrait + labelHeight + 50f * s;

            for (int i = 0; i < cards.Count; i++)
            {
                JournalPowerCard card = cards[i];
                // Usage preparation and registration run for every card on every event, including
                // cards that are not painted.
                JournalUsageRow.Prepare(card.ActionId, card.Usage);
                _framePowerCards[card.ActionId] = card;
                float left = X + i % columns * cellWidth;
                float top = Y + i / columns * cellHeight;
                Rect cell = new Rect(left, top, cellWidth, cellHeight);
                Rect icon = new Rect(left + (cellWidth - portrait) / 2f, top + 8f * s, portrait, portrait);
                Rect background = new Rect(left + 5f * s, top, cellWidth - 10f * s, cellHeight - 8f * s);
                bool hover = cell.Contains(e.mousePosition);
                bool selected = card.ActionId == selectedId;
                // A click on the selected card removes the selection, and a click on any other
                // card replaces it. Either way the detail scroll returns to the top.
                if (hover && e.type == EventType.MouseDown && e.button == 0)
                {
                    if (selected) _selectedByPage.Remove(pageKey);
                    else _selectedByPage[pageKey] = card.ActionId;
                    _detailScrollOffset = Vector2.zero;
                    e.Use();
                }
                // Cells whose bottom is above 0 in the current coordinates are not painted.
                if (e.type == EventType.Repaint && top + cellHeight >= 0f)
                {
                    DrawRect(background, selected ? new Color(1f, 0.86f, 0.52f, 0.35f) : hover ? new Color(0.55f, 0.37f, 0.17f, 0.1f) : CardVeil);
                    Edge(background, Mathf.Max(1f, s), selected ? SlotSelected : new Color(CardEdge.r, CardEdge.g, CardEdge.b, hover ? 0.55f : 0.25f));
                    if (selected) DrawRect(new Rect(icon.x - 4f * s, icon.y - 4f * s, icon.width + 8f * s, icon.height + 8f * s), SlotGlow);
                    DrawRect(icon, SlotPaper);
                    Edge(icon, (selected ? 3f : 2f) * s, selected ? SlotSelected : hover ? PanelGold : SlotEdge);

                    Texture2D texture = PowerIcon(card.IconId);
                    Color savedColor = GUI.color;
                    // Placeholder icons for unknown magic or weapons keep full alpha. Other
                    // unavailable cards draw their icon at 35%.
                    bool unknown = card.IconId == "unknown_magic" || card.IconId == "unknown_weapon";
                    if (!card.Available && !unknown) GUI.color = new Color(savedColor.r, savedColor.g, savedColor.b, savedColor.a * 0.35f);
                    // When no texture can be found, the lock icon is drawn inside the portrait
                    // instead.
                    if (texture != null) GUI.DrawTexture(new Rect(icon.x + 5f * s, icon.y + 5f * s, portrait - 10f * s, portrait - 10f * s), texture, ScaleMode.ScaleToFit);
                    else JournalIcons.Draw("locked", new Rect(icon.x + 10f * s, icon.y + 10f * s, portrait - 20f * s, portrait - 20f * s));
                    GUI.color = savedColor;
                    // The status badge overlaps the portrait's bottom-right corner by 14·s.
                    if (!string.IsNullOrEmpty(card.StatusIconId)) JournalIcons.Draw(card.StatusIconId, new Rect(icon.xMax - 14f * s, icon.yMax - 14f * s, 18f * s, 18f * s));
                    if (!string.IsNullOrEmpty(card.Tier))
                    {
                        // The tier medal hangs just under the portrait, 8·s wider than it on each
                        // side, grey when the card is unavailable.
                        Rect medal = new Rect(icon.x - 8f * s, icon.yMax + 4f * s, portrait + 16f * s, labelHeight);
                        DrawRect(medal, card.Available ? PanelGold : new Color(0.72f, 0.64f, 0.5f));
                        Edge(medal, Mathf.Max(1f, s), PanelWood);
                        _cardTierStyle.normal.textColor = PanelWoodDeep;
                        GUI.Label(medal, card.Tier, _cardTierStyle);
                    }
                    _cardNameStyle.normal.textColor = card.Available ? InkColor : SoftInkColor;
                    GUI.Label(new Rect(background.x + 4f * s, icon.yMax + labelHeight + 8f * s, background.width - 8f * s, 40f * s), card.Name, _cardNameStyle);
                }
            }
            // Y advances by whole rows. Example: seven cards in three columns take ceil(7 / 3) = 3
            // rows.
            Y += Mathf.Ceil(cards.Count / (float)columns) * cellHeight + 6f * s;
        }

        /// <summary>
        /// Draws the selected card's detail in the viewport from SetDetailViewport, at
        /// _detailScale. It draws nothing unless the viewport has size, DrawPowerDetail named a
        /// page, that page has a selection, and the card was registered by DrawPowerGrid since the
        /// last Reset.
        /// </summary>
        internal void FlushPowerDetail()
        {
            if (_detailViewport.width <= 0f || _detailViewport.height <= 0f || _detailPage == null || !_selectedByPage.TryGetValue(_detailPage, out string selectedId) || !_framePowerCards.TryGetValue(selectedId, out JournalPowerCard card) || card == null) return;
            EnsurePowerStyles();
            float s = _detailScale;
            Rect viewport = _detailViewport;
            // A side rule, not a full frame.
            DrawRect(new Rect(viewport.x, viewport.y, Mathf.Max(1f, s), viewport.height), CardEdge);
            float inset = 12f * s;
            // Content starts 12·s right of the side rule, in a group, so the layout below uses
            // local coordinates.
            Rect container = new Rect(viewport.x + inset, viewport.y, viewport.width - inset, viewport.height);
            GUI.BeginGroup(container);
            try
            {
                Rect local = new Rect(0f, 0f, container.width, container.height);
                _detailCloseText ??= Tr.Get("journal_detail_close");
                // The close button sits at the top-right, sized by JournalDetailCloseRules and
                // never wider than the panel. HandlePowerDetailClose does its click handling, not
                // this method.
                float closeWidth = Mathf.Min(local.width, JournalDetailCloseRules.Width(s));
                Rect close = new Rect(local.xMax - closeWidth, 0f, closeWidth, JournalDetailCloseRules.Height(s));
                if (Event.current.type == EventType.Repaint)
                {
                    DrawRect(close, ButtonBorder);
                    DrawRect(new Rect(close.x + s, close.y + s, close.width - 2f * s, close.height - 2f * s), ButtonWood);
                    GUI.Label(close, _detailCloseText, _buttonStyle);
                }
                // Leave room for the scrollbar.
                float width = Mathf.Max(30f, local.width - 15f * s);
                // This is the icon size. The header band itself is 98·s tall, with the icon plate
                // 10·s in from its corner.
                float headerHeight = 64f * s;
                Texture2D icon = PowerIcon(card.IconId);
                float top = close.height + 5f * s;
                Rect header = new Rect(0f, top, width, 98f * s);
                if (Event.current.type == EventType.Repaint)
                {
                    DrawRect(header, PanelGold);
                    DrawRect(new Rect(header.x + 2f * s, header.y + 2f * s, header.width - 4f * s, header.height - 4f * s), PanelWood);
                    Rect plate = new Rect(header.x + 10f * s, header.y + 10f * s, headerHeight + 8f * s, headerHeight + 8f * s);
                    DrawRect(plate, PanelGold);
                    DrawRect(new Rect(plate.x + 2f * s, plate.y + 2f * s, plate.width - 4f * s, plate.height - 4f * s), SlotPaper);
                    if (icon != null) GUI.DrawTexture(new Rect(plate.x + 4f * s, plate.y + 4f * s, headerHeight, headerHeight), icon, ScaleMode.ScaleToFit);
                }
                // The name and meta text start right of the plate: 64 + 30 = 94 units in at Scale
                // 1.
                float textLeft = headerHeight + 30f * s;
                _detailNameStyle.wordWrap = true;
                _detailNameStyle.normal.textColor = PanelText;
                GUI.Label(new Rect(textLeft, top + 8f * s, width - textLeft - 8f * s, 50f * s), card.Name, _detailNameStyle);
                // The meta line turns reddish when the card is unavailable.
                _detailMetaStyle.normal.textColor = card.Available ? DetailMeta : new Color(1f, 0.55f, 0.45f);
                GUI.Label(new Rect(textLeft, top + 60f * s, width - textLeft - 8f * s, 24f * s), JournalPowerTierText.Detail(card.Tier, card.Status), _detailMetaStyle);

                // The scroll area starts 6·s below the header band (98 + 6 = 104).
                float scrollTop = top + 104f * s;
                float contentWidth = Mathf.Max(30f, width - 12f * s);
                float usageHeight = JournalUsageRow.MeasureHeight(card.ActionId, contentWidth, s);
                string detail = DetailText(card);
                float detailHeight = _detailBodyStyle.CalcHeight(DetailContent(detail), contentWidth);
                float toggleHeight = _detailHasMore ? 30f * s : 0f;
                float castModeHeight = CastModeHeight(card, contentWidth, s);
                // The content height adds usage, cast modes, description and toggle, plus 46·s
                // covering the gaps between them, so the scroll range reaches the last line.
                float contentHeight = usageHeight + detailHeight + toggleHeight + castModeHeight + 46f * s;
                Rect clip = new Rect(0f, scrollTop, width, Mathf.Max(10f, local.height - scrollTop));
                // The content rect is at least as tall as the clip, so short descriptions do not
                // scroll.
                _detailScrollOffset = GUI.BeginScrollView(clip, _detailScrollOffset, new Rect(0f, 0f, contentWidth, Mathf.Max(clip.height, contentHeight)));
                try
                {
                    JournalUsageRow.Draw(card.ActionId, card.Usage, new Rect(0f, 0f, contentWidth, usageHeight), s);
                    float y = usageHeight + 12f * s;
                    // The cast-mode block appears only when CastModeHeight found modes for this
                    // action.
                    if (castModeHeight > 0f)
                    {
                        DrawPowerCastMode(card, new Rect(0f, y, contentWidth, castModeHeight));
                        y += castModeHeight + 6f * s;
                    }
                    GUI.Label(new Rect(0f, y, contentWidth, detailHeight), detail, _detailBodyStyle);
                    y += detailHeight + 4f * s;
                    // The toggle only flips the flag. The next DetailText call returns the full or
                    // short text, and the heights follow on the next frame.
                    if (_detailHasMore && DetailToggle(new Rect(0f, y, Mathf.Min(contentWidth, 190f * s), 26f * s))) _detailExpanded = !_detailExpanded;
                }
                finally
                {
                    // EndScrollView and EndGroup in finally keep Unity's layout stacks balanced if
                    // anything inside throws.
                    GUI.EndScrollView();
                }
            }
            finally
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Looks up a journal icon first, then falls back to JournalIconRequests.
        /// </summary>
        private static Texture2D PowerIcon(string id) => JournalIcons.TryGet(id, out Texture2D texture) ? texture : JournalIconRequests.Get(id);

        /// <summary>
        /// Shared content returned by DetailContent. Each call overwrites its text, so a result
        /// must be used before the next call.
        /// </summary>
        private static readonly GUIContent DetailMeasure = new GUIContent();
        private static GUIContent DetailContent(string text)
        {
            DetailMeasure.text = text;
            return DetailMeasure;
        }

        /// <summary>
        /// Returns the card's description as readable text, either the first paragraph or the
        /// whole. The split and readable forms are cached per action id string instance. Switching
        /// cards recomputes them and collapses the view.
        /// </summary>
        private string DetailText(JournalPowerCard card)
        {
            string source = card.Description ?? string.Empty;
            if (!ReferenceEquals(_detailFor, card.ActionId) || _detailSummary == null)
            {
                _detailFor = card.ActionId;
                _detailExpanded = false;
                // The first blank line ends the summary. Example: "Deals damage.\n\nMore." breaks
                // at 13, so the summary is "Deals damage." and a toggle is offered.
                int break0 = source.IndexOf("\n\n", StringComparison.Ordinal);
                // A toggle is offered only when something comes before the break and at least one
                // character follows it.
                _detailHasMore = break0 > 0 && break0 < source.Length - 2;
                _detailSummary = Readable(_detailHasMore ? source.Substring(0, break0) : source);
                _detailFull = Readable(source);
            }
            return _detailExpanded || !_detailHasMore ? _detailFull : _detailSummary;
        }

        /// <summary>
        /// Puts a blank line after each '.' or ';' that is followed by a space and a capital
        /// letter, dropping that space. Example: "Hits hard. Costs mana" becomes "Hits
        /// hard.\n\nCosts mana". Null or empty input returns an empty string.
        /// </summary>
        internal static string Readable(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder result = new StringBuilder(text.Length + 32);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                result.Append(ch);
                if ((ch == '.' || ch == ';') && i + 2 < text.Length && text[i + 1] == ' ' && char.IsUpper(text[i + 2]))
                {
                    result.Append("\n\n");
                    // Skips the space that the line break replaces.
                    i++;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Paints the more/less toggle and returns true on a left click inside it, consuming the
        /// event. The caller flips the expanded flag. Both labels are translated on the first call
        /// only.
        /// </summary>
        private bool DetailToggle(Rect rect)
        {
            if (_detailMoreText == null) { _detailMoreText = Tr.Get("journal_detail_more"); _detailLessText = Tr.Get("journal_detail_less"); }
            Event e = Event.current;
            bool hover = rect.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                DrawRect(rect, hover ? new Color(0.88f, 0.7f, 0.36f) : PanelGold);
                Edge(rect, Mathf.Max(1f, Scale), PanelWood);
                _detailMetaStyle.normal.textColor = PanelWoodDeep;
                TextAnchor align = _detailMetaStyle.alignment;
                _detailMetaStyle.alignment = TextAnchor.MiddleCenter;
                GUI.Label(rect, _detailExpanded ? _detailLessText : _detailMoreText, _detailMetaStyle);
                _detailMetaStyle.alignment = align;
            }
            bool clicked = e.type == EventType.MouseDown && e.button == 0 && hover;
            if (clicked) e.Use();
            return clicked;
        }

        /// <summary>
        /// Like Outline but static, with the stroke thickness given by the caller.
        /// </summary>
        private static void Edge(Rect r, float g, Color c)
        {
            DrawRect(new Rect(r.x, r.y, r.width, g), c);
            DrawRect(new Rect(r.x, r.yMax - g, r.width, g), c);
            DrawRect(new Rect(r.x, r.y, g, r.height), c);
            DrawRect(new Rect(r.xMax - g, r.y, g, r.height), c);
        }

        /// <summary>
        /// The five power styles are created together, so one null check covers all of them. Font
        /// sizes are refreshed from Scale on every call.
        /// </summary>
        private void EnsurePowerStyles()
        {
            if (_cardNameStyle == null)
            {
                _cardNameStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperCenter, wordWrap = true, clipping = TextClipping.Clip };
                _detailNameStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, wordWrap = false };
                _detailNameStyle.normal.textColor = CardAccent;
                _detailBodyStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperLeft, wordWrap = true, clipping = TextClipping.Clip };
                _detailBodyStyle.normal.textColor = InkColor;
                _detailMetaStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, wordWrap = false };
                _cardTierStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            }
            _cardNameStyle.fontSize = JournalLayoutRules.FontSize(13, Scale);
            _cardTierStyle.fontSize = JournalLayoutRules.FontSize(11, Scale);
            _detailNameStyle.fontSize = JournalLayoutRules.FontSize(20, Scale);
            _detailBodyStyle.fontSize = JournalLayoutRules.FontSize(14, Scale);
            _detailMetaStyle.fontSize = JournalLayoutRules.FontSize(13, Scale);
        }

        private static readonly Color CardVeil = new Color(0.38f, 0.25f, 0.12f, 0.08f);
        private static readonly Color CardEdge = new Color(0.55f, 0.37f, 0.17f, 0.55f);
        private static readonly Color CardAccent = new Color(0.15f, 0.34f, 0.32f);
        private static readonly Color NotePaper = new Color(0.93f, 0.87f, 0.72f, 0.98f);
        private static readonly Color SlotEdge = new Color(0.54f, 0.4f, 0.19f);
        private static readonly Color SlotSelected = new Color(1f, 0.82f, 0.48f);
        private static readonly Color SlotGlow = new Color(1f, 0.8f, 0.33f, 0.35f);
        private static readonly Color DetailMeta = new Color(0.62f, 0.82f, 0.54f);
        private static readonly Color SlotPaper = new Color(0.95f, 0.89f, 0.74f);

        /// <summary>
        /// Wood, gold and text colours for panels and buttons, shared inside the assembly.
        /// </summary>
        internal static readonly Color PanelWood = new Color(0.227f, 0.157f, 0.078f);
        internal static readonly Color PanelWoodDeep = new Color(0.165f, 0.11f, 0.055f);
        /// <summary>
        /// Roman numerals for road markers. Markers past the tenth reuse "X".
        /// </summary>
        private static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
        internal static readonly Color PanelGold = new Color(0.788f, 0.565f, 0.165f);
        internal static readonly Color PanelText = new Color(1f, 0.89f, 0.64f);
        private static readonly Color RoadLocked = new Color(0.80f, 0.73f, 0.56f);
        private static readonly Color RoadLockedRim = new Color(0.60f, 0.54f, 0.44f);
        private static readonly Color RoadGlow = new Color(1f, 0.82f, 0.48f, 0.35f);
        private static readonly Color RoadDoneText = new Color(0.24f, 0.42f, 0.16f);
        private static readonly Color RoadNowText = new Color(0.60f, 0.35f, 0.06f);

        /// <summary>
        /// Draws the current rank's gem beside its title and the next title, then a road of rank
        /// gems joined by connectors. Connectors before the current rank are gold. Ranks after it
        /// are faded, and the current name is bold in its own colour. The current index is clamped
        /// to the list, so an out-of-range value marks the first or last rank.
        /// </summary>
        public void DrawRankTrack(IReadOnlyList<JournalMasteryBadge> ranks, int current, string currentTitle, string nextTitle)
        {
            if (ranks == null || ranks.Count == 0) return;
            current = Mathf.Clamp(current, 0, ranks.Count - 1);
            float s = Scale;
            float gemWidth = 76f * s;
            float titleX = X + gemWidth + 16f * s;
            float titleWidth = Width - gemWidth - 16f * s;
            float titleHeight = MeasureHeight(_titleStyle, currentTitle, titleWidth);
            float nextHeight = MeasureHeight(_paragraphStyle, nextTitle, titleWidth);
            if (Event.current.type == EventType.Repaint)
            {
                JournalIcons.Draw(ranks[current].IconId, new Rect(X, Y, gemWidth, gemWidth));
                TextAnchor title = _titleStyle.alignment;
                _titleStyle.alignment = TextAnchor.UpperLeft;
                GUI.Label(new Rect(titleX, Y, titleWidth, titleHeight), currentTitle, _titleStyle);
                _titleStyle.alignment = title;
                GUI.Label(new Rect(titleX, Y + titleHeight + 6f * s, titleWidth, nextHeight), nextTitle, _paragraphStyle);
            }
            Y += Mathf.Max(gemWidth, titleHeight + nextHeight + 6f * s) + 20f * s;
            // Example: Width 568 with five ranks gives a 113.6 step and gems of min(52, 103.6) =
            // 52.
            float step = Width / ranks.Count;
            float size = Mathf.Min(52f * s, step - 10f * s);
            float maxTextHeight = 0f;
            // Names are measured at the step width and the tallest sets the shared label height,
            // so every name lines up.
            for (int i = 0; i < ranks.Count; i++) maxTextHeight = Mathf.Max(maxTextHeight, MeasureHeight(_paragraphStyle, ranks[i].Name, step));
            float discY = Y + 6f * s;
            if (Event.current.type == EventType.Repaint)
            {
                // Each connector runs from the right edge of gem i to the left edge of gem i+1, so
                // its width is step − size.
                for (int i = 0; i + 1 < ranks.Count; i++)
                    DrawRect(new Rect(X + (i + 0.5f) * step + size * 0.5f, discY + size * 0.5f - 2f * s, Mathf.Max(0f, step - size), 4f * s), i < current ? PanelGold : RoadLockedRim);
                for (int i = 0; i < ranks.Count; i++)
                {
                    float cx = X + (i + 0.5f) * step;
                    // Passed includes the current rank, so its gem is drawn at full alpha.
                    bool passed = i <= current;
                    bool now = i == current;
                    Rect gem = new Rect(cx - size * 0.5f, discY, size, size);
                    Color savedColor = GUI.color;
                    if (!passed) GUI.color = new Color(savedColor.r, savedColor.g, savedColor.b, savedColor.a * 0.45f);
                    JournalIcons.Draw(ranks[i].IconId, gem);
                    GUI.color = savedColor;
                    TextAnchor saved = _paragraphStyle.alignment;
                    FontStyle savedFont = _paragraphStyle.fontStyle;
                    Color savedColor2 = _paragraphStyle.normal.textColor;
                    _paragraphStyle.alignment = TextAnchor.UpperCenter;
                    _paragraphStyle.fontStyle = now ? FontStyle.Bold : FontStyle.Normal;
                    // Colours go to the current rank in its own ink, passed ranks in normal ink
                    // and future ranks in soft ink. The font style, colour and alignment are
                    // restored after each name.
                    _paragraphStyle.normal.textColor = now ? RoadNowText : passed ? InkColor : SoftInkColor;
                    GUI.Label(new Rect(cx - step * 0.5f, discY + size + 6f * s, step, maxTextHeight), ranks[i].Name, _paragraphStyle);
                    _paragraphStyle.normal.textColor = savedColor2;
                    _paragraphStyle.fontStyle = savedFont;
                    _paragraphStyle.alignment = saved;
                }
            }
            Y += size + maxTextHeight + 30f * s;
        }

        public void DrawRankHeader(string iconId, string title, string counter, IReadOnlyList<float> segments)
        {
            // The generic "rank" id falls back to the light header.
            if (iconId == "rank") iconId = null;
            // The hand-off is cleared on every call and set again only by the hero header. A
            // DrawSegmentLabels right after a light header therefore draws plain labels.
            _heroSegments = null;
            if (!string.IsNullOrEmpty(iconId)) { DrawHeroRankHeader(iconId, title, counter, segments); return; }
            DrawLightRankHeader(title, counter, segments);
        }

        /// <summary>
        /// Draws a wood panel with an 84·s icon, a title, an optional counter at the right and a
        /// segmented bar under the title. With no segments, one empty bar spans the full width. The
        /// segment list is kept for the road that DrawSegmentLabels may draw next.
        /// </summary>
        private void DrawHeroRankHeader(string iconId, string title, string counter, IReadOnlyList<float> segments)
        {
            float s = Scale;
            float inset = 14f * s;
            float icon = 84f * s;
            float left = X + inset + icon + 16f * s;
            float available = Mathf.Max(0f, X + Width - inset - left);
            // The counter takes its measured width plus 4·s, but never more than half of the
            // space.
            float counterWidth = string.IsNullOrEmpty(counter) ? 0f : Mathf.Min(available * 0.5f, MeasureWidth(_statValueStyle, counter) + 4f * s);
            float title0 = MeasureHeight(_titleStyle, title, available - counterWidth);
            float barTop = 12f * s;
            // The body must hold the title, a 10·s gap and the 12·s bar, and never be shorter than
            // the icon.
            float bodyHeight = Mathf.Max(title0 + 10f * s + barTop, icon);
            float height = bodyHeight + 2f * inset;

            if (Event.current.type == EventType.Repaint)
            {
                Rect panel = new Rect(X, Y, Width, height);
                DrawRect(panel, PanelGold);
                DrawRect(new Rect(panel.x + 2f * s, panel.y + 2f * s, panel.width - 4f * s, panel.height - 4f * s), PanelWood);
                DrawRect(new Rect(panel.x, panel.yMax, panel.width, 3f * s), PanelWoodDeep);

                Rect plaque = new Rect(X + inset, Y + (height - icon) * 0.5f, icon, icon);
                JournalIcons.Draw(iconId, plaque);
                // The title and bar block is centred vertically in the panel, so a tall icon does
                // not leave the text stuck to the top.
                float titleTop = Y + (height - (title0 + 10f * s + barTop)) * 0.5f;
                TextAnchor savedTitle = _titleStyle.alignment;
                Color savedTitleColor = _titleStyle.normal.textColor;
                _titleStyle.alignment = TextAnchor.UpperLeft;
                _titleStyle.normal.textColor = PanelText;
                GUI.Label(new Rect(left, titleTop, available - counterWidth, title0), title, _titleStyle);
                _titleStyle.normal.textColor = savedTitleColor; _titleStyle.alignment = savedTitle;
                if (counterWidth > 0)
                {
                    TextAnchor savedValue = _statValueStyle.alignment;
                    Color savedValueColor = _statValueStyle.normal.textColor;
                    _statValueStyle.alignment = TextAnchor.LowerRight;
                    _statValueStyle.normal.textColor = PanelText;
                    GUI.Label(new Rect(left + available - counterWidth, titleTop, counterWidth, title0), counter, _statValueStyle);
                    _statValueStyle.normal.textColor = savedValueColor; _statValueStyle.alignment = savedValue;
                }

                float barY = titleTop + title0 + 10f * s;
                int count = segments?.Count ?? 0;
                float gap = 5f * s;
                // Example: 400 available with four segments and 5·s gaps gives (400 − 15) / 4 =
                // 96.25 each.
                float width = count > 0 ? (available - gap * (count - 1)) / count : available;
                for (int i = 0; i < Mathf.Max(1, count); i++)
                {
                    Rect backing = new Rect(left + i * (width + gap), barY, width, barTop);
                    DrawRect(backing, PanelGold);
                    DrawRect(new Rect(backing.x + s, backing.y + s, backing.width - 2f * s, backing.height - 2f * s), PanelWoodDeep);
                    float ratio = count > 0 ? Mathf.Clamp01(segments[i]) : 0f;
                    // The filled part is inset one unit in the dark backing, and its length is the
                    // clamped ratio. Values of 0 or less leave only the backing.
                    if (ratio > 0f) DrawRect(new Rect(backing.x + s, backing.y + s, (backing.width - 2f * s) * ratio, backing.height - 2f * s), PanelGold);
                }
            }
            // This is stored outside the Repaint check, so layout and input passes see the same
            // hand-off as the paint pass.
            _heroSegments = segments;
            Y += height + 18f * s;
        }

        /// <summary>
        /// Returns the fill of the first unfinished segment (clamped), 1 when every segment is
        /// full, and 0 for null or empty input. Example: [1, 1, 0.4, 0] gives 0.4.
        /// </summary>
        private static float CurrentFill(IReadOnlyList<float> segments)
        {
            if (segments == null || segments.Count == 0) return 0f;
            for (int i = 0; i < segments.Count; i++) if (segments[i] < 1f) return Mathf.Clamp01(segments[i]);
            return 1f;
        }

        /// <summary>
        /// Draws a washed box with a bold title, an optional counter on the right and a strip of
        /// equal segment bars. With no segments, the strip height is still reserved but left empty.
        /// </summary>
        private void DrawLightRankHeader(string title, string counter, IReadOnlyList<float> segments)
        {
            float s = Scale;
            float pad = 8f * s;
            float left = X + pad;
            float width = Width - 2f * pad;
            // The counter width is its text plus 4·s, capped at half the inner width.
            float counterW = string.IsNullOrEmpty(counter) ? 0f : Mathf.Min(width * 0.5f, MeasureWidth(_statValueStyle, counter) + 4f * s);
            float titleH = MeasureHeight(_statLabelStyle, title, width - counterW);
            float stripH = 8f * s;
            float gap = 5f * s;
            float height = titleH + 8f * s + stripH + 2f * pad;

            if (Event.current.type == EventType.Repaint)
            {
                Rect plate = new Rect(X, Y, Width, height);
                DrawRect(plate, BoxWash);
                Outline(plate, BoxLine);

                FontStyle boldness = _statLabelStyle.fontStyle;
                _statLabelStyle.fontStyle = FontStyle.Bold;
                GUI.Label(new Rect(left, Y + pad, width - counterW, titleH), title, _statLabelStyle);
                _statLabelStyle.fontStyle = boldness;

                if (counterW > 0f)
                {
                    GUI.Label(new Rect(left + width - counterW, Y + pad, counterW, titleH), counter, _statValueStyle);
                }

                int n = segments?.Count ?? 0;
                float segW = n > 0 ? (width - gap * (n - 1)) / n : 0f;
                Color track = new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.25f);
                float sy = Y + pad + titleH + 8f * s;
                for (int i = 0; i < n; i++)
                {
                    float sx = left + i * (segW + gap);
                    DrawRect(new Rect(sx, sy, segW, stripH), track);
                    float fill = Mathf.Clamp01(segments[i]);
                    // Fills are clamped to 0..1, and empty segments show only the faint track.
                    if (fill > 0f) DrawRect(new Rect(sx, sy, segW * fill, stripH), GoldInkColor);
                }
            }
            Y += height + 10f * s;
        }

        /// <summary>
        /// Width of a single unwrapped line of text in the given style. Null is measured as empty.
        /// </summary>
        private static float MeasureWidth(GUIStyle style, string text)
        {
            MeasureContent.text = text ?? string.Empty;
            return style.CalcSize(MeasureContent).x;
        }

        /// <summary>
        /// Labels with no icons, for callers that do not supply them.
        /// </summary>
        public void DrawSegmentLabels(IReadOnlyList<string> labels)
            => DrawSegmentLabels(labels, null);

        /// <summary>
        /// When the previous call was a hero rank header with the same number of segments, this
        /// draws the rank road and uses up the stored segments. Otherwise it draws small centred
        /// labels under the bar above. Null or empty labels draw nothing.
        /// </summary>
        public void DrawSegmentLabels(IReadOnlyList<string> labels, IReadOnlyList<string> iconIds)
        {
            if (labels == null || labels.Count == 0) return;
            if (_heroSegments != null && _heroSegments.Count == labels.Count)
            {
                DrawRankRoad(labels, _heroSegments, iconIds);
                _heroSegments = null;
                return;
            }
            if (_segmentLabelStyle == null)
            {
                _segmentLabelStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperCenter, wordWrap = true };
            }
            _segmentLabelStyle.fontSize = JournalLayoutRules.FontSize(11, Scale);
            _segmentLabelStyle.normal.textColor = SoftInkColor;

            float pad = 8f * Scale;
            float labelGap = 5f * Scale;
            // Example: Width 568 with four labels at Scale 1: (568 − 16 − 15) / 4 = 134.25 per
            // label.
            float width = (Width - 2f * pad - labelGap * (labels.Count - 1)) / labels.Count;
            float rowHeight = 0f;
            for (int i = 0; i < labels.Count; i++)
            {
                MeasureContent.text = labels[i];
                rowHeight = Mathf.Max(rowHeight, _segmentLabelStyle.CalcHeight(MeasureContent, width));
            }
            if (Event.current.type == EventType.Repaint)
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    // Labels start 7·s above Y to sit close to the bar drawn above them.
                    GUI.Label(new Rect(X + pad + i * (width + labelGap), Y - 7f * Scale, width, rowHeight), labels[i], _segmentLabelStyle);
                }
            }
            Y += rowHeight + 5f * Scale;
        }

        /// <summary>
        /// Draws one marker per rank on a rail: the current marker is larger, passed markers are
        /// full strength with gold rails, and future ones are faded. Labels of up to two characters
        /// with no rank icons are shown inside the markers. Otherwise the marker shows an icon or a
        /// Roman numeral, and the label goes underneath.
        /// </summary>
        private void DrawRankRoad(IReadOnlyList<string> labels, IReadOnlyList<float> segments, IReadOnlyList<string> iconIds)
        {
            if (_segmentLabelStyle == null)
                _segmentLabelStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.UpperCenter, wordWrap = true };
            if (_roadNumberStyle == null)
                _roadNumberStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _segmentLabelStyle.fontSize = JournalLayoutRules.FontSize(13, Scale);
            _roadNumberStyle.fontSize = JournalLayoutRules.FontSize(18, Scale);

            int n = labels.Count;
            // Icon ids are used only when there is exactly one per label.
            bool hasRankIcons = iconIds != null && iconIds.Count == n;
            bool numbersOnly = true;
            // Labels count as numbers only when none is null and none is longer than two
            // characters.
            for (int i = 0; i < n; i++) if (labels[i] == null || labels[i].Length > 2) { numbersOnly = false; break; }
            bool showNumeral = numbersOnly && !hasRankIcons;

            int done = n;
            // The current marker is the first segment below 1, or past the end when all are full.
            // The caller has already checked that there is one segment per label.
            for (int i = 0; i < segments.Count; i++) if (segments[i] < 1f) { done = i; break; }
            // With number labels, the current marker moves back one. Example: segments [1, 1, 0.5,
            // 0] make marker 2 current with text labels, but marker 1 with number labels.
            if (numbersOnly && done > 0) done--;

            float step = Width / n;
            float disc = Mathf.Min(48f * Scale, step - 12f * Scale);
            float rowHeight = 0f;
            // When the numbers are shown inside the markers, rowHeight stays 0 and no label row is
            // reserved.
            for (int i = 0; i < n && !showNumeral; i++) { MeasureContent.text = labels[i]; rowHeight = Mathf.Max(rowHeight, _segmentLabelStyle.CalcHeight(MeasureContent, step)); }
            float discY = Y + 6f * Scale;

            if (Event.current.type == EventType.Repaint)
            {
                // Rails stop 4·s short of each disc and are gold for links before the current
                // marker.
                float railY = discY + disc * 0.5f - 2f * Scale;
                for (int i = 0; i + 1 < n; i++)
                {
                    float from = X + (i + 0.5f) * step + disc * 0.5f + 4f * Scale;
                    float to = X + (i + 1.5f) * step - disc * 0.5f - 4f * Scale;
                    DrawRect(new Rect(from, railY, Mathf.Max(0f, to - from), 4f * Scale), i < done ? PanelGold : RoadLockedRim);
                }
                for (int i = 0; i < n; i++)
                {
                    float cx = X + (i + 0.5f) * step;
                    bool passed = i < done, now = i == done;
                    // The current marker is 8·s larger and centred on the same line as the others.
                    float size = now ? disc + 8f * Scale : disc;
                    Rect marker = new Rect(cx - size * 0.5f, discY + (disc - size) * 0.5f, size, size);
                    Color savedPix = GUI.color;
                    if (!passed && !now) GUI.color = new Color(savedPix.r, savedPix.g, savedPix.b, savedPix.a * 0.45f);
                    _roadNumberStyle.normal.textColor = now ? RoadNowText : passed ? InkColor : SoftInkColor;
                    // An icon is tried first. If there is none, or the draw fails, the marker
                    // shows the label itself or a numeral capped at the tenth.
                    if (!hasRankIcons || !JournalIcons.TryDraw(iconIds[i], marker))
                        GUI.Label(marker, showNumeral ? labels[i] : Numerals[Mathf.Min(i, Numerals.Length - 1)], _roadNumberStyle);
                    GUI.color = savedPix;
                    if (!showNumeral)
                    {
                        _segmentLabelStyle.normal.textColor = passed ? RoadDoneText : now ? RoadNowText : SoftInkColor;
                        _segmentLabelStyle.fontStyle = passed || now ? FontStyle.Bold : FontStyle.Normal;
                        GUI.Label(new Rect(cx - step * 0.5f, discY + disc + 8f * Scale, step, rowHeight), labels[i], _segmentLabelStyle);
                    }
                }
                // The label font style is set back to Normal here rather than to a saved value.
                _segmentLabelStyle.fontStyle = FontStyle.Normal;
            }
            Y += disc + rowHeight + 26f * Scale;
        }

        /// <summary>
        /// The side inset used by Reset, scaled with the layout. At Scale 1 it is 16.
        /// </summary>
        private float Pad => 16f * Scale;

        private void ResetSheets()
        {
            _sectionOpen = false;
        }

        /// <summary>
        /// The first section on a sheet starts with no gap. Every later call adds 18·s above it.
        /// Title, subtitle, callout and sketch-note methods call this.
        /// </summary>
        private void BeginSheet()
        {
            if (_sectionOpen) Y += 18f * Scale;
            _sectionOpen = true;
        }

        /// <summary>
        /// With no section open, the next sheet block starts without the 18·s gap.
        /// </summary>
        internal void EndSheets()
        {
            _sectionOpen = false;
        }

        /// <summary>
        /// Draws the texture fitted into the bounds, keeping its aspect and alpha blending.
        /// </summary>
        private void DrawNotebookSketch(Rect bounds, Texture2D picture)
        {
            GUI.DrawTexture(bounds, picture, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Draws an optional subtitle, then a cropped picture on the left or right with a text
        /// column beside it holding the note and label/value pairs. When a title is given,
        /// DrawSubtitle runs its own BeginSheet after the one here, and that second call adds 18·s
        /// because the first one already marked a section open.
        /// </summary>
        public void DrawSketchNote(string iconId, Rect crop, bool pictureRight, string title, IReadOnlyList<string> labels, IReadOnlyList<string> values, string note)
        {
            BeginSheet();
            IconService.TryGetCachedIcon(iconId, out Texture2D picture);
            if (!string.IsNullOrEmpty(title)) DrawSubtitle(title);
            float gap = 24f * Scale;
            bool hasPicture = picture != null;
            float pictureWidth = hasPicture ? Mathf.Min(Width * 0.34f, 200f * Scale) : 0f;
            // Aspect is crop height × texture height over crop width × texture width, and 1 when
            // the crop has no width. Example: a full crop of a 200×100 texture at width 200 gives
            // a 100-tall picture.
            float aspect = hasPicture && crop.width > 0f ? crop.height * picture.height / Mathf.Max(1f, crop.width * picture.width) : 1f;
            float pictureHeight = pictureWidth * aspect;
            float top = Y;
            float left = X;
            float width = Width;
            float textWidth = hasPicture ? width - pictureWidth - gap : width;
            // With the picture on the left, text starts past it and the gap. With the picture on
            // the right, text starts at X and stops before it.
            float textLeft = hasPicture && !pictureRight ? left + pictureWidth + gap : left;
            Rect pictureRect = new Rect(pictureRight ? left + width - pictureWidth : left, top, pictureWidth, pictureHeight);
            if (hasPicture && Event.current.type == EventType.Repaint)
            {
                // The same flip to bottom-up texture coordinates as ToUv.
                Rect uv = new Rect(crop.x, 1f - crop.y - crop.height, crop.width, crop.height);
                GUI.DrawTextureWithTexCoords(pictureRect, picture, uv, true);
            }
            X = textLeft;
            Width = textWidth;
            // X and Width are narrowed for the text column and restored in finally, even if
            // drawing throws.
            try
            {
                if (!string.IsNullOrEmpty(note))
                {
                    DrawParagraph(note);
                    DrawSpace(8f);
                }
                // Only as many pairs as the shorter list are drawn, and a null list means none.
                int count = labels != null && values != null ? Mathf.Min(labels.Count, values.Count) : 0;
                for (int i = 0; i < count; i++)
                {
                    float labelHeight = MeasureHeight(_statLabelStyle, labels[i], Width);
                    float valueHeight = MeasureHeight(_paragraphStyle, values[i], Width);
                    if (Event.current.type == EventType.Repaint)
                    {
                        GUI.Label(new Rect(X, Y, Width, labelHeight), labels[i], _statLabelStyle);
                        GUI.Label(new Rect(X, Y + labelHeight, Width, valueHeight), values[i], _paragraphStyle);
                    }
                    Y += labelHeight + valueHeight + 8f * Scale;
                }
            }
            finally
            {
                X = left;
                Width = width;
            }
            // Y ends below whichever is taller, the text column or the picture, plus 22·s.
            Y = Mathf.Max(Y, top + pictureHeight) + 22f * Scale;
        }

        /// <summary>
        /// Picks a page among icon tabs. Invalid input returns selected unchanged. With a side
        /// navigation viewport set, it only hands over the labels and loadouts and takes any click
        /// queued by DrawPageNavigation. Otherwise it draws equal-width icon tabs with the hovered
        /// (or selected) label below them.
        /// </summary>
        public int DrawIconTabs(IReadOnlyList<string> labels, IReadOnlyList<string> loadouts, int selected)
        {
            if (labels == null || loadouts == null || labels.Count == 0 || labels.Count != loadouts.Count) return selected;
            if (_navigationViewport.width > 0f)
            {
                _navigationLabels = labels;
                _navigationLoadouts = loadouts;
                // A queued click wins only if it is still in range for the current list. The queue
                // is cleared either way.
                if (_pendingNavigation >= 0 && _pendingNavigation < labels.Count) selected = _pendingNavigation;
                _pendingNavigation = -1;
                // Remembered, so DrawTabs can show this page's icon and name beside its strip.
                _navigationSelected = selected;
                return selected;
            }
            float gap = 5f * Scale;
            float height = 42f * Scale;
            // Example: Width 568 with four tabs gives (568 − 15) / 4 = 138.25 each.
            float width = (Width - gap * (labels.Count - 1)) / labels.Count;
            Event e = Event.current;
            int hovered = -1;
            for (int i = 0; i < labels.Count; i++)
            {
                Rect tab = new Rect(X + i * (width + gap), Y, width, height);
                bool hover = tab.Contains(e.mousePosition);
                if (hover) hovered = i;
                if (e.type == EventType.Repaint)
                {
                    DrawRect(tab, new Color(GoldInkColor.r, GoldInkColor.g, GoldInkColor.b, i == selected ? 0.22f : hover ? 0.12f : 0.04f));
                    if (i == selected) DrawRect(new Rect(tab.x, tab.yMax - 2f * Scale, tab.width, 2f * Scale), GoldInkColor);
                    float iconSize = Mathf.Min(34f * Scale, width - 4f * Scale);
                    Rect iconRect = new Rect(tab.center.x - iconSize * 0.5f, tab.center.y - iconSize * 0.5f, iconSize, iconSize);
                    if (JournalIcons.TryGet(loadouts[i], out Texture2D icon)) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
                    else JournalWeaponIcons.Draw(loadouts[i], iconRect, 1f);
                }
                // Choosing a different tab also closes the open power and talent details, which
                // belong to the old page.
                if (e.type == EventType.MouseDown && e.button == 0 && hover)
                {
                    if (selected != i) ClearDetails();
                    selected = i;
                    e.Use();
                }
            }
            Y += height + 3f * Scale;
            // The hovered tab's label is shown while the mouse is over it. Otherwise the
            // selection's label is shown, clamped so a stale index still names a tab.
            int shown = hovered >= 0 ? hovered : Mathf.Clamp(selected, 0, labels.Count - 1);
            if (e.type == EventType.Repaint)
            {
                GUI.Label(new Rect(X, Y, Width, 22f * Scale), labels[shown], _statLabelStyle);
            }
            Y += 29f * Scale;
            return selected;
        }

        /// <summary>
        /// Draws a strip of text tabs and returns the chosen index. When the side navigation has a
        /// valid page, its icon and name go at the left and the tabs are right-aligned in 62% of
        /// the width, at most 114·s each. Otherwise tabs start at X, up to 140·s each.
        /// </summary>
        public int DrawTabs(IReadOnlyList<string> labels, int selected)
        {
            if (labels == null || labels.Count == 0) return selected;
            bool showPage = _navigationLabels != null && _navigationLoadouts != null && _navigationSelected >= 0
                && _navigationSelected < _navigationLabels.Count && _navigationSelected < _navigationLoadouts.Count;
            float gap = 5f * Scale;
            float height = 30f * Scale;
            float maxTabWidth = showPage ? 114f * Scale : 140f * Scale;
            float available = showPage ? Width * 0.62f : Width;
            // Example: Width 568 with three tabs and no page heading: min(140, (568 − 10) / 3 =
            // 186) = 140, a 430-wide strip.
            float tabWidth = Mathf.Min(maxTabWidth, (available - gap * (labels.Count - 1)) / labels.Count);
            float stripWidth = tabWidth * labels.Count + gap * (labels.Count - 1);
            float stripLeft = showPage ? X + Width - stripWidth : X;
            Event e = Event.current;
            if (showPage && e.type == EventType.Repaint)
            {
                float iconSize = 26f * Scale;
                Rect icon = new Rect(X, Y + (height - iconSize) * 0.5f, iconSize, iconSize);
                string loadout = _navigationLoadouts[_navigationSelected];
                if (!JournalIcons.TryDraw(loadout, icon)) JournalWeaponIcons.Draw(loadout, icon, 1f);
                TextAnchor anchor = _titleStyle.alignment;
                int fontSize = _titleStyle.fontSize;
                _titleStyle.alignment = TextAnchor.MiddleLeft;
                _titleStyle.fontSize = JournalLayoutRules.FontSize(19, Scale);
                // The page name fills the space between its icon and the tab strip, shrinking to
                // zero when the strip covers the width.
                GUI.Label(new Rect(X + iconSize + 8f * Scale, Y, Mathf.Max(0f, stripLeft - (X + iconSize + 14f * Scale)), height), _navigationLabels[_navigationSelected], _titleStyle);
                _titleStyle.fontSize = fontSize;
                _titleStyle.alignment = anchor;
            }
            for (int i = 0; i < labels.Count; i++)
            {
                Rect tab = new Rect(stripLeft + i * (tabWidth + gap), Y, tabWidth, height);
                bool active = i == selected;
                bool hover = tab.Contains(e.mousePosition);
                if (e.type == EventType.Repaint)
                {
                    DrawRect(tab, active ? new Color(0.79f, 0.64f, 0.35f) : hover ? new Color(0.87f, 0.78f, 0.58f) : new Color(0.87f, 0.78f, 0.61f, 0.75f));
                    Outline(tab, new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, active ? 0.8f : 0.5f));
                    TextAnchor anchor = _statLabelStyle.alignment;
                    FontStyle font = _statLabelStyle.fontStyle;
                    Color ink = _statLabelStyle.normal.textColor;
                    _statLabelStyle.alignment = TextAnchor.MiddleCenter;
                    _statLabelStyle.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
                    _statLabelStyle.normal.textColor = active ? InkColor : SoftInkColor;
                    GUI.Label(tab, labels[i], _statLabelStyle);
                    _statLabelStyle.normal.textColor = ink;
                    _statLabelStyle.fontStyle = font;
                    _statLabelStyle.alignment = anchor;
                }
                // Choosing a different tab clears the open details, as with the icon tabs.
                if (e.type == EventType.MouseDown && e.button == 0 && hover)
                {
                    if (selected != i) ClearDetails();
                    selected = i;
                    e.Use();
                }
            }
            if (e.type == EventType.Repaint)
            {
                // A soft rule runs under the whole row, 3·s below the tabs.
                DrawLine(X, Y + height + 3f * Scale, Width, 1.5f * Scale, new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.35f));
            }
            Y += height + 12f * Scale;
            return selected;
        }

        /// <summary>
        /// Shared by every instance. EnsureStyles creates them and refreshes their sizes, and
        /// methods change them only for a single label.
        /// </summary>
        private static GUIStyle _titleStyle, _subtitleStyle, _paragraphStyle, _statLabelStyle, _statValueStyle, _buttonStyle;

        private Rect _navigationViewport;
        private float _navigationScale;
        private IReadOnlyList<string> _navigationLabels;
        private IReadOnlyList<string> _navigationLoadouts;
        /// <summary>
        /// Index of the page selected through DrawIconTabs, used for the side list highlight and
        /// DrawTabs' page heading.
        /// </summary>
        private int _navigationSelected;
        /// <summary>
        /// Set when a side navigation row is clicked, and read and cleared by TakeNavigationChange.
        /// </summary>
        private bool _navigationChanged;
        private readonly JournalScroll _navigationScroll = new JournalScroll();
        private GUIStyle _navigationStyle;
        private Rect _detailViewport;
        private Vector2 _detailScrollOffset;
        private string _detailCloseText;
        /// <summary>
        /// Page key whose detail viewport currently has size, or null when the detail is hidden.
        /// </summary>
        private string _visibleDetailPage;
        /// <summary>
        /// Scale for the detail viewport, separate from the page Scale.
        /// </summary>
        private float _detailScale = 1f;
        /// <summary>
        /// Selected action id for each page key. Only pages with a selection have an entry.
        /// </summary>
        private readonly Dictionary<string, string> _selectedByPage = new Dictionary<string, string>();
        /// <summary>
        /// Cards registered by DrawPowerGrid since the last Reset, keyed by action id, which
        /// FlushPowerDetail reads.
        /// </summary>
        private readonly Dictionary<string, JournalPowerCard> _framePowerCards = new Dictionary<string, JournalPowerCard>();
        private string _detailPage;
        /// <summary>
        /// Y recorded by DrawPowerDetail when the page has a selection, and NaN after a reset.
        /// </summary>
        private float _detailSlotY = float.NaN;
        private static readonly Color NavigationBackground = new Color(0.188f, 0.133f, 0.09f);
        private static readonly Color NavigationBorder = new Color(0.451f, 0.322f, 0.18f);
        private static readonly Color NavigationAccent = new Color(0.784f, 0.596f, 0.243f);
        private static readonly Color NavigationText = new Color(0.94f, 0.87f, 0.7f);
        private static readonly Color NavigationSoft = new Color(0.804f, 0.71f, 0.541f);
        private static readonly Color NavigationSelected = new Color(0.36f, 0.26f, 0.16f);
        private static readonly Color NavigationHover = new Color(0.27f, 0.19f, 0.12f);

        private static GUIStyle _smallStyle, _chipStyle, _cardNameStyle, _cardTierStyle, _detailNameStyle, _detailBodyStyle, _detailMetaStyle;

        public static readonly Color InkColor = new Color(0.22f, 0.14f, 0.08f);
        public static readonly Color SoftInkColor = new Color(0.38f, 0.28f, 0.18f);
        public static readonly Color GoldInkColor = new Color(0.55f, 0.36f, 0.05f);
        public static readonly Color RedInkColor = new Color(0.55f, 0.12f, 0.08f);

        /// <summary>
        /// Scratch content shared by the measuring helpers and the inline measurements. Its text is
        /// overwritten on every use.
        /// </summary>
        private static readonly GUIContent MeasureContent = new GUIContent();

        /// <summary>
        /// Button colours written as byte values over 255.
        /// </summary>
        private static readonly Color ButtonWood = new Color(0.7882353f, 0.5764706f, 0.22745098f);
        private static readonly Color ButtonBorder = new Color(0.9411765f, 0.8117647f, 0.47843137f);
        private static readonly Color ButtonEdge = new Color(0.3529412f, 0.22745098f, 0.0627451f);
        private static readonly Color ButtonText = new Color(0.16470589f, 0.10980392f, 0.05490196f);

        /// <summary>
        /// Index clicked in the side list but not yet applied by DrawIconTabs, or −1 when none is
        /// pending.
        /// </summary>
        private int _pendingNavigation = -1;

        /// <summary>
        /// Id of the trait whose detail box is open, or null. Clicking the same trait again clears
        /// it.
        /// </summary>
        private string _selectedTrait;
        /// <summary>
        /// Unit vectors 120° apart for the mastery triangle: up, lower left and lower right. 0.866
        /// is about √3/2, and y grows downward.
        /// </summary>
        private static readonly Vector2[] MasteryAxes = { new Vector2(0f, -1f), new Vector2(-0.866f, 0.5f), new Vector2(0.866f, 0.5f) };

        /// <summary>
        /// Built in EnsureCardStyles by copying the base styles, so EnsureStyles must have run
        /// first, as it does in Reset.
        /// </summary>
        private static GUIStyle _cardTitleStyle, _cardSealStyle, _cardSmallStyle, _cardSmallRightStyle, _cardNextStyle;

        private static GUIStyle _traitPreviewStyle;

        /// <summary>
        /// Measures a title in bold, then restores the shared style. The result is never below
        /// 20·s.
        /// </summary>
        private float MeasureTraitTitle(string title, float width)
        {
            FontStyle savedFont = _statLabelStyle.fontStyle;
            _statLabelStyle.fontStyle = FontStyle.Bold;
            float height = Mathf.Max(20f * Scale, MeasureHeight(_statLabelStyle, title, width));
            _statLabelStyle.fontStyle = savedFont;
            return height;
        }

        /// <summary>
        /// Creates the wrapping soft-ink preview style on first use and refreshes its size on every
        /// call.
        /// </summary>
        private void EnsureTraitPreviewStyle()
        {
            if (_traitPreviewStyle == null)
            {
                _traitPreviewStyle = new GUIStyle(JournalTypography.Label())
                {
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = true
                };
                _traitPreviewStyle.normal.textColor = SoftInkColor;
            }
            _traitPreviewStyle.fontSize = JournalLayoutRules.FontSize(13, Scale);
        }

        /// <summary>Left edge of the text column beside a trait icon.</summary>
        private float MedalRight(Rect cell, float s)
        {
            // At Scale 1 this gives cell.x + 59: the 11 inset, the 38 icon and a 10 gap, matching
            // the icon rect in DrawTraits.
            return cell.x + 11f * s + 38f * s + 10f * s;
        }

        /// <summary>
        /// Draws a box under a trait row with the selected trait's title, its value in gold and its
        /// full description. The box sits at the current Y and moves Y past itself.
        /// </summary>
        private void DrawTraitDetailBox(JournalTraitCard card, float s)
        {
            float pad = 12f * s;
            // The text column leaves padding on both sides plus 8·s for the accent bar, and never
            // drops under 40·s.
            float width = Mathf.Max(40f * s, Width - pad * 2f - 8f * s);
            float titleHeight = Mathf.Max(20f * s, MeasureTraitTitle(card.Title, width));
            float valueHeight = Mathf.Max(20f * s, MeasureHeight(_statValueStyle, card.Value, width));
            float descHeight = MeasureHeight(_paragraphStyle, card.Description, width);
            // The height adds padding, title, value and description with the same 3·s and 6·s gaps
            // used when drawing.
            float height = pad * 2f + titleHeight + 3f * s + valueHeight + 6f * s + descHeight;
            Rect box = new Rect(X, Y, Width, height);
            if (Event.current.type == EventType.Repaint)
            {
                DrawRect(box, new Color(1f, 0.97f, 0.9f, 0.55f));
                Outline(box, CardAccent);
                DrawRect(new Rect(box.x, box.y, 4f * s, box.height), CardAccent);
                float left = X + pad + 4f * s;
                FontStyle savedFont = _statLabelStyle.fontStyle;
                TextAnchor savedAnchor = _statLabelStyle.alignment;
                _statLabelStyle.fontStyle = FontStyle.Bold;
                _statLabelStyle.alignment = TextAnchor.UpperLeft;
                GUI.Label(new Rect(left, Y + pad, width, titleHeight), card.Title, _statLabelStyle);
                _statLabelStyle.fontStyle = savedFont;
                _statLabelStyle.alignment = savedAnchor;
                TextAnchor savedValueAnchor = _statValueStyle.alignment;
                Color savedValueColor = _statValueStyle.normal.textColor;
                _statValueStyle.alignment = TextAnchor.UpperLeft;
                _statValueStyle.normal.textColor = GoldInkColor;
                GUI.Label(new Rect(left, Y + pad + titleHeight + 3f * s, width, valueHeight), card.Value, _statValueStyle);
                _statValueStyle.normal.textColor = savedValueColor;
                _statValueStyle.alignment = savedValueAnchor;
                GUI.Label(new Rect(left, Y + pad + titleHeight + 3f * s + valueHeight + 6f * s, width, descHeight), card.Description, _paragraphStyle);
            }
            Y += height + 10f * s;
        }

        /// <summary>
        /// Creates the track-card styles by copying the subtitle, value and paragraph styles. All
        /// five are created together, and their sizes are refreshed on every call.
        /// </summary>
        private void EnsureCardStyles()
        {
            if (_cardTitleStyle == null)
            {
                _cardTitleStyle = new GUIStyle(_subtitleStyle) { alignment = TextAnchor.UpperLeft };
                _cardTitleStyle.normal.textColor = InkColor;
                _cardSealStyle = new GUIStyle(_statValueStyle) { alignment = TextAnchor.UpperRight };
                _cardSmallStyle = new GUIStyle(_paragraphStyle) { alignment = TextAnchor.LowerLeft };
                _cardSmallStyle.normal.textColor = SoftInkColor;
                _cardSmallRightStyle = new GUIStyle(_cardSmallStyle) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
                _cardSmallRightStyle.normal.textColor = InkColor;
                _cardNextStyle = new GUIStyle(_paragraphStyle) { fontStyle = FontStyle.Italic };
                _cardNextStyle.normal.textColor = new Color(0.42f, 0.22f, 0.08f, 1f);
            }
            _cardTitleStyle.fontSize = JournalLayoutRules.FontSize(17, Scale);
            _cardSealStyle.fontSize = JournalLayoutRules.FontSize(15, Scale);
            _cardSmallStyle.fontSize = _cardSmallRightStyle.fontSize = JournalLayoutRules.FontSize(13, Scale);
            _cardNextStyle.fontSize = JournalLayoutRules.FontSize(14, Scale);
        }

        /// <summary>
        /// Draws trait cards in a grid. Rows are measured first, so all cells in a row share the
        /// tallest height. A left click toggles a trait's selection, and a detail box follows the
        /// row holding the selected trait when it has a description. Exactly three cards use a
        /// centred layout with a 64·s medal above the text. Other counts put a 38·s icon at the
        /// left. Null cards draw nothing.
        /// </summary>
        public void DrawTraits(IReadOnlyList<JournalTraitCard> cards)
        {
            if (cards == null)
            {
                return;
            }
            EnsureSmallStyle();
            EnsureTraitPreviewStyle();
            float s = Scale;
            float gap = 12f * s;
            bool smallCollection = cards.Count == 3;
            // The column count comes from the shared layout rules, which receive the card count,
            // width and scale.
            int columns = JournalLayoutRules.TraitColumns(cards.Count, Width, s);
            float cellWidth = (Width - gap * (columns - 1)) / columns;
            Event e = Event.current;
            for (int start = 0; start < cards.Count; start += columns)
            {
                int rowCount = Mathf.Min(columns, cards.Count - start);
                float rowHeight = 0f;
                for (int i = 0; i < rowCount; i++)
                {
                    float cellHeight = MeasureTraitCardHeight(cards[start + i], cellWidth, smallCollection, s);
                    if (cellHeight > rowHeight)
                    {
                        rowHeight = cellHeight;
                    }
                }
                // Found while the row's cells are drawn, so the box appears directly under the row
                // containing the selection.
                bool hasDetail = false;
                JournalTraitCard detail = default;
                for (int i = 0; i < rowCount; i++)
                {
                    JournalTraitCard card = cards[start + i];
                    Rect cell = new Rect(X + i * (cellWidth + gap), Y, cellWidth, rowHeight);
                    bool hover = cell.Contains(e.mousePosition);
                    if (hover && e.type == EventType.MouseDown && e.button == 0)
                    {
                        // Clicking the open trait closes it, and any other trait replaces it. Ids
                        // are compared ordinally.
                        _selectedTrait = string.Equals(_selectedTrait, card.Id, StringComparison.Ordinal) ? null : card.Id;
                        e.Use();
                    }
                    bool selected = string.Equals(_selectedTrait, card.Id, StringComparison.Ordinal);
                    if (selected)
                    {
                        hasDetail = true;
                        detail = card;
                    }
                    if (e.type == EventType.Repaint)
                    {
                        // The fill and edge change colour for selected and hovered cells. The left
                        // accent bar is teal when selected and gold otherwise.
                        Color fill = selected ? new Color(0.15f, 0.34f, 0.32f, 0.14f) : hover ? new Color(0.55f, 0.36f, 0.05f, 0.13f) : new Color(1f, 0.97f, 0.9f, 0.38f);
                        Color edge = selected ? CardAccent : hover ? GoldInkColor : new Color(0.38f, 0.28f, 0.18f, 0.36f);
                        DrawRect(cell, fill);
                        Outline(cell, edge);
                        DrawRect(new Rect(cell.x, cell.y, 3.5f * s, cell.height), selected ? CardAccent : GoldInkColor);

                        float pad = 12f * s;
                        float textTop;
                        float titleWidth;
                        if (smallCollection)
                        {
                            float medal = 64f * s;
                            float medalX = cell.x + (cell.width - medal) * 0.5f;
                            JournalIcons.Draw(card.IconId, new Rect(medalX, cell.y + pad, medal, medal));
                            textTop = cell.y + pad + medal + 8f * s;
                            titleWidth = cell.width - pad * 2f;
                        }
                        else
                        {
                            float iconSize = 38f * s;
                            Rect iconRect = new Rect(cell.x + 11f * s, cell.y + 11f * s, iconSize, iconSize);
                            DrawRect(iconRect, NotePaper);
                            Outline(iconRect, edge);
                            JournalIcons.Draw(card.IconId, new Rect(iconRect.x + 5f * s, iconRect.y + 5f * s, iconSize - 10f * s, iconSize - 10f * s));
                            textTop = cell.y + 8f * s;
                            // Beside the icon, the title gets the cell's remaining width after a
                            // 10·s right margin, at least 30·s.
                            titleWidth = Mathf.Max(30f * s, cell.xMax - 10f * s - (iconRect.xMax + 10f * s));
                        }
                        float titleHeight = MeasureTraitTitle(card.Title, titleWidth);
                        float titleY = textTop;
                        // Centred cards start the title at the padding. Other cards start it at
                        // MedalRight, just past the icon.
                        Rect titleRect = new Rect(smallCollection ? cell.x + pad : MedalRight(cell, s), titleY, titleWidth, titleHeight);
                        FontStyle savedFont = _statLabelStyle.fontStyle;
                        TextAnchor savedAnchor = _statLabelStyle.alignment;
                        _statLabelStyle.fontStyle = FontStyle.Bold;
                        if (smallCollection)
                        {
                            _statLabelStyle.alignment = TextAnchor.UpperCenter;
                        }
                        GUI.Label(titleRect, card.Title, _statLabelStyle);
                        _statLabelStyle.fontStyle = savedFont;
                        _statLabelStyle.alignment = savedAnchor;
                        float contentTop = titleY + titleHeight + 3f * s;
                        float contentHeight = Mathf.Max(20f * s, MeasureHeight(_statValueStyle, card.Value, titleWidth));
                        TextAnchor savedAnchorValue = _statValueStyle.alignment;
                        Color savedValueColor = _statValueStyle.normal.textColor;
                        _statValueStyle.alignment = smallCollection ? TextAnchor.UpperCenter : TextAnchor.UpperLeft;
                        _statValueStyle.normal.textColor = selected ? CardAccent : GoldInkColor;
                        GUI.Label(new Rect(smallCollection ? cell.x + pad : titleRect.x, contentTop, titleWidth, contentHeight), card.Value, _statValueStyle);
                        _statValueStyle.normal.textColor = savedValueColor;
                        _statValueStyle.alignment = savedAnchorValue;
                        float valueY = contentTop;
                        // Thin separator under the value.
                        float sepY = valueY + contentHeight + 6f * s;
                        // The separator spans the cell less 10·s on each side, at least 1 unit
                        // thick.
                        DrawRect(new Rect(cell.x + 10f * s, sepY, cellWidth - 20f * s, Mathf.Max(1f, s)), new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.22f));
                        // An empty preview falls back to the full description.
                        string preview = !string.IsNullOrEmpty(card.Preview) ? card.Preview : card.Description;
                        float previewY = sepY + 5f * s;
                        float previewHeight = string.IsNullOrEmpty(preview) ? 0f : MeasureHeight(_traitPreviewStyle, preview, cellWidth - 22f * s);
                        if (previewHeight > 0f)
                        {
                            GUI.Label(new Rect(cell.x + 11f * s, previewY, cellWidth - 22f * s, previewHeight), preview, _traitPreviewStyle);
                        }
                    }
                }
                // Y moves past the row and its gap before any detail box is drawn.
                Y += rowHeight + gap;
                if (hasDetail && !string.IsNullOrEmpty(detail.Description))
                {
                    DrawTraitDetailBox(detail, s);
                }
            }
        }

        /// <summary>
        /// Must match the offsets used when drawing in DrawTraits, or cells clip their preview. For
        /// the icon layout, the 70·s subtracted covers the icon column and margins. Every card is
        /// at least 58·s tall.
        /// </summary>
        private float MeasureTraitCardHeight(JournalTraitCard card, float width, bool smallCollection, float s)
        {
            float pad = 12f * s;
            float textWidth = smallCollection ? width - pad * 2f : Mathf.Max(30f * s, width - 70f * s);
            float top = smallCollection ? pad + 64f * s + 8f * s : 8f * s;
            float titleHeight = MeasureTraitTitle(card.Title, textWidth);
            float valueHeight = Mathf.Max(20f * s, MeasureHeight(_statValueStyle, card.Value, textWidth));
            string preview = !string.IsNullOrEmpty(card.Preview) ? card.Preview : card.Description;
            float previewHeight = string.IsNullOrEmpty(preview) ? 0f : MeasureHeight(_traitPreviewStyle, preview, width - 22f * s);
            // Sum: top space, title, 3·s, value, 6·s, separator, 5·s, preview and bottom padding.
            return Mathf.Max(58f * s, top + titleHeight + 3f * s + valueHeight + 6f * s + Mathf.Max(1f, s) + 5f * s + previewHeight + pad);
        }

        /// <summary>
        /// Cached texts per node id for the current tree. DrawTalentTree rebuilds them whenever the
        /// provider or tree instance changes.
        /// </summary>
        private readonly Dictionary<string, TalentText> _talentTexts = new Dictionary<string, TalentText>(StringComparer.Ordinal);

        /// <summary>
        /// Holds a node's name, effect and detail, looked up once from the provider.
        /// </summary>
        private sealed class TalentText
        {
            internal readonly TalentNodeDefinition Node;
            internal readonly string Name, Effect, Detail;
            internal TalentText(TalentNodeDefinition node, ITalentProvider provider)
            {
                Node = node;
                Name = provider.GetText(node.NameKey);
                Effect = provider.GetText(node.EffectKey);
                Detail = provider.GetText(node.DetailKey);
            }
        }

        private ITalentProvider _talentProvider;
        private TalentTreeDefinition _talentTree;
        private GUIStyle _talentButtonStyle;
        private string _talentStatus, _activeTalentNode, _talentGraphHint;
        private bool _talentResetConfirm;
        /// <summary>
        /// Preformatted strings: point counts 0..7, the names of the seven ranks, and rank labels
        /// numbered 1..7.
        /// </summary>
        private string[] _talentPoints;
        private string[] _talentRanks;
        private string[] _talentRankLabels;
        private string _talentLearn, _talentChosen, _talentLocked, _talentBranchTaken, _talentPrior, _talentReset, _talentResetQuestion, _talentResetAccept, _talentResetFailed, _talentLearnFailed;

        /// <summary>
        /// Detail is shown only when it has visible text and differs from the effect line, so the
        /// same sentence never appears twice.
        /// </summary>
        private bool HasDetail(TalentText text) => !string.IsNullOrWhiteSpace(text.Detail) && !string.Equals(text.Detail, text.Effect, StringComparison.Ordinal);

        /// <summary>
        /// The small style normally does not wrap. Here it wraps only for the measurement and is
        /// then put back.
        /// </summary>
        private float MeasureWrapped(string text, float width)
        {
            bool savedWrap = _smallStyle.wordWrap;
            _smallStyle.wordWrap = true;
            float height = MeasureHeight(_smallStyle, text, width);
            _smallStyle.wordWrap = savedWrap;
            return height;
        }

        /// <summary>
        /// Lays out tiers 1 to 7 from the top down. Each tier has a plaque on a rail at the left
        /// and its node cards in columns of at least 300·s. The rail runs down from the previous
        /// tier's middle to the middle of this tier's last row, and a branch reaches across each
        /// row. Rail and plaque are gold once the tier is chosen, darker gold while it is open, and
        /// grey otherwise.
        /// </summary>
        private void DrawTalentGraph(TalentTreeDefinition tree, int rank, int points)
        {
            float s = Scale;
            float gap = 12f * s;
            float railWidth = 112f * s;
            EnsureSmallStyle();
            float contentLeft = X + railWidth + gap;
            // Example: Width 580 at Scale 1 leaves 580 − 112 − 12 = 456 for cards, which is (468)
            // / 300 = 1 column.
            float contentWidth = Mathf.Max(120f * s, Width - railWidth - gap);
            float railX = X + railWidth - 10f * s;
            float startY = Y;
            for (int tier = 1; tier <= _talentRanks.Length; tier++)
            {
                int tierCount = 0;
                for (int i = 0; i < tree.Nodes.Count; i++) if (tree.Nodes[i].Tier == tier) tierCount++;
                // Tiers with no nodes are skipped entirely and leave no plaque or gap.
                if (tierCount == 0) continue;
                int columns = Mathf.Clamp((int)((contentWidth + gap) / (300f * s)), 1, tierCount);
                float cardWidth = (contentWidth - gap * (columns - 1)) / columns;
                float cardHeight = 82f * s;
                // Every card in a tier gets the tallest measured node height, so cards line up.
                // The lookup relies on the texts built for this tree in DrawTalentTree.
                for (int i = 0; i < tree.Nodes.Count; i++) if (tree.Nodes[i].Tier == tier) { TalentText text = _talentTexts[tree.Nodes[i].Id]; cardHeight = Mathf.Max(cardHeight, TalentNodeHeight(text, cardWidth, rank, points)); }
                float plaqueHeight = TalentTierPlaqueHeight(_talentRanks[tier - 1], railWidth - 18f * s);
                // The tier must also be tall enough for its rank plaque.
                cardHeight = Mathf.Max(cardHeight, plaqueHeight);
                float tierTop = Y + 6f * s, rowHeight = cardHeight + gap;
                int rows = Mathf.CeilToInt(tierCount / (float)columns);
                float tierBottom = tierTop + rows * rowHeight - gap;
                // The rail's stop point is the middle of the tier's last row. It also becomes the
                // next tier's starting point.
                float railCenter = tierTop + (rows - 1) * rowHeight + cardHeight * 0.5f;
                bool tierDone = !string.IsNullOrEmpty(_talentProvider.GetChoice(tree.Id, tier));
                // A tier is open when it is within the rank and the tier before it has a choice.
                // Tier 1 needs only the rank.
                bool open = tier <= rank && (tier == 1 || !string.IsNullOrEmpty(_talentProvider.GetChoice(tree.Id, tier - 1)));
                Color segment = tierDone ? PanelGold : open ? GoldInkColor : RoadLockedRim;
                if (Event.current.type == EventType.Repaint) DrawRect(new Rect(railX - s, startY, Mathf.Max(2f, 2f * s), railCenter - startY), segment);
                if (Event.current.type == EventType.Repaint) DrawTalentTierPlaque(new Rect(X, tierTop, railWidth - 18f * s, plaqueHeight), tier, _talentRanks[tier - 1], tierDone, open, s);
                int index = 0;
                for (int ni = 0; ni < tree.Nodes.Count; ni++)
                {
                    TalentNodeDefinition node = tree.Nodes[ni];
                    if (node.Tier != tier) continue;
                    TalentText text = _talentTexts[node.Id];
                    int column = index % columns, row = index / columns;
                    Rect rect = new Rect(contentLeft + column * (cardWidth + gap), tierTop + row * rowHeight, cardWidth, cardHeight);
                    if (column == 0 && Event.current.type == EventType.Repaint)
                    {
                        // The branch starts at the rail and ends at the last card in this row.
                        int box = Mathf.Min(columns, tierCount - index);
                        float right = contentLeft + (box - 1) * (cardWidth + gap);
                        DrawRect(new Rect(railX, rect.center.y - s, right - railX, Mathf.Max(2f, 2f * s)), segment);
                    }
                    DrawTalentGraphNode(rect, text, rank, points);
                    index++;
                }
                // Y lands 12·s below the tier in total, split over two steps, and the next rail
                // segment starts from this tier's middle.
                Y = tierBottom + 6f * s; startY = railCenter;
                Y += 6f * s;
            }
        }

        /// <summary>
        /// The plaque fits its rank label line and the bold rank name, and is never shorter than
        /// 68·s.
        /// </summary>
        private float TalentTierPlaqueHeight(string name, float width)
        {
            FontStyle savedFont = _statLabelStyle.fontStyle;
            _statLabelStyle.fontStyle = FontStyle.Bold;
            float nameHeight = MeasureHeight(_statLabelStyle, name, Mathf.Max(1f, width - 12f * Scale));
            _statLabelStyle.fontStyle = savedFont;
            return Mathf.Max(68f * Scale, nameHeight + 32f * Scale);
        }

        /// <summary>
        /// Draws a tier plaque: gold and wood when chosen or open, grey otherwise. The small label
        /// comes from the rank labels and the bold name below it from the rank names, and both
        /// styles are restored afterwards.
        /// </summary>
        private void DrawTalentTierPlaque(Rect plaque, int tier, string rankName, bool learned, bool open, float s)
        {
            bool emphasised = learned || open;
            DrawRect(plaque, emphasised ? PanelGold : RoadLockedRim);
            DrawRect(new Rect(plaque.x + 2f * s, plaque.y + 2f * s, plaque.width - 4f * s, plaque.height - 4f * s), emphasised ? PanelWood : RoadLocked);
            EnsureSmallStyle();
            TextAnchor savedAnchor = _smallStyle.alignment;
            Color savedColor = _smallStyle.normal.textColor;
            _smallStyle.alignment = TextAnchor.UpperLeft;
            _smallStyle.normal.textColor = emphasised ? PanelGold : SoftInkColor;
            GUI.Label(new Rect(plaque.x + 8f * s, plaque.y + 6f * s, plaque.width - 12f * s, 18f * s), _talentRankLabels[tier - 1], _smallStyle);
            _smallStyle.alignment = savedAnchor;
            _smallStyle.normal.textColor = savedColor;
            FontStyle savedNameFont = _statLabelStyle.fontStyle;
            Color savedNameColor = _statLabelStyle.normal.textColor;
            _statLabelStyle.fontStyle = FontStyle.Bold;
            _statLabelStyle.normal.textColor = emphasised ? PanelText : SoftInkColor;
            GUI.Label(new Rect(plaque.x + 8f * s, plaque.y + 24f * s, plaque.width - 12f * s, plaque.height - 26f * s), rankName, _statLabelStyle);
            _statLabelStyle.fontStyle = savedNameFont;
            _statLabelStyle.normal.textColor = savedNameColor;
        }

        private float TalentNameHeight(TalentText text, float width)
        {
            FontStyle savedFont = _statLabelStyle.fontStyle;
            _statLabelStyle.fontStyle = FontStyle.Bold;
            float height = MeasureHeight(_statLabelStyle, text.Name, Mathf.Max(1f, width));
            _statLabelStyle.fontStyle = savedFont;
            return height;
        }

        /// <summary>
        /// Must match the layout of DrawTalentGraphNode: two 10·s pads, a name block of at least
        /// 42·s, 8·s, the effect, an optional detail with a 6·s gap, 10·s, and the state button.
        /// </summary>
        private float TalentNodeHeight(TalentText text, float width, int rank, int points)
        {
            float s = Scale;
            float pad = 10f * s;
            float contentWidth = Mathf.Max(1f, width - pad * 2f);
            float iconSize = 42f * s;
            float nameHeight = Mathf.Max(42f * s, TalentNameHeight(text, contentWidth - iconSize - 10f * s));
            float detailHeight = HasDetail(text) ? MeasureWrapped(text.Detail, contentWidth) + 6f * s : 0f;
            // The state text is measured 26·s narrower to leave room for the "learned" icon, and
            // the button is never under 30·s.
            float buttonHeight = Mathf.Max(30f * s, MeasureWrapped(TalentState(text.Node, rank, points), Mathf.Max(1f, contentWidth - 26f * s)) + 8f * s);
            return 20f * s + nameHeight + 8f * s + MeasureWrapped(text.Effect, contentWidth) + detailHeight + 10f * s + buttonHeight;
        }

        /// <summary>
        /// Draws a node card and handles its learn button. The state string is compared with the
        /// cached translated strings to tell chosen from learnable. A left click on the button of a
        /// learnable node calls TryLearn, consumes the event and returns before painting. A failure
        /// shows the translated failure message.
        /// </summary>
        private void DrawTalentGraphNode(Rect rect, TalentText text, int rank, int points)
        {
            Event e = Event.current;
            string state = TalentState(text.Node, rank, points);
            bool chosen = state == _talentChosen;
            bool available = state == _talentLearn;
            bool hover = rect.Contains(e.mousePosition);
            float s = Scale;
            float pad = 10f * s;
            float iconSize = 42f * s;
            float contentWidth = Mathf.Max(1f, rect.width - pad * 2f);
            float buttonHeight = Mathf.Max(30f * s, MeasureWrapped(state, Mathf.Max(1f, contentWidth - 26f * s)) + 8f * s);
            // The state button sits at the bottom of the card, inside the padding.
            Rect stateButton = new Rect(rect.x + pad, rect.yMax - pad - buttonHeight, contentWidth, buttonHeight);
            if (available && e.type == EventType.MouseDown && e.button == 0 && stateButton.Contains(e.mousePosition))
            {
                _talentStatus = _talentProvider.TryLearn(_talentTree.Id, text.Node.Id) ? null : _talentLearnFailed;
                e.Use(); return;
            }
            // The rest is painting only.
            if (e.type != EventType.Repaint) return;
            // Chosen nodes are a warm gold, learnable ones pale paper, and all others a greyed
            // paper at 85% alpha.
            Color fill = chosen ? new Color(0.92f, 0.8f, 0.52f) : available ? new Color(0.96f, 0.89f, 0.72f) : new Color(0.85f, 0.79f, 0.65f, 0.85f);
            DrawRect(rect, fill);
            Edge(rect, (chosen || available ? 2f : 1f) * s, chosen ? PanelGold : available || hover ? GoldInkColor : RoadLockedRim);
            Rect iconPlaque = new Rect(rect.x + pad, rect.y + pad, iconSize, iconSize);
            JournalIcons.DrawDisc(iconPlaque, chosen || available ? PanelGold : RoadLockedRim);
            JournalIcons.DrawDisc(new Rect(iconPlaque.x + 3f * s, iconPlaque.y + 3f * s, iconSize - 6f * s, iconSize - 6f * s), chosen || available ? PanelWood : RoadLocked);
            DrawTalentIcon(text.Node.IconId, JournalIcons.FitDiscIcon(iconPlaque, 3f * s));
            float nameWidth = Mathf.Max(1f, contentWidth - iconSize - 10f * s);
            float nameBlockHeight = TalentNameHeight(text, nameWidth);
            FontStyle savedFont = _statLabelStyle.fontStyle;
            Color savedColor = _statLabelStyle.normal.textColor;
            _statLabelStyle.fontStyle = FontStyle.Bold;
            _statLabelStyle.normal.textColor = InkColor;
            GUI.Label(new Rect(iconPlaque.xMax + 10f * s, iconPlaque.y, nameWidth, nameBlockHeight), text.Name, _statLabelStyle);
            _statLabelStyle.fontStyle = savedFont;
            _statLabelStyle.normal.textColor = savedColor;
            float textTop = iconPlaque.y + Mathf.Max(iconSize, nameBlockHeight) + 8f * s;
            float effectHeight = MeasureWrapped(text.Effect, contentWidth);
            bool savedWrap = _smallStyle.wordWrap; TextAnchor savedAnchor = _smallStyle.alignment; Color savedTextColor = _smallStyle.normal.textColor;
            _smallStyle.wordWrap = true; _smallStyle.alignment = TextAnchor.UpperLeft; _smallStyle.normal.textColor = InkColor;
            GUI.Label(new Rect(rect.x + pad, textTop, contentWidth, effectHeight), text.Effect, _smallStyle);
            if (HasDetail(text))
            {
                GUI.Label(new Rect(rect.x + pad, textTop + effectHeight + 6f * s, contentWidth, MeasureWrapped(text.Detail, contentWidth)), text.Detail, _smallStyle);
            }
            // Only learnable nodes get a real button. Other states draw their text in place, with
            // the "learned" icon before it when chosen.
            if (available)
            {
                DrawTalentGraphButton(stateButton, _talentLearn, true);
            }
            else
            {
                _smallStyle.alignment = TextAnchor.MiddleLeft;
                float stateIconWidth = chosen ? 26f * s : 0f;
                if (chosen) JournalIcons.TryDraw("learned", new Rect(stateButton.x, stateButton.y + 3f * s, 24f * s, 24f * s));
                GUI.Label(new Rect(stateButton.x + stateIconWidth, stateButton.y, stateButton.width - stateIconWidth, stateButton.height), state, _smallStyle);
            }
            // The small style's wrap, alignment and colour are restored together at the end.
            _smallStyle.wordWrap = savedWrap; _smallStyle.alignment = savedAnchor; _smallStyle.normal.textColor = savedTextColor;
        }

        /// <summary>
        /// Draws a wood panel with a node's name, effect, optional detail, a state button and a
        /// close button. A click on the learnable state button calls TryLearn. A click on close
        /// clears the open node.
        /// </summary>
        private void DrawTalentGraphDetail(TalentText text, int rank, int points, float left, float width)
        {
            float s = Scale, pad = 12f * s;
            float contentWidth = Mathf.Max(40f, width - pad * 2f);
            float nameHeight = MeasureHeight(_statLabelStyle, text.Name, contentWidth);
            float effectHeight = MeasureHeight(_paragraphStyle, text.Effect, contentWidth);
            bool hasDetail = !string.IsNullOrWhiteSpace(text.Detail) && !string.Equals(text.Detail, text.Effect, StringComparison.Ordinal);
            float detailHeight = hasDetail ? MeasureHeight(_paragraphStyle, text.Detail, contentWidth) + 6f * s : 0f;
            string state = TalentState(text.Node, rank, points);
            float buttonHeight = Mathf.Max(34f * s, MeasureHeight(_talentButtonStyle, state, contentWidth) + 10f * s);
            float controlSpacing = 6f * s;
            float closeHeight = 30f * s;
            // The height stacks name, effect, detail, the state and close buttons, and four
            // paddings.
            Rect area = new Rect(left, Y, width, nameHeight + effectHeight + detailHeight + buttonHeight + closeHeight + pad * 4f);
            if (Event.current.type == EventType.Repaint)
            {
                DrawRect(area, PanelGold);
                DrawRect(new Rect(area.x + 2f * s, area.y + 2f * s, area.width - 4f * s, area.height - 4f * s), PanelWood);
                float y = area.y + pad;
                Color savedLabel = _statLabelStyle.normal.textColor, savedValue = _paragraphStyle.normal.textColor;
                FontStyle savedFont = _statLabelStyle.fontStyle;
                _statLabelStyle.normal.textColor = PanelText; _statLabelStyle.fontStyle = FontStyle.Bold; _paragraphStyle.normal.textColor = new Color(0.86f, 0.78f, 0.6f);
                GUI.Label(new Rect(left + pad, y, contentWidth, nameHeight), text.Name, _statLabelStyle);
                y += nameHeight + 6f * s;
                GUI.Label(new Rect(left + pad, y, contentWidth, effectHeight), text.Effect, _paragraphStyle);
                if (hasDetail) GUI.Label(new Rect(left + pad, y + effectHeight + 6f * s, contentWidth, detailHeight), text.Detail, _paragraphStyle);
                _statLabelStyle.normal.textColor = savedLabel; _statLabelStyle.fontStyle = savedFont; _paragraphStyle.normal.textColor = savedValue;
            }
            // The state button sits above the close button, with a 6·s space between them.
            Rect stateButton = new Rect(left + pad, area.yMax - pad - closeHeight - buttonHeight - controlSpacing, contentWidth, buttonHeight);
            bool available = state == _talentLearn;
            DrawTalentGraphButton(stateButton, state, available);
            Event e = Event.current;
            if (available && e.type == EventType.MouseDown && e.button == 0 && stateButton.Contains(e.mousePosition))
            { _talentStatus = _talentProvider.TryLearn(_talentTree.Id, text.Node.Id) ? null : _talentLearnFailed; e.Use(); }
            _detailCloseText ??= Tr.Get("journal_detail_close");
            Rect closeButton = new Rect(left + pad, area.yMax - pad - closeHeight, contentWidth, closeHeight);
            DrawTalentGraphButton(closeButton, _detailCloseText, true);
            if (e.type == EventType.MouseDown && e.button == 0 && closeButton.Contains(e.mousePosition))
            { _activeTalentNode = null; e.Use(); }
            Y = area.yMax + 8f * s;
        }

        /// <summary>
        /// Paints a button only, on Repaint. Callers test clicks against the same rect themselves.
        /// </summary>
        private void DrawTalentGraphButton(Rect rect, string label, bool enabled)
        {
            if (Event.current.type != EventType.Repaint) return;
            DrawRect(rect, enabled ? ButtonWood : RoadLocked); Edge(rect, Scale, enabled ? ButtonBorder : CardEdge);
            Color saved = _talentButtonStyle.normal.textColor;
            // The text colour is restored in finally, so a failed label draw cannot leave the
            // shared style recoloured.
            try { _talentButtonStyle.normal.textColor = enabled ? _buttonStyle.normal.textColor : InkColor; GUI.Label(rect, label, _talentButtonStyle); }
            finally { _talentButtonStyle.normal.textColor = saved; }
        }

        /// <summary>
        /// Rebuilds every cached talent string the first time, and again whenever the translated
        /// "learn" text changes. It also drops the remembered provider and tree, so DrawTalentTree
        /// rebuilds the node texts in the new language.
        /// </summary>
        private void EnsureTalentText()
        {
            string learn = Tr.Get("journal_talent_learn");
            if (_talentPoints != null && learn == _talentLearn) return;
            _talentProvider = null; _talentTree = null; _talentPoints = new string[8]; _talentRanks = new string[7]; _talentRankLabels = new string[7];
            // Point strings 0..7 are formatted with the current culture from one translated
            // pattern.
            for (int i = 0; i < _talentPoints.Length; i++) _talentPoints[i] = string.Format(CultureInfo.CurrentCulture, Tr.Get("journal_talent_points"), i);
            for (int i = 0; i < _talentRanks.Length; i++) _talentRanks[i] = Tr.Get(TalentRankKeys[i]);
            // Rank labels are the translated label word followed by 1..7.
            for (int i = 0; i < _talentRankLabels.Length; i++) _talentRankLabels[i] = Tr.Get("journal_rank_label") + " " + (i + 1);
            _talentLearn = learn; _talentGraphHint = Tr.Get("journal_talent_graph_hint");
            _talentChosen = Tr.Get("journal_talent_chosen"); _talentLocked = Tr.Get("journal_talent_locked"); _talentBranchTaken = Tr.Get("journal_talent_branch_taken"); _talentPrior = Tr.Get("journal_talent_previous");
            _talentReset = Tr.Get("journal_talent_reset"); _talentResetQuestion = Tr.Get("journal_talent_reset_question"); _talentResetAccept = Tr.Get("journal_talent_reset_accept"); _talentResetFailed = Tr.Get("journal_talent_reset_failed"); _talentLearnFailed = Tr.Get("journal_talent_learn_failed");
        }

        private static readonly string[] TalentRankKeys = { "journal_talent_rank_0", "journal_talent_rank_1", "journal_talent_rank_2", "journal_talent_rank_3", "journal_talent_rank_4", "journal_talent_rank_5", "journal_talent_rank_6" };
        /// <summary>
        /// Sixteen names mapped in order onto the cells of the 4×4 talent_passives sheet.
        /// </summary>
        private static readonly string[] TalentIconNames = { "damage", "stamina", "cooldown", "defense", "charge", "precision", "mobility", "water", "potency", "healing", "barrier", "summoning", "area", "detox", "pressure", "guide" };

        /// <summary>
        /// Draws a talent tree page: a header with the free points, the tier graph, a two-step
        /// reset control and any status message. An unknown tree or an incompatible save shows a
        /// single translated paragraph instead.
        /// </summary>
        public void DrawTalentTree(string treeId)
        {
            EnsureTalentText();
            if (_talentButtonStyle == null)
            {
                _talentButtonStyle = new GUIStyle(_buttonStyle)
                {
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                };
            }
            // The talent button style copies the shared button style's font size each call, so it
            // follows Scale.
            _talentButtonStyle.fontSize = _buttonStyle.fontSize;
            if (!TalentRegistry.TryGet(treeId, out ITalentProvider provider, out TalentTreeDefinition tree))
            {
                _talentProvider = null;
                _talentTree = null;
                DrawParagraph(Tr.Get("journal_talent_unavailable"));
                return;
            }
            if (provider is ITalentTreeAvailability availability && !availability.IsAvailable(treeId))
            {
                DrawParagraph(Tr.Get("journal_talent_incompatible_save"));
                return;
            }
            // Provider and tree are compared by reference. A new instance resets the confirmation,
            // open node and status, and rebuilds the node texts.
            if (!ReferenceEquals(_talentProvider, provider) || !ReferenceEquals(_talentTree, tree))
            {
                _talentProvider = provider;
                _talentTree = tree;
                _talentResetConfirm = false;
                _activeTalentNode = null;
                _talentStatus = null;
                _talentTexts.Clear();
                for (int i = 0; i < tree.Nodes.Count; i++) _talentTexts.Add(tree.Nodes[i].Id, new TalentText(tree.Nodes[i], provider));
            }

            // Rank is clamped to 0..7.
            int rank = Mathf.Clamp(provider.GetRank(treeId), 0, 7);
            int spent = 0;
            for (int tier = 1; tier <= 7; tier++) if (!string.IsNullOrEmpty(provider.GetChoice(treeId, tier))) spent++;
            // Free points are the rank minus the chosen tiers, clamped to 0..7, which also keeps
            // the points string index in range. Example: rank 4 with three tiers chosen gives 1.
            int available = Mathf.Clamp(rank - spent, 0, 7);
            DrawTalentHeaderCard(provider.GetText(tree.NameKey), _talentPoints[available], available > 0);

            DrawTalentGraph(tree, rank, available);
            DrawSpace(4f);
            // The first click on reset only asks for confirmation. The accept button then calls
            // TryReset. Both buttons are enabled only when a tier has been chosen.
            if (!_talentResetConfirm)
            {
                if (DrawButton(_talentReset, spent > 0)) _talentResetConfirm = true;
            }
            else
            {
                DrawParagraph(_talentResetQuestion);
                if (DrawButton(_talentResetAccept, spent > 0))
                {
                    bool reset = provider.TryReset(treeId);
                    _talentStatus = reset ? null : _talentResetFailed;
                    _talentResetConfirm = false;
                }
            }
            if (!string.IsNullOrEmpty(_talentStatus)) DrawParagraph(_talentStatus);
        }

        /// <summary>
        /// Draws a washed header card with the tree name at the left, a point chip with an icon at
        /// the right, and a hint line below. The outline and accent bar turn gold while points are
        /// free.
        /// </summary>
        private void DrawTalentHeaderCard(string title, string pointsText, bool hasPoints)
        {
            float s = Scale, pad = 10f * s;
            float hint = MeasureHeight(_paragraphStyle, _talentGraphHint, Width - pad * 2f);
            float height = 30f * s + hint + pad * 2f;
            Rect card = new Rect(X, Y, Width, height);
            if (Event.current.type == EventType.Repaint)
            {
                DrawRect(card, new Color(1f, 0.97f, 0.9f, 0.42f));
                Outline(card, hasPoints ? GoldInkColor : new Color(0.38f, 0.28f, 0.18f, 0.38f));
                DrawRect(new Rect(card.x, card.y, 4f * s, card.height), hasPoints ? GoldInkColor : CardAccent);
                float left = X + pad + 4f * s, available = Width - pad * 2f - 4f * s;
                FontStyle savedFont = _statLabelStyle.fontStyle;
                _statLabelStyle.fontStyle = FontStyle.Bold;
                GUI.Label(new Rect(left, Y + pad, available * 0.58f, 24f * s), title, _statLabelStyle);
                _statLabelStyle.fontStyle = savedFont;
                MeasureContent.text = pointsText ?? string.Empty;
                // The chip is its text plus 52·s for the icon and margins, capped at 42% of the
                // width.
                float chipWidth = Mathf.Min(available * 0.42f, _statValueStyle.CalcSize(MeasureContent).x + 52f * s);
                Rect chip = new Rect(card.xMax - pad - chipWidth, Y + pad - 3f * s, chipWidth, 28f * s);
                JournalIcons.TryDraw("passive_point", new Rect(chip.x + 3f * s, chip.y + 2f * s, 24f * s, 24f * s));
                chip = new Rect(chip.x + 26f * s, chip.y, chip.width - 26f * s, chip.height);
                TextAnchor savedAnchor = _statValueStyle.alignment;
                Color savedColor = _statValueStyle.normal.textColor;
                _statValueStyle.alignment = TextAnchor.MiddleCenter;
                _statValueStyle.normal.textColor = hasPoints ? PanelWoodDeep : SoftInkColor;
                GUI.Label(chip, pointsText, _statValueStyle);
                _statValueStyle.normal.textColor = savedColor;
                _statValueStyle.alignment = savedAnchor;
                Color savedHint = _paragraphStyle.normal.textColor;
                _paragraphStyle.normal.textColor = SoftInkColor;
                GUI.Label(new Rect(left, Y + pad + 26f * s, available, hint), _talentGraphHint, _paragraphStyle);
                _paragraphStyle.normal.textColor = savedHint;
            }
            Y += height + 10f * s;
        }

        /// <summary>
        /// Picks a node's state in a fixed order: this node chosen; another node in the tier
        /// chosen; tier above the rank or no free points; previous tier not chosen; otherwise
        /// learnable. Example: rank 3 with 1 point, tier 2 chosen and tier 3 empty makes a tier 3
        /// node learnable. With tier 2 empty it shows the previous-tier message.
        /// </summary>
        private string TalentState(TalentNodeDefinition node, int rank, int points)
        {
            string chosen = _talentProvider.GetChoice(_talentTree.Id, node.Tier);
            if (string.Equals(chosen, node.Id, StringComparison.Ordinal)) return _talentChosen;
            if (!string.IsNullOrEmpty(chosen)) return _talentBranchTaken;
            if (node.Tier > rank || points <= 0) return _talentLocked;
            if (node.Tier > 1 && string.IsNullOrEmpty(_talentProvider.GetChoice(_talentTree.Id, node.Tier - 1))) return _talentPrior;
            return _talentLearn;
        }

        /// <summary>
        /// Looks up a talent icon in order: the shared bleeding icon for bleeding ids, then the id
        /// as a journal or cached icon, then a cell of the talent_passives sheet. Nothing is drawn
        /// outside Repaint or when the sheet is missing.
        /// </summary>
        private static void DrawTalentIcon(string id, Rect area)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Bleeding effects use the shared bleeding effect icon.
            if (!string.IsNullOrEmpty(id) && (id == "effect_bleeding" || id.EndsWith("bleeding", StringComparison.Ordinal) || id.EndsWith("bleed", StringComparison.Ordinal)))
            {
                // If the bleeding icon is not available, the lookup goes on to the later steps.
                Texture2D bleeding = IconService.GetIcon("effect_bleeding");
                if (bleeding != null) { GUI.DrawTexture(area, bleeding, ScaleMode.ScaleToFit, true); return; }
            }
            if (!string.IsNullOrEmpty(id))
            {
                if (JournalIcons.TryGet(id, out Texture2D loadout) || IconService.TryGetCachedIcon(id, out loadout))
                {
                    if (loadout != null) { GUI.DrawTexture(area, loadout, ScaleMode.ScaleToFit, true); return; }
                }
            }
            if (!JournalIcons.TryGet("talent_passives", out Texture2D sheet)) return;
            // A few ids get a fixed default cell. The name match below then overrides it, with the
            // first name that equals or ends the id winning.
            int index = id == "talent.mana" ? 1 : id == "talent.duration" ? 2 : id == "talent.doublecast" ? 5 : 0;
            for (int i = 0; i < TalentIconNames.Length; i++) if (string.Equals(id, TalentIconNames[i], StringComparison.Ordinal) || (id != null && id.EndsWith(TalentIconNames[i], StringComparison.Ordinal))) { index = i; break; }
            // Rows are counted from the bottom because texture coordinates grow upward. Example:
            // index 5 is column 1, row 3 − 1 = 2, uv (0.25, 0.5), the second row from the top.
            int column = index % 4, row = 3 - index / 4;
            GUI.DrawTextureWithTexCoords(area, sheet, new Rect(column / 4f, row / 4f, 0.25f, 0.25f), true);
        }

        /// <summary>
        /// Tile grid state between BeginTiles and EndTiles. A column count of 0 means no grid has
        /// begun.
        /// </summary>
        private int _tileColumns;
        private int _tileIndex;
        private float _tileTop;
        private float _tileRowHeight;
        private static GUIStyle _tileTitleStyle;
        private static GUIStyle _tileValueStyle;
        private static readonly Color TileWash = new Color(0.86f, 0.78f, 0.61f);
        private static readonly Color TileHover = new Color(0.91f, 0.84f, 0.66f);

        /// <summary>
        /// Starts a tile grid at the current Y, with at least one column and 62·s rows. The tile
        /// styles are created once and resized on every call.
        /// </summary>
        public void BeginTiles(int columns)
        {
            _tileColumns = Mathf.Max(1, columns);
            _tileIndex = 0;
            _tileTop = Y;
            _tileRowHeight = 62f * Scale;
            if (_tileTitleStyle == null)
            {
                _tileTitleStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.LowerLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
            }
            if (_tileValueStyle == null)
            {
                _tileValueStyle = new GUIStyle(JournalTypography.Label())
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
            }
            _tileTitleStyle.fontSize = JournalLayoutRules.FontSize(15, Scale);
            _tileValueStyle.fontSize = JournalLayoutRules.FontSize(14, Scale);
        }

        /// <summary>
        /// Draws the next tile in the grid and returns true on a left click inside it, consuming
        /// the event. Without BeginTiles, a two-column grid starts at the current Y. Tiles do not
        /// move Y; EndTiles does.
        /// </summary>
        public bool DrawTile(string iconId, string title, string value, bool highlighted)
        {
            if (_tileColumns <= 0)
            {
                BeginTiles(2);
            }
            float s = Scale;
            float gap = 8f * s;
            // Example: Width 568 with two columns at Scale 1 gives (568 − 8) / 2 = 280.
            float width = (Width - gap * (_tileColumns - 1)) / _tileColumns;
            int column = _tileIndex % _tileColumns;
            int row = _tileIndex / _tileColumns;
            // The third tile in two columns is column 0, row 1, placed 62 + 8 below the grid top
            // at Scale 1.
            Rect rect = new Rect(X + column * (width + gap), _tileTop + row * (_tileRowHeight + gap), width, _tileRowHeight);
            _tileIndex++;
            Event e = Event.current;
            bool hover = rect.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                // Highlighted tiles are a gold-rimmed wood panel with pale text. Others are a
                // paper wash that lightens on hover.
                if (highlighted)
                {
                    DrawRect(rect, PanelGold);
                    DrawRect(new Rect(rect.x + 2f * s, rect.y + 2f * s, rect.width - 4f * s, rect.height - 4f * s), PanelWood);
                }
                else
                {
                    DrawRect(rect, hover ? TileHover : TileWash);
                    Outline(rect, BoxLine);
                }
                // The icon is a square as tall as the tile less 7·s on each side.
                float iconSize = rect.height - 14f * s;
                Rect iconRect = new Rect(rect.x + 7f * s, rect.y + 7f * s, iconSize, iconSize);
                if (!string.IsNullOrEmpty(iconId))
                {
                    JournalIcons.TryDraw(iconId, iconRect);
                }
                float textX = iconRect.xMax + 8f * s;
                float textWidth = Mathf.Max(0f, rect.xMax - 6f * s - textX);
                _tileTitleStyle.normal.textColor = highlighted ? PanelText : InkColor;
                _tileValueStyle.normal.textColor = highlighted ? PanelText : GoldInkColor;
                GUI.Label(new Rect(textX, rect.y + 4f * s, textWidth, rect.height * 0.5f - 2f * s), title, _tileTitleStyle);
                GUI.Label(new Rect(textX, rect.y + rect.height * 0.5f + 2f * s, textWidth, rect.height * 0.5f - 6f * s), value, _tileValueStyle);
            }
            bool clicked = e.type == EventType.MouseDown && e.button == 0 && hover;
            if (clicked)
            {
                e.Use();
            }
            return clicked;
        }

        /// <summary>
        /// Moves Y under the grid and resets the tile state. Example: five tiles in two columns
        /// make 3 rows, so Y = top + 3 × (62 + 8) + 4 at Scale 1. It does nothing when no grid is
        /// active.
        /// </summary>
        public void EndTiles()
        {
            if (_tileColumns <= 0)
            {
                return;
            }
            int rows = (_tileIndex + _tileColumns - 1) / _tileColumns;
            Y = _tileTop + rows * (_tileRowHeight + 8f * Scale) + 4f * Scale;
            _tileColumns = 0;
            _tileIndex = 0;
        }

        /// <summary>
        /// Draws a progress card: a medal icon with an optional smaller seal icon on its corner, a
        /// title with seal text at the right, labelled bars, an italic next step and an optional
        /// action button. Returns true when the button is clicked, and false for a null card.
        /// </summary>
        public bool DrawTrackCard(JournalTrackCard card)
        {
            if (card == null) return false;
            EnsureCardStyles();
            float s = Scale;
            float pad = 10f * s;
            float medal = 44f * s;
            float gap = 12f * s;
            float barThin = 5f * s;
            float left = X + pad;
            float innerWidth = Width - 2f * pad;
            float textLeft = left + medal + gap;
            float textWidth = innerWidth - medal - gap;

            // Сначала измеряем всё, потом рисуем.
            float sealWidth = string.IsNullOrEmpty(card.Seal) ? 0f : Mathf.Min(textWidth * 0.45f, CardWidth(_cardSealStyle, card.Seal) + 4f * s);
            // The title row is as tall as the wrapped title or the seal text in its own column.
            float titleHeight = Mathf.Max(MeasureHeight(_cardTitleStyle, card.Title, textWidth - sealWidth), MeasureHeight(_cardSealStyle, card.Seal, sealWidth));
            float bodyHeight = 0f;
            int barCount = card.Bars?.Count ?? 0;
            for (int i = 0; i < barCount; i++) bodyHeight += Mathf.Max(MeasureHeight(_cardSmallStyle, card.Bars[i].Label, textWidth * 0.6f), 18f * s) + barThin + 5f * s;
            float nextHeight = string.IsNullOrEmpty(card.NextStep) ? 0f : MeasureHeight(_cardNextStyle, card.NextStep, textWidth) + 4f * s;
            float actionHeight = string.IsNullOrEmpty(card.ActionLabel) ? 0f : 30f * s;
            // The body must hold title, bars, next step and button, and is never shorter than the
            // medal.
            float height = Mathf.Max(medal, titleHeight + 4f * s + bodyHeight + nextHeight + actionHeight);

            // The card rect adds padding above and below. A highlighted card gets a gold rim and a
            // warmer fill.
            Rect back = new Rect(X, Y, Width, height + 2f * pad);
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint)
            {
                float rim = Mathf.Max(1f, Scale);
                Color edge = card.Highlight ? GoldInkColor : new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.45f);
                DrawRect(back, edge);
                DrawRect(new Rect(back.x + rim, back.y + rim, back.width - 2f * rim, back.height - 2f * rim), card.Highlight ? new Color(0.96f, 0.88f, 0.66f, 1f) : new Color(0.93f, 0.87f, 0.74f, 1f));

                Texture2D icon = JournalIconRequests.Get(card.IconId);
                Rect medalRect = new Rect(left, Y + pad, medal, medal);
                if (icon != null) GUI.DrawTexture(medalRect, icon, ScaleMode.ScaleToFit);
                Texture2D seal = string.IsNullOrEmpty(card.SecondIconId) ? null : JournalIconRequests.Get(card.SecondIconId);
                // The seal icon covers the medal's bottom-right corner at 60% of its size.
                if (seal != null) GUI.DrawTexture(new Rect(medalRect.xMax - medal * 0.55f, medalRect.yMax - medal * 0.55f, medal * 0.6f, medal * 0.6f), seal, ScaleMode.ScaleToFit);
            }

            float cy = Y + pad;
            if (repaint)
            {
                GUI.Label(new Rect(textLeft, cy, textWidth - sealWidth, titleHeight), card.Title, _cardTitleStyle);
                if (sealWidth > 0f) GUI.Label(new Rect(textLeft + textWidth - sealWidth, cy, sealWidth, titleHeight), card.Seal, _cardSealStyle);
            }
            cy += titleHeight + 4f * s;
            for (int i = 0; i < barCount; i++)
            {
                JournalTrackBar bar = card.Bars[i];
                float labelHeight = Mathf.Max(MeasureHeight(_cardSmallStyle, bar.Label, textWidth * 0.6f), 18f * s);
                if (repaint)
                {
                    GUI.Label(new Rect(textLeft, cy, textWidth * 0.6f, labelHeight), bar.Label, _cardSmallStyle);
                    // The right text spans from 40% across to the right edge and is right-aligned,
                    // so it may share space with a short label.
                    GUI.Label(new Rect(textLeft + textWidth * 0.4f, cy, textWidth * 0.6f, labelHeight), bar.RightText, _cardSmallRightStyle);
                    DrawRect(new Rect(textLeft, cy + labelHeight, textWidth, barThin), new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.22f));
                    Color fill = bar.Faded ? new Color(SoftInkColor.r, SoftInkColor.g, SoftInkColor.b, 0.55f) : GoldInkColor;
                    // Faded bars fill in soft ink instead of gold.
                    DrawRect(new Rect(textLeft, cy + labelHeight, textWidth * Mathf.Clamp01(bar.Fill), barThin), fill);
                }
                cy += labelHeight + barThin + 5f * s;
            }
            if (nextHeight > 0f)
            {
                if (repaint) GUI.Label(new Rect(textLeft, cy, textWidth, nextHeight), card.NextStep, _cardNextStyle);
                cy += nextHeight;
            }

            bool acted = false;
            if (actionHeight > 0f)
            {
                // DrawButton works from X, Y and Width, so they are moved to the text column for
                // the button and then restored. The card sets its own final Y from its rect.
                float savedX = X, savedY = Y, savedWidth = Width;
                X = textLeft; Y = cy + 2f * s; Width = textWidth;
                acted = DrawButton(card.ActionLabel, true);
                X = savedX; Y = savedY; Width = savedWidth;
            }
            // Y goes 8·s past the card frame, whatever the button did to the cursor.
            Y = back.yMax + 8f * s;
            return acted;
        }

        /// <summary>
        /// Width of a single unwrapped line, the same measurement as MeasureWidth.
        /// </summary>
        private float CardWidth(GUIStyle style, string text)
        {
            MeasureContent.text = text ?? string.Empty;
            return style.CalcSize(MeasureContent).x;
        }

        private string _castModeCaption, _detailMoreText, _detailLessText;
        /// <summary>
        /// Action id string whose description is cached. Switching cards is noticed by reference,
        /// not by value.
        /// </summary>
        private string _detailFor;
        private string _detailSummary;
        /// <summary>
        /// True when the description has a second part behind its first blank line, and
        /// _detailExpanded says whether that part is shown.
        /// </summary>
        private bool _detailHasMore;
        private bool _detailExpanded;
        private string _detailFull;

        /// <summary>
        /// Segments of the last hero rank header. The next DrawSegmentLabels with a matching count
        /// uses them for the rank road, and they are cleared after use or by the next header or
        /// Reset.
        /// </summary>
        private IReadOnlyList<float> _heroSegments;

        private static GUIStyle _segmentLabelStyle, _roadNumberStyle;

        /// <summary>
        /// Whether a sheet section has begun, so BeginSheet adds the 18·s gap before the next one.
        /// </summary>
        private bool _sectionOpen;
    }
}
