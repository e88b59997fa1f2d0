/*
 * Shows a queued rank-up notice: an optional icon above a gold rank line and a cream subject line,
 * faded by the alpha that RankUpNoticeRules reports. While enabled, its Enqueue is installed as
 * the public RankUpNotice sink, and callers elsewhere feed it through that delegate. Update
 * advances the queue on unscaled time and copies the current entry into the cached icon and
 * GUIContent objects; OnGUI only draws that cached state. Both steps are skipped while the HUD is
 * hidden or the player is dead, so the queue does not advance then.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Presentation;

internal sealed class RankUpNoticeView : MonoBehaviour
{
    /// <summary>
    /// Holds the queue and timing; the view reads an entry only after Advance returns true.
    /// </summary>
    private readonly RankUpNoticeRules _rules = new RankUpNoticeRules();
    /// <summary>
    /// Reused every frame so OnGUI allocates no content; the texts change only in Update.
    /// </summary>
    private readonly GUIContent _rank = new GUIContent();
    private readonly GUIContent _subject = new GUIContent();
    private static readonly Color Gold = new Color(1f, 0.82f, 0.38f);
    private static readonly Color Cream = new Color(0.96f, 0.92f, 0.82f);
    private static readonly Color Shadow = new Color(0f, 0f, 0f, 0.85f);
    private static readonly Color Glow = new Color(0f, 0f, 0f, 0.35f);
    /// <summary>
    /// Built lazily by EnsureStyles and rebuilt only when _font or _styleSize change.
    /// </summary>
    private GUIStyle _rankStyle, _subjectStyle;
    private Font _font;
    private int _styleSize;
    private Texture2D _icon;

    private void OnEnable() => Public.Presentation.RankUpNotice.Sink =
        new Action<string, string, string>(Enqueue);

    private void OnDisable()
    {
        // Delegates made from the same method and target compare equal, so the sink is cleared
        // only if it still points at this instance, and a sink installed by another object is left
        // alone.
        if (Public.Presentation.RankUpNotice.Sink ==
            new Action<string, string, string>(Enqueue))
            Public.Presentation.RankUpNotice.Sink = null;
        _rules.Clear();
        _icon = null;
    }

    private void Enqueue(string iconId, string rankName, string subject)
    {
        // Notices that arrive with no local player are dropped, not held for later.
        if (Player.m_localPlayer == null) return;
        _rules.Enqueue(iconId, rankName, subject);
    }

    private void Update()
    {
        if (!HudVisible()) return;
        // Unscaled time keeps the notice at its pace when the game's time scale changes.
        if (!_rules.Advance(Time.unscaledDeltaTime)) return;
        var e = _rules.Current;
        // An empty icon id clears the icon, so OnGUI lays out the text alone.
        _icon = string.IsNullOrEmpty(e.IconId) ? null : Public.Icons.IconService.GetIcon(e.IconId);
        _rank.text = e.RankName;
        _subject.text = e.Subject;
    }

    private static bool HudVisible()
    {
        var p = Player.m_localPlayer;
        return p != null && !p.IsDead() && global::Hud.instance != null && global::Hud.instance.IsVisible()
            && !global::Hud.IsUserHidden();
    }

    private void OnGUI()
    {
        useGUILayout = false;
        // Drawing only on Repaint avoids drawing once per layout or input event.
        if (Event.current.type != EventType.Repaint) return;
        if (!_rules.HasCurrent || !HudVisible()) return;
        float a = _rules.Alpha();
        if (a <= 0f) return;

        // Scale follows screen height against 1080 rows: 1440 rows gives 1.33, and 720 gives 0.67,
        // which clamps to 0.7.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
        EnsureStyles(s);
        // At scale 1 the icon is 112 pixels square and centred, with its top at 16 percent of
        // screen height.
        float iconSize = _icon != null ? 112f * s : 0f;
        float rankH = 46f * s, subjectH = 30f * s;
        float width = 720f * s;
        float startY = Screen.height * 0.16f;
        float x = (Screen.width - width) / 2f;
        Color saved = GUI.color;
        if (_icon != null)
        {
            var r = new Rect((Screen.width - iconSize) / 2f, startY, iconSize, iconSize);
            GUI.color = new Color(Glow.r, Glow.g, Glow.b, Glow.a * a);
            // The glow copy sits 3 by 4 scaled pixels down and right, at the glow alpha times the
            // fade.
            GUI.DrawTexture(new Rect(r.x + 3 * s, r.y + 4 * s, iconSize, iconSize), _icon,
                ScaleMode.ScaleToFit);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(r, _icon, ScaleMode.ScaleToFit);
            // Text moves below the icon plus a 6-pixel scaled gap; without an icon, the text
            // starts where the icon's top would be.
            startY += iconSize + 6 * s;
        }
        DrawText(new Rect(x, startY, width, rankH), _rank, _rankStyle, Gold, a, s);
        // The subject line is drawn only when it has text, directly under the 46-pixel rank line.
        if (!string.IsNullOrEmpty(_subject.text))
            DrawText(new Rect(x, startY + rankH, width, subjectH), _subject, _subjectStyle,
                Cream, a, s);
        // Restores GUI.color so other OnGUI code is not tinted by the fade.
        GUI.color = saved;
    }

    private static void DrawText(Rect rect, GUIContent content, GUIStyle style, Color color,
        float alpha, float scale)
    {
        // Dark offset copy + coloured fill, each at the notice's alpha.
        var offset = Mathf.Max(1f, 2f * scale);
        GUI.color = new Color(Shadow.r, Shadow.g, Shadow.b, Shadow.a * alpha);
        GUI.Label(new Rect(rect.x + offset, rect.y + offset, rect.width, rect.height), content, style);
        GUI.color = new Color(color.r, color.g, color.b, alpha);
        GUI.Label(rect, content, style);
    }

    private void EnsureStyles(float scale)
    {
        var font = Public.Presentation.MtFonts.Text();
        int size = Mathf.RoundToInt(36f * scale);
        // Example: at scale 1 the rank text is 36 points and the subject 22; moving from 1080 to
        // 1440 rows gives 48 and 29 and triggers a rebuild.
        if (_rankStyle != null && _font == font && _styleSize == size) return;
        _font = font;
        _styleSize = size;

        _rankStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = size,
            fontStyle = FontStyle.Bold,
            wordWrap = false,
            clipping = TextClipping.Overflow,
        };
        // Copying the rank style carries over the centring, no wrapping and overflow clipping.
        _subjectStyle = new GUIStyle(_rankStyle)
        {
            fontSize = Mathf.RoundToInt(22f * scale),
            fontStyle = FontStyle.Normal,
        };
        // A null font leaves the label skin's font in place.
        if (font != null)
        {
            _rankStyle.font = font;
            _subjectStyle.font = font;
        }
        // White text lets GUI.color set the final colour and alpha in DrawText.
        _rankStyle.normal.textColor = Color.white;
        _subjectStyle.normal.textColor = Color.white;
    }
}
