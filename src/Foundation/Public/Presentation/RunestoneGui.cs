using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>
/// One visual language for every mod's stone surfaces: wide and tall plates for
/// dialogs and pages, a row plate for list rows and search fields, and a key plate
/// for buttons. Without artwork (flat mode) the surfaces fall back to framed slate.
///
/// Every method wraps the right IMGUI calls for its own width; callers position rects
/// and never open-code a texture's placement. Draw from OnGUI.
/// </summary>
public sealed class RunestoneGui
{
    public readonly bool Flat;
    public readonly Texture2D? Wide;
    public readonly Texture2D? Tall;
    public readonly Texture2D? Plate;
    public readonly Texture2D? Key;

    private static readonly Color Slate = new(0.12f, 0.13f, 0.14f, 0.97f);
    private static readonly Color SlateList = new(0.08f, 0.09f, 0.10f, 0.95f);
    private static readonly Color SlateRow = new(0.17f, 0.19f, 0.20f);
    private static readonly Color SlateButton = new(0.20f, 0.23f, 0.25f);
    private static readonly Color Frame = new(0.36f, 0.48f, 0.54f);

    public static readonly Color Cream = new(0.93f, 0.93f, 0.88f);
    public static readonly Color Muted = new(0.77f, 0.81f, 0.81f);
    public static readonly Color Rune = new(0.68f, 0.86f, 0.96f);
    public static readonly Color Error = new(1.00f, 0.72f, 0.58f);

    public readonly GUIStyle Heading;
    public readonly GUIStyle Body;
    public readonly GUIStyle Strong;
    public readonly GUIStyle Small;
    public readonly GUIStyle ButtonStyle;
    public readonly GUIStyle SearchStyle;

    private readonly GUIStyle _buttonText;

    public RunestoneGui(bool flat = false)
    {
        Flat = flat;
        if (!flat)
        {
            // In flat mode no textures are loaded, so every surface uses its slate fallback.
            Wide = IconService.GetIcon("UI/rune_stone_wide.png");
            Tall = IconService.GetIcon("UI/rune_stone_tall.png");
            Plate = IconService.GetIcon("UI/rune_stone_row.png");
            Key = IconService.GetIcon("UI/rune_stone_button.png");
        }

        Heading = Text(30, Rune, bold: true);
        Body = Text(22, Cream, bold: false);
        Strong = Text(24, Cream, bold: true);
        Small = Text(18, Muted, bold: false);
        ButtonStyle = Text(23, Cream, bold: true);
        ButtonStyle.alignment = TextAnchor.MiddleCenter;
        _buttonText = Text(23, Cream, bold: true);
        _buttonText.alignment = TextAnchor.MiddleCenter;

        SearchStyle = Text(22, Cream, bold: false);
        SearchStyle.alignment = TextAnchor.MiddleLeft;
        SearchStyle.padding = new RectOffset(16, 16, 6, 6);
        SearchStyle.border = new RectOffset(16, 16, 12, 12);
        // A null Plate leaves the search field with no background.
        SearchStyle.normal.background = Plate;
        SearchStyle.hover.background = Plate;
        SearchStyle.focused.background = Plate;
        SearchStyle.focused.textColor = Color.white;

        // Resolve the Norse face now; callers may refresh again later in case the
        // game's fonts were not loaded yet.
        RefreshFont();
    }

    /// <summary>
    /// Re-points the text styles at the game's Norse face. Cheap while resolved;
    /// call before drawing so a font that loaded later is picked up.
    /// </summary>
    public void RefreshFont()
    {
        var norse = MtFonts.Text();
        // A null font, before the game's fonts load, leaves GUIStyle on its default face until a
        // later refresh.
        Heading.font = Body.font = Strong.font = Small.font = ButtonStyle.font
            = _buttonText.font = SearchStyle.font = norse;
    }

    private static GUIStyle Text(int size, Color color, bool bold)
    {
        var style = new GUIStyle
        {
            fontSize = size,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            wordWrap = true,
            richText = false,
            // Long localized names (the fixed-height form columns) must cut off
            // inside their cell instead of overprinting the neighboring column.
            clipping = TextClipping.Clip,
            alignment = TextAnchor.MiddleLeft,
        };

        style.normal.textColor = color;
        return style;
    }

