/*
 * Shows a read-only list of up to four of the local player's living, following companions, with
 * name, title and health bar. Update rebuilds cached rows from PartyRoster.Loaded every half
 * second, and OnGUI only reads that cache. OnGUI draws on Repaint events alone and skips whenever
 * Hidden reports that something else owns the screen. The Visible setting gates the rebuild, so
 * turning it off empties the panel at the next tick.
 */
using System;
using BepInEx.Configuration;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Shared.UI;
using Paper = PRIRONOR.Shared.UI.ParchmentUi;
using Skin = PRIRONOR.Shared.UI.ParchmentPalette;
using UnityEngine;

namespace PRIRONOR.Companions.UI;

/// <summary>
/// A non-interactive top-left ledger of the local player's following companions: a wood-rimmed
/// slip with one sheet row per companion (name, title and health bar), refreshed at a fixed
/// cadence. Drawn only on repaint, so clicks stay with the world.
/// </summary>
internal sealed class PartyPanel : MonoBehaviour
{
    /// <summary>
    /// A null or false entry leaves the panel empty.
    /// </summary>
    internal static ConfigEntry<bool> Visible;

    private const float Refresh = 0.5f;

    /// <summary>
    /// Parallel arrays indexed by row. Only the first _count entries are current.
    /// </summary>
    private readonly CompanionNpc[] _rows = new CompanionNpc[4];
    private readonly string[] _names = new string[4];
    private readonly string[] _titles = new string[4];
    private int _count;
    /// <summary>
    /// -1 makes sure the first update builds the header text.
    /// </summary>
    private int _used = -1;
    private string _header;
    private float _next;

    private void Update()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }
        _next = Time.unscaledTime + Refresh;
        // The count is reset before the visibility checks, so a hidden setting or a missing player
        // clears the panel.
        _count = 0;
        var player = Player.m_localPlayer;
        if (player == null || Visible == null || !Visible.Value)
        {
            return;
        }
        var id = player.GetPlayerID();
        var loaded = PartyRoster.Instance.Loaded;
        for (var i = 0; i < loaded.Count && _count < _rows.Length; i++)
        {
            var c = loaded[i];
            if (c == null || c.Body == null || c.Body.IsDead() || !c.Following || c.LeaderId != id)
            {
                continue;
            }
            _rows[_count] = c;
            _names[_count] = c.Body.GetHoverName();
            _titles[_count] = CompanionText.Title(c);
            _count++;
        }
        // The header count comes from PartyRoster.Count and can differ from the rows drawn, since
        // dead, unloaded or non-following companions get no row.
        var used = PartyRoster.Instance.Count(player);
        if (used != _used)
        {
            _header = Tr.Get("party_title", used, 4);
        }
        _used = used;
    }

    /// <summary>
    /// Some other window, the focus service or the loading screen owns the screen.
    /// </summary>
    private static bool Hidden()
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return true;
        }
        if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
            || global::Hud.IsUserHidden() || player.IsTeleporting() || player.IsSleeping() || player.InBed())
        {
            return true;
        }
        // && binds tighter than ||: a focus service that holds focus, or a loading screen more
        // than 0.01 visible, hides the panel.
        return MTFoundationPlugin.TryGetFocus(out var focus) && focus.HasFocus
            || global::Hud.instance != null && global::Hud.instance.m_loadingScreen != null && global::Hud.instance.m_loadingScreen.alpha > 0.01f;
    }

    private void OnGUI()
    {
        // Manual rects only, so the layout pass is skipped.
        useGUILayout = false;
        // Drawing only on Repaint means no input event is handled, so clicks pass through to the
        // world.
        if (_count == 0 || Event.current.type != EventType.Repaint || Hidden())
        {
            return;
        }
        // At 1080 pixels the scale is 1 / 1.5 * 1.1, about 0.73. Heights below 540 pixels clamp
        // the base to 0.5, giving about 0.37.
        var s = Mathf.Max(0.5f, Screen.height / 1080f) / 1.5f * 1.1f;
        var margin = Paper.Px(8f, s);
        var width = Paper.Px(210f, s);
        var row_height = Paper.Px(46f, s);
        var gap = Paper.Px(5f, s);
        var title = Paper.Px(20f, s);
        // Height fits exactly the cached rows. Two rows give margins 2 * 8 plus title 20 plus 2 *
        // (46 + 5) minus the last gap of 5, in design units.
        var compact_height = margin * 2f + title + _count * (row_height + gap) - gap;
        // The panel sits 16 pixels from the left and 32% of the way down the screen.
        var ledger = new Rect(16f, Screen.height * 0.32f, width, compact_height);
        Paper.Box(ledger, Skin.Wood, Skin.WoodBorder, Paper.Line(s), Paper.Px(4f, s));
        Paper.Write(new(ledger.x + margin, ledger.y + margin, width - margin * 2f, Paper.Px(14f, s)), _header, TextStyle.Wood, s);
        var y = ledger.y + margin + title;
        for (var i = 0; i < _count; i++)
        {
            var companion = _rows[i];
            // A companion destroyed since the last update keeps its slot as empty space, so the
            // rows below do not shift until the next rebuild.
            if (companion == null || companion.Body == null)
            {
                y += row_height + gap;
                continue;
            }
            var r = new Rect(ledger.x + margin, y, width - margin * 2f, row_height);
            Paper.Fill(r, Skin.Sheet);

            var left = r.x + Paper.Px(7f, s);
            var inner = r.width - Paper.Px(14f, s);
            var name_y = r.y + Paper.Px(4f, s);
            Paper.Write(new(left, name_y, inner, Paper.Px(14f, s)), _names[i], TextStyle.Sheet, s);
            Paper.Write(new(left, name_y + Paper.Px(14f, s), inner, Paper.Px(13f, s)), _titles[i], TextStyle.Soft, s);
            var fill = Mathf.Clamp01(companion.Body.GetHealthPercentage());
            var bar = new Rect(left, r.yMax - Paper.Px(9f, s), inner, Paper.Px(5f, s));
            Paper.Fill(bar, Skin.List);
            // The bar is green above half health, amber above a quarter and red otherwise. Exactly
            // 0.5 is amber.
            Paper.Fill(new(bar.x, bar.y, bar.width * fill, bar.height),
                fill > 0.5f ? new(0.36f, 0.55f, 0.25f) : fill > 0.25f ? new(0.78f, 0.6f, 0.2f) : new(0.70f, 0.22f, 0.16f));
            y += row_height + gap;
        }
    }
}
