/*
 * Draws this frame's reticle bars from ReticleBarRules as stacked horizontal bars just below the
 * screen centre. Report stamps each call with Time.frameCount, so a bar appears only if some
 * caller reports it in the same frame that OnGUI repaints. It disappears in the first frame that
 * nobody reports it.
 */
using UnityEngine;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Foundation.Presentation;

// The model is ReticleBarRules; this is the parameterised, coordinate-free draw.
internal sealed class ReticleBarView : MonoBehaviour, IReticleBarService
{
    static readonly Color Backing = new Color(0f, 0f, 0f, 0.45f);

    readonly ReticleBarRules _rules = new ReticleBarRules();

    /// <summary>
    /// The colour's alpha is discarded; fills are drawn at a fixed 0.85 alpha.
    /// </summary>
    public void Report(int priority, float progress, Color color)
        => _rules.Report(Time.frameCount, priority, progress, color.r, color.g, color.b);

    void OnGUI()
    {
        useGUILayout = false;
        if (Event.current.type != EventType.Repaint) return;
        int count = _rules.Count(Time.frameCount);
        if (count == 0) return;
        var localPlayer = Player.m_localPlayer;
        // No bars are drawn for a missing or dead player or a hidden HUD.
        if (localPlayer == null || localPlayer.IsDead() || global::Hud.instance == null
            || !global::Hud.instance.IsVisible() || global::Hud.IsUserHidden())
            return;

        float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
        float width = 150f * scale;
        float height = 6f * scale;
        float gap = 4f * scale;
        Color saved = GUI.color;
        for (int i = 0; i < count; i++)
        {
            if (!_rules.TryGet(Time.frameCount, i, out var progress, out var r, out var g,
                    out var b))
                break;
            // At scale 1 the first bar starts 46 pixels below centre and each further bar sits 10
            // lower (6 high plus a gap of 4); every bar is 150 wide and centred.
            var bar = new Rect((Screen.width - width) / 2f,
                Screen.height / 2f + 46f * scale + i * (height + gap), width, height);
            GUI.color = Backing;
            // The backing reaches one unscaled pixel past each edge, forming an outline.
            GUI.DrawTexture(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f),
                Texture2D.whiteTexture);
            GUI.color = new Color(r, g, b, 0.85f);
            // Fill width follows the clamped progress, so 0.5 fills 75 of 150 pixels at scale 1.
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height),
                Texture2D.whiteTexture);
        }
        GUI.color = saved;
    }

    void OnDisable()
    {
        _rules.Clear();
    }
}
