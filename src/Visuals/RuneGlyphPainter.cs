/*
 * Draws single rune characters at world positions as screen-space labels with a darkened rim.
 * Begin must succeed in the same GUI event before Draw, because it creates the shared styles and
 * saves GUI.color; End restores that color afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PRIRONOR.Visuals;

using JetBrains.Annotations;
using UnityEngine;

/// <summary>Rune glyph rendering in screen space.</summary>
internal static class RuneGlyphPainter
{
    internal const float MaxRenderDistance = 32f;
    private const float RimDarken = 0.6f, RimAlpha = 0.55f, RimOffset = 2f;
    private const float Box = 60f;
    private static GUIStyle _style, _rim;
    private static Color _saved;

    [NotNull] private static readonly AccessTools.FieldRef<GameCamera, Camera>
        CameraField =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

    [NotNull]
    private static readonly Dictionary<char, GUIContent> Glyphs = new();

    internal static GUIContent Glyph(char letter)
    {
        if (!Glyphs.TryGetValue(letter, out var content))
        {
            content = new GUIContent(letter.ToString());
            Glyphs[letter] = content;
        }

        return content;
    }

    /// <summary>
    /// Succeeds only in a repaint event, with a game camera and a visible HUD that is not showing
    /// piece selection. The camera comes from GameCamera's private m_camera field, or from
    /// Camera.main if that field is null.
    /// </summary>
    internal static bool Begin(out Camera camera)
    {
        camera = null;
        if (Event.current.type != EventType.Repaint || GameCamera.instance == null)
            return false;
        if (global::Hud.IsPieceSelectionVisible() ||
            (global::Hud.instance != null && !global::Hud.instance.IsVisible()))
            return false;
        camera = CameraField(GameCamera.instance);
        if (camera == null) camera = Camera.main;
        if (camera == null) return false;
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Normal,
                font = MagicFonts.Norse()
            };
            _rim = new GUIStyle(_style);
        }

        _saved = GUI.color;
        return true;
    }

    internal static void End()
    {
        GUI.color = _saved;
    }

    internal static bool InRange(Camera camera, Vector3 caster)
    {
        return (camera.transform.position - caster).sqrMagnitude <=
               MaxRenderDistance * MaxRenderDistance;
    }

    internal static void Draw(Camera camera, Vector3 world, GUIContent glyph, Color color, float alpha, float size)
    {
        var v = camera.WorldToViewportPoint(world);
        // Skips points behind the camera or very near it, and anything more than 5% outside the
        // viewport.
        if (v.z <= 0.2f || v.x < -0.05f || v.x > 1.05f || v.y < -0.05f || v.y > 1.05f)
            return;
        var dist = Mathf.Clamp(6f / v.z, 0.5f, 1.6f);
        // Size grows as the point gets closer and is kept even, between 8 and 28. For example,
        // depth 3 and size 1 give dist 1.6 (clamped from 2); 12.8 rounds to 13, so the font is 26.
        var font = Mathf.Clamp(Mathf.RoundToInt(16f * dist * size * 0.5f) * 2, 8, 28);
        _style.fontSize = _rim.fontSize = font;
        // Centres a 60-pixel box on the point; viewport y runs upward and GUI y downward, hence 1
        // − y.
        float x = v.x * Screen.width - Box / 2f, y = (1f - v.y) * Screen.height - Box / 2f;
        _rim.normal.textColor = Color.Lerp(color, Color.black, RimDarken);
        GUI.color = new Color(1f, 1f, 1f, alpha * RimAlpha);
        // Four copies shifted 2 pixels left, right, up and down, tinted 60% toward black at 55% of
        // the alpha, form the outline before the glyph is drawn on top.
        GUI.Label(new Rect(x - RimOffset, y, Box, Box), glyph, _rim);
        GUI.Label(new Rect(x + RimOffset, y, Box, Box), glyph, _rim);
        GUI.Label(new Rect(x, y - RimOffset, Box, Box), glyph, _rim);
        GUI.Label(new Rect(x, y + RimOffset, Box, Box), glyph, _rim);
        _style.normal.textColor = color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.Label(new Rect(x, y, Box, Box), glyph, _style);
    }
}
