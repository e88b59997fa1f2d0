/*
 * Draws one day of the chronicle as a scrollable page with a title, a date header, entry lines
 * under biome headings, and earlier/later buttons. On each IMGUI event, Draw calls EnsureLines,
 * which regroups the entries only when the player or the list instance changes and then calls
 * SelectDay to build the text lines for _dayIndex. It then calls EnsureStyles to apply the current
 * font sizes and EnsureLayout to measure line heights when the width or scale changes. The cached
 * heights set both the scroll extent and the y steps. Labels are drawn only on Repaint, but y
 * advances in every event, so each event pass lays out the same positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Journal.Localization;
using PRIRONOR.Journal.UI;
using UnityEngine;

namespace PRIRONOR.Journal.Chronicle;

internal sealed class JournalChroniclePage
{
    /// <summary>
    /// Shared measuring buffer. Its text is overwritten before each CalcHeight call in
    /// EnsureLayout.
    /// </summary>
    private static readonly GUIContent MeasureContent = new GUIContent();
    private readonly List<ChronicleLine> _lines = new List<ChronicleLine>();
    private List<JournalChronicleDay> _days = new List<JournalChronicleDay>();
    private IReadOnlyList<JournalChronicleEntry> _source;
    /// <summary>
    /// Together with a null _source, this marks the page as not yet loaded for EnsureLines.
    /// </summary>
    private long _playerId = -1;
    /// <summary>
    /// Index 0 is the newest day because Group returns days newest first. Higher indexes are
    /// earlier days.
    /// </summary>
    private int _dayIndex;
    private string _date = string.Empty;
    private string _pageLabel = string.Empty;
    /// <summary>
    /// Holds one measured height per entry in _lines. SelectDay resizes it, and EnsureLayout fills
    /// it.
    /// </summary>
    private float[] _lineHeights = Array.Empty<float>();
    private GUIStyle _dateStyle;
    private GUIStyle _bodyStyle;
    private GUIStyle _placeStyle;
    private GUIStyle _navStyle;
    private float _contentHeight;
    private float _headerHeight;
    /// <summary>
    /// A negative width or scale cannot match a real layout, so the next EnsureLayout call measures
    /// again.
    /// </summary>
    private float _layoutWidth = -1;
    private float _layoutScale = -1;

    internal void Draw(
        Player player,
        Rect area,
        float scale,
        IReadOnlyList<JournalChronicleEntry> entries,
        JournalScroll scroll)
    {
        // The order matters: EnsureLayout reads _dateStyle and _bodyStyle from EnsureStyles, and
        // the _lines and _lineHeights that EnsureLines prepares.
        EnsureLines(player, entries, scroll);
        EnsureStyles(scale);

        // The bottom 52*scale is kept free for the navigation row, which DrawNavigation places
        // 42*scale above the area's bottom.
        Rect viewport = new Rect(
            area.x,
            area.y,
            area.width,
            Mathf.Max(0, area.height - 52 * scale));

        float markerWidth = 20 * scale;
        // The text column leaves a marker margin on each side plus 16*scale, and is never narrower
        // than 1. For example, a 400 wide viewport at scale 1 gives 400 - 40 - 16 = 344.
        float width = Mathf.Max(1, viewport.width - 2 * markerWidth - 16 * scale);
        EnsureLayout(width, scale);
        // The scroll input is given the content height that EnsureLayout has just computed for
        // this width.
        scroll.HandleInput(viewport, _contentHeight, scale, true);

        GUI.BeginGroup(viewport);
        try
        {
            float y = 12 * scale - scroll.Offset;
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Label(
                    new Rect(markerWidth, y, width, 26 * scale),
                    Tr.Get("journal_chronicle_title"),
                    _placeStyle);
                GUI.Label(
                    new Rect(markerWidth, y + 32 * scale, width, _headerHeight),
                    _date,
                    _dateStyle);
                JournalContextImpl.DrawRect(
                    new Rect(markerWidth, y + 38 * scale + _headerHeight, width, scale),
                    new Color(0.38f, 0.28f, 0.18f, 0.35f));
            }

            // Body lines start 62*scale below the top of the header. This covers the title, the
            // date and the rule drawn under the date.
            y += _headerHeight + 62 * scale;
            // The placeholder for a day without lines takes 100*scale, and EnsureLayout adds the
            // same amount to the content height.
            if (_lines.Count == 0 && Event.current.type == EventType.Repaint)
            {
                GUI.Label(
                    new Rect(markerWidth, y, width, 100 * scale),
                    Tr.Get("journal_chronicle_empty"),
                    _bodyStyle);
            }

            for (int i = 0; i < _lines.Count; i++)
            {
                ChronicleLine line = _lines[i];
                // Place is non-empty only where the biome changes, so only those lines take an
                // extra 30*scale. EnsureLayout counts the same 30*scale.
                if (line.Place.Length > 0)
                {
                    if (Event.current.type == EventType.Repaint)
                    {
                        GUI.Label(
                            new Rect(markerWidth, y, width, 24 * scale),
                            line.Place,
                            _placeStyle);
                    }
                    y += 30 * scale;
                }

                if (Event.current.type == EventType.Repaint)
                {
                    GUI.Label(
                        new Rect(markerWidth, y, width, _lineHeights[i]),
                        line.Text,
                        _bodyStyle);
                }
                // The 22*scale gap must stay equal to the one used in EnsureLayout, or the scroll
                // extent will not match what is drawn.
                y += _lineHeights[i] + 22 * scale;
            }
        }
        finally
        {
            // Placed in finally so that BeginGroup and EndGroup stay balanced even if a label
            // throws.
            GUI.EndGroup();
        }

        scroll.DrawBar(viewport, _contentHeight, scale);
        DrawNavigation(area, scale, scroll);
    }

    /// <summary>
    /// Days are stored newest first, so "earlier" raises _dayIndex and "later" lowers it. Each
    /// button appears only when there is a day in its direction. The page label fills the space
    /// between the two buttons. For example, with three days at index 0 only "earlier" is shown.
    /// </summary>
    private void DrawNavigation(Rect area, float scale, JournalScroll scroll)
    {
        if (_days.Count == 0)
        {
            return;
        }

        // Each button is 35% of the area's width, capped at 180*scale.
        float width = Mathf.Min(area.width * 0.35f, 180 * scale);
        float y = area.yMax - 42 * scale;
        if (_dayIndex + 1 < _days.Count &&
            GUI.Button(
                new Rect(area.x, y, width, 36 * scale),
                Tr.Get("journal_chronicle_earlier"),
                _navStyle))
        {
            _dayIndex++;
            SelectDay(scroll);
            JournalAmbience.StartPageTurn();
        }

        if (_dayIndex > 0 &&
            GUI.Button(
                new Rect(area.xMax - width, y, width, 36 * scale),
                Tr.Get("journal_chronicle_later"),
                _navStyle))
        {
            _dayIndex--;
            SelectDay(scroll);
            JournalAmbience.StartPageTurn();
        }

        if (Event.current.type == EventType.Repaint)
        {
            GUI.Label(
                new Rect(area.x + width, y, Mathf.Max(0, area.width - 2 * width), 36 * scale),
                _pageLabel,
                _navStyle);
        }
    }

    // Reload only when the player or the entry list changes.
    private void EnsureLines(
        Player player,
        IReadOnlyList<JournalChronicleEntry> entries,
        JournalScroll scroll)
    {
        long playerId = player.GetPlayerID();
        // Entries are compared by reference, so changes made inside the same list instance are not
        // picked up until a different list is passed.
        if (_playerId == playerId && ReferenceEquals(_source, entries))
        {
            return;
        }

        // The selected day is kept only for the same player and only when an older day is open. At
        // index 0 the page simply stays on the newest day, including a newly added one.
        bool keepPosition = _playerId == playerId &&
            _dayIndex > 0 &&
            _dayIndex < _days.Count;
        long selectedDay = keepPosition ? _days[_dayIndex].WorldDay : -1;

        _playerId = playerId;
        _source = entries;
        _days = JournalChronicleDayRules.Group(entries);
        _dayIndex = 0;
        if (keepPosition)
        {
            // The previously viewed day is found again by WorldDay, because new days can shift its
            // index. If that day is gone, the index stays at 0.
            for (int i = 0; i < _days.Count; i++)
            {
                if (_days[i].WorldDay == selectedDay)
                {
                    _dayIndex = i;
                    break;
                }
            }
        }
        SelectDay(scroll);
    }

    private void SelectDay(JournalScroll scroll)
    {
        // _pageLabel is not cleared here. DrawNavigation returns early when there are no days, so
        // a stale label is never shown.
        _lines.Clear();
        _date = string.Empty;
        if (_days.Count > 0)
        {
            JournalChronicleDay day = _days[_dayIndex];
            _date = FormatDate(day.WorldDay);
            // Starting from null means the first entry always gets a place heading. After that, a
            // heading appears only when the biome changes. For example, biomes A, A, B, A get
            // headings on the first, third and fourth lines.
            string biomeId = null;
            for (int i = 0; i < day.Entries.Count; i++)
            {
                JournalChronicleEntry entry = day.Entries[i];
                string place = string.Empty;
                if (!string.Equals(biomeId, entry.BiomeId, StringComparison.Ordinal))
                {
                    string biomeName = Tr.Get(JournalOpeningContextRules.BiomeKey(entry.BiomeId));
                    place = string.Format(
                        CultureInfo.InvariantCulture,
                        Tr.Get("journal_chronicle_place_format"),
                        biomeName);
                    biomeId = entry.BiomeId;
                }
                _lines.Add(new ChronicleLine(place, FormatText(entry)));
            }
            _pageLabel = string.Format(
                CultureInfo.InvariantCulture,
                Tr.Get("journal_chronicle_leaf_format"),
                _dayIndex + 1,
                _days.Count);
        }

        // The heights array is resized to the new line count, and setting _layoutWidth to -1
        // forces EnsureLayout to fill it on the next Draw.
        _lineHeights = new float[_lines.Count];
        _layoutWidth = -1;
        scroll.Reset();
    }

    /// <summary>
    /// Without the calendar service, the day is shown as a plain number plus one, so day 0 reads as
    /// 1. With the service, the date shows the day of the season, the translated season name and
    /// the year.
    /// </summary>
    private static string FormatDate(long worldDay)
    {
        if (!MTFoundationPlugin.TryGetWorldCalendar(out IWorldCalendarService calendar))
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                Tr.Get("journal_chronicle_day_fallback"),
                worldDay + 1);
        }

        WorldDate date = calendar.GetDate(worldDay);
        return string.Format(
            CultureInfo.InvariantCulture,
            Tr.Get("journal_chronicle_date_format"),
            date.DayOfSeason,
            Tr.Get(JournalOpeningContextRules.SeasonKey(date.Season)),
            date.Year);
    }

    /// <summary>
    /// Each argument that starts with "$" is treated as a translation key and looked up without the
    /// "$". Other arguments are passed through as they are, and null arguments become empty
    /// strings.
    /// </summary>
    private static string FormatText(JournalChronicleEntry entry)
    {
        string pattern = Tr.Get(entry.TextKey);
        if (entry.Arguments == null || entry.Arguments.Count == 0)
        {
            return pattern;
        }

        object[] arguments = new object[entry.Arguments.Count];
        for (int i = 0; i < arguments.Length; i++)
        {
            string argument = entry.Arguments[i] ?? string.Empty;
            arguments[i] = argument.StartsWith("$", StringComparison.Ordinal)
                ? Tr.Get(argument.Substring(1))
                : argument;
        }

        try
        {
            return string.Format(CultureInfo.InvariantCulture, pattern, arguments);
        }
        catch (FormatException)
        {
            return Tr.Get("journal_chronicle_unreadable");
        }
    }

    /// <summary>
    /// The styles are created once, on the first call, but their font sizes are set again on every
    /// call so that a change of scale takes effect right away.
    /// </summary>
    private void EnsureStyles(float scale)
    {
        if (_dateStyle is null)
        {
            _dateStyle = new GUIStyle(JournalTypography.Label())
            {
                wordWrap = true,
                fontStyle = FontStyle.Bold
            };
            _dateStyle.normal.textColor = JournalContextImpl.InkColor;
            _bodyStyle = new GUIStyle(JournalTypography.Label())
            {
                wordWrap = true,
                richText = false
            };
            _bodyStyle.normal.textColor = JournalContextImpl.InkColor;
            _placeStyle = new GUIStyle(JournalTypography.Label())
            {
                wordWrap = false,
                clipping = TextClipping.Clip
            };
            _placeStyle.normal.textColor = JournalContextImpl.SoftInkColor;
            _navStyle = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleCenter };
            _navStyle.normal.textColor = JournalContextImpl.InkColor;
            _navStyle.hover.textColor = JournalContextImpl.RedInkColor;
        }

        _dateStyle.fontSize = JournalLayoutRules.FontSize(23, scale);
        _bodyStyle.fontSize = JournalLayoutRules.FontSize(17, scale);
        _placeStyle.fontSize = JournalLayoutRules.FontSize(14, scale);
        _navStyle.fontSize = JournalLayoutRules.FontSize(16, scale);
    }

    private void EnsureLayout(float width, float scale)
    {
        // The page is re-measured only when the width moves by half a pixel or more, or the scale
        // by 0.001 or more.
        if (Mathf.Abs(width - _layoutWidth) < 0.5f && Mathf.Abs(scale - _layoutScale) < 0.001f)
        {
            return;
        }

        _layoutWidth = width;
        _layoutScale = scale;
        MeasureContent.text = _date;
        // The header is at least 32*scale tall, even when the date is empty or short.
        _headerHeight = Mathf.Max(32 * scale, _dateStyle.CalcHeight(MeasureContent, width));
        _contentHeight = _headerHeight + 82 * scale;
        for (int i = 0; i < _lines.Count; i++)
        {
            MeasureContent.text = _lines[i].Text;
            float height = Mathf.Max(24 * scale, _bodyStyle.CalcHeight(MeasureContent, width));
            _lineHeights[i] = height;
            // Each line adds its own height plus the 22*scale gap, plus 30*scale when it has a
            // place heading, the same steps that Draw takes.
            _contentHeight += height + 22 * scale + (_lines[i].Place.Length == 0 ? 0 : 30 * scale);
        }

        if (_lines.Count == 0)
        {
            _contentHeight += 100 * scale;
        }
    }

    /// <summary>
    /// One rendered entry. Place is empty when the entry's biome is the same as the previous
    /// entry's.
    /// </summary>
    private sealed class ChronicleLine
    {
        internal readonly string Place;
        internal readonly string Text;

        internal ChronicleLine(string place, string text)
        {
            Place = place;
            Text = text;
        }
    }
}