    /// <summary>
    /// Surface artwork for a rectangle: the wide plate for dialogs, or the tall plate
    /// on form pages and editor windows. Without artwork this draws framed slate in
    /// flat mode and a plain fill otherwise.
    /// </summary>
    public void Surface(Rect rect, bool tall)
    {
        // Layout and input passes draw nothing; drawing only happens during Repaint.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        var texture = tall ? Tall : Wide;
        if (texture != null)
        {
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
            return;
        }

        if (Flat)
        {
            Framed(rect, Slate, 3f);
        }
        else
        {
            Fill(rect, new Color(0.13f, 0.14f, 0.14f, 0.98f));
        }
    }

    /// <summary>
    /// One row plate: list rows and similar strips, with a hover or selection tint
    /// and a selection bar drawn at the left edge of a selected row.
    /// </summary>
    public void Row(Rect rect, bool selected, bool hover = false)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (Plate != null)
        {
            GUI.DrawTexture(rect, Plate, ScaleMode.StretchToFill, true);
        }
        else if (Flat)
        {
            Framed(rect, SlateRow, 1f);
        }
        else
        {
            Fill(rect, new Color(0.19f, 0.20f, 0.19f));
        }

        if (selected || hover)
        {
            // Selection tints at 0.14 alpha and hover at 0.06, so a selected row stays distinct
            // under the mouse.
            Fill(rect, new Color(0.48f, 0.76f, 0.88f, selected ? 0.14f : 0.06f));
        }

        if (selected)
        {
            Fill(new Rect(rect.x + 3f, rect.y + 8f, 4f, rect.height - 16f), Rune);
        }
    }

    /// <summary>
    /// Draws one button with filled or restrained label colors, a hover tint, and a
    /// disabled tint, then hit-tests it through GUI.Button so GUI.enabled governs the
    /// press. The label is drawn before the hit test.
    /// </summary>
    public bool Button(Rect rect, string text, bool primary = false, bool enabled = true)
    {
        var wasEnabled = GUI.enabled;
        // The caller's GUI.enabled is combined with this button's flag and restored before
        // returning.
        GUI.enabled = wasEnabled && enabled;

        if (Event.current.type == EventType.Repaint)
        {
            var tint = GUI.color;
            var hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
            GUI.color = tint * (GUI.enabled
                ? (hover ? new Color(0.88f, 0.97f, 1.00f) : Color.white)
                : new Color(0.65f, 0.66f, 0.64f));

            if (Key != null)
            {
                GUI.DrawTexture(rect, Key, ScaleMode.StretchToFill, true);
            }
            else if (Flat)
            {
                Framed(rect, SlateButton, primary ? 2f : 1f);
            }
            else
            {
                Fill(rect, new Color(0.23f, 0.25f, 0.24f));
            }

            GUI.color = tint;
            _buttonText.normal.textColor = enabled ? (primary ? Rune : Cream) : Muted;

            // The label is drawn with GUI.enabled forced on, so Unity's disabled dimming does not
            // stack on the Muted colour.
            GUI.enabled = true;
            Label(rect, text, _buttonText);
            GUI.enabled = wasEnabled && enabled;
        }

        // The style has no background, so this only tests for a click; the visuals are drawn
        // above.
        var pressed = GUI.Button(rect, GUIContent.none, ButtonStyle);

        GUI.enabled = wasEnabled;
        return pressed;
    }

    public void Inset(Rect rect)
    {
        if (Flat)
        {
            Framed(rect, SlateList, 1f);
        }
    }

    private static void Framed(Rect rect, Color fill, float border)
    {
        Fill(rect, Frame);
        // The frame is filled whole and the fill is drawn inset by the border, e.g. 3px borders on
        // a 100px rect leave a 94px fill.
        Fill(new Rect(rect.x + border, rect.y + border,
            rect.width - 2f * border, rect.height - 2f * border), fill);
    }

    public void Divider(Rect rect)
    {
        Fill(rect, new Color(0.61f, 0.70f, 0.73f, 0.35f));
    }

    /// <summary>
    /// Text with a one-pixel drop shadow: the rune surfaces set no background, so light
    /// faces washed out against the slate. The shadow keeps GUI.color's alpha, so this
    /// still dims with HUD opacity.
    /// </summary>
    public static void Label(Rect rect, string text, GUIStyle style)
    {
        if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text))
        {
            return;
        }

        var tint = GUI.color;
        // The shadow is offset by one pixel and keeps the caller's alpha, so faded HUD text fades
        // its shadow too.
        GUI.color = new Color(0.05f, 0.06f, 0.07f, tint.a);
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
        GUI.color = tint;
        GUI.Label(rect, text, style);
    }

    private static void Fill(Rect rect, Color color)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        var tint = GUI.color;
        // The colour is multiplied by GUI.color, so outer tints and alpha also apply to fills.
        GUI.color = tint * color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = tint;
    }
}
