/*
 * Supplies the journal's paper helpers: localization keys for the opening season and biome, the
 * parchment and tape textures, and a vertical scroll model. JournalPaper decodes each texture from
 * an embedded resource on first access and caches the result, failure included. A JournalScroll
 * holds one offset. Its owner calls HandleInput each GUI event with the viewport, content height
 * and scale, then DrawBar with the same values, and shifts content by Offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PRIRONOR.Foundation.Public.Journal;
using UnityEngine;

namespace PRIRONOR.Journal.UI {
// Localization keys for the season and biome the journal is opened in.
internal static class JournalOpeningContextRules {
    internal static string SeasonKey(PRIRONOR.Foundation.Public.World.WorldSeason season) {
        switch (season) {
            case PRIRONOR.Foundation.Public.World.WorldSeason.Spring: return "journal_season_spring";
            case PRIRONOR.Foundation.Public.World.WorldSeason.Summer: return "journal_season_summer";
            case PRIRONOR.Foundation.Public.World.WorldSeason.Autumn: return "journal_season_autumn";
            case PRIRONOR.Foundation.Public.World.WorldSeason.Winter: return "journal_season_winter";
            default: return "journal_season_unknown";
        }
    }

    /// <summary>
    /// Case-sensitive exact match: null or any other spelling, such as "meadows", gives the unknown
    /// key.
    /// </summary>
    internal static string BiomeKey(string biomeName) {
        switch (biomeName) {
            case "Meadows": return "journal_biome_meadows";
            case "BlackForest": return "journal_biome_black_forest";
            case "Swamp": return "journal_biome_swamp";
            case "Mountain": return "journal_biome_mountain";
            case "Plains": return "journal_biome_plains";
            case "Ocean": return "journal_biome_ocean";
            case "Mistlands": return "journal_biome_mistlands";
            case "AshLands": return "journal_biome_ashlands";
            case "DeepNorth": return "journal_biome_deep_north";
            default: return "journal_biome_unknown";
        }
    }
}

internal static class JournalPaper {
    private static Texture2D _sheet;
    private static Texture2D _tape;
    private static bool _sheetTried;
    private static bool _tapeTried;

    public static Texture2D Sheet { get { return Load(ref _sheet, ref _sheetTried, "notebook-parchment.png"); } }
    public static Texture2D Tape { get { return Load(ref _tape, ref _tapeTried, "notebook-linen-tape.png"); } }

    /// <summary>
    /// The flag is set before the attempt, so a missing resource or bad image is tried once and
    /// later reads return the cached null. The ref parameters write through to the static fields.
    /// </summary>
    private static Texture2D Load(ref Texture2D texture, ref bool attempted, string name) {
        if (attempted) return texture;
        attempted = true;
        try {
            using (var input = ModuleResources.Open(typeof(JournalPaper).Assembly, "Diario/" + name)) {
                if (input == null) return null;
                using (var memory = new MemoryStream()) {
                    input.CopyTo(memory);
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                        hideFlags = HideFlags.HideAndDontSave };
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    // A failed decode destroys the half-filled texture and leaves the paper
                    // untextured instead of drawing garbage.
                    if (!(bool)Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                            .GetMethod("LoadImage",
                            new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                            .Invoke(null, new object[] { texture, memory.ToArray(), true })) {
                        UnityEngine.Object.Destroy(texture);
                        texture = null;
                    }
                }
            }
        } catch (Exception e) {
            if (texture != null) UnityEngine.Object.Destroy(texture);
            texture = null;
            UnityEngine.Debug.LogWarning("MT.Journal: paper unavailable: " + name + ": " + e.Message);
        }
        return texture;
    }
}

// Paper scroll: wheel over the area, optional page keys and a draggable bar, clamped to the content.
internal sealed class JournalScroll {
    public float Offset { get; private set; }
    public const float BarWidth = 12f;
    private static readonly Color Track = new Color(0.28f, 0.16f, 0.07f, 0.16f);
    private static readonly Color Thumb = new Color(0.55f, 0.12f, 0.08f, 0.85f);
    private bool _dragging;
    /// <summary>
    /// Distance from the thumb's top to the grab point, so dragging does not make the thumb jump.
    /// </summary>
    private float _grip;

    public void Reset() { Offset = 0f; _dragging = false; }

    public void HandleInput(Rect area, float contentHeight, float s, bool keyboard) {
        Event e = Event.current;
        float max = Mathf.Max(0f, contentHeight - area.height);
        if (max <= 0f) { Offset = 0f; _dragging = false; return; }
        if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition)) {
            // Each wheel unit moves 36 scaled pixels. Page keys, taken only when keyboard is true,
            // move 85% of the viewport.
            Offset += e.delta.y * 36f * s; e.Use();
        } else if (keyboard && e.type == EventType.KeyDown) {
            switch (e.keyCode) {
                case KeyCode.PageUp: Offset -= area.height * 0.85f; e.Use(); break;
                case KeyCode.PageDown: Offset += area.height * 0.85f; e.Use(); break;
                case KeyCode.Home: Offset = 0f; e.Use(); break;
                case KeyCode.End: Offset = max; e.Use(); break;
            }
        }
        Rect track = TrackRect(area, s);
        float grip = ThumbHeight(area, contentHeight, s);
        // With a 400-pixel area, 1000 of content and s = 1, max is 600 and the thumb is 160 tall.
        // Offset 300 then puts its top (400 − 160) × 0.5 = 120 below the track top.
        float thumbY = track.y + (area.height - grip) * (Offset / max);
        // A press on the thumb keeps the grab point. A press elsewhere on the track uses half the
        // thumb, so the thumb centres on the cursor.
        if (e.type == EventType.MouseDown && e.button == 0 && track.Contains(e.mousePosition)) {
            _dragging = true;
            _grip = e.mousePosition.y >= thumbY && e.mousePosition.y <= thumbY + grip
                ? e.mousePosition.y - thumbY : grip * 0.5f;
        }
        if (_dragging && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)) {
            // Inverts the thumb mapping. Max(1, …) keeps the divisor positive when the thumb fills
            // the track.
            Offset = Mathf.Clamp01((e.mousePosition.y - track.y - _grip) /
                Mathf.Max(1f, area.height - grip)) * max;
            e.Use();
        }
        // rawType still reports a release that another control has already used, so the drag ends
        // there too.
        if (e.rawType == EventType.MouseUp) _dragging = false;
        // Covers wheel and page keys, and a content or viewport height that changed since the last
        // call.
        Offset = Mathf.Clamp(Offset, 0f, max);
    }

    public void DrawBar(Rect area, float contentHeight, float s) {
        // Requiring overflowing content also keeps max above zero for the division below.
        if (Event.current.type != EventType.Repaint || contentHeight <= area.height) return;
        Rect track = TrackRect(area, s);
        float max = contentHeight - area.height;
        float grip = ThumbHeight(area, contentHeight, s);
        float thumbY = track.y + (area.height - grip) * (Offset / max);
        JournalContextImpl.DrawRect(new Rect(track.center.x - s, track.y, 2f * s, track.height), Track);
        JournalContextImpl.DrawRect(new Rect(track.x + 2f * s, thumbY, 8f * s, grip), Thumb);
    }

    private static Rect TrackRect(Rect area, float s) {
        return new Rect(area.xMax - BarWidth * s, area.y, BarWidth * s, area.height);
    }

    /// <summary>
    /// Height is area² / content, kept between 36 scaled pixels and the area: 400 over 1000 gives
    /// 160, while 400 over 10000 gives 16, which is raised to 36.
    /// </summary>
    private static float ThumbHeight(Rect area, float contentHeight, float s) {
        return Mathf.Clamp(area.height * area.height / Mathf.Max(area.height, contentHeight),
            36f * s, area.height);
    }
}
}
