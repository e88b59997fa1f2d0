/*
 * Shows a modal parchment window for one bandit. A surrendered bandit gets a mercy prompt with
 * execute and spare buttons. A bandit that follows the given player gets a relationship page with
 * pride and loyalty rows and a freedom button. Open checks eligibility, lazily adds one shared
 * component to the guild plugin's game object, fills in bandit, player and message, then acquires
 * a focus token; OnGUI draws only while that token is active. Update re-checks the same conditions
 * each frame and closes the window, which clears bandit, player and token until the next Open.
 */
using PRIRONOR.Guild.Encounters;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI;

internal sealed class BanditMercyWindow : MonoBehaviour, IModWindow
{
    /// <summary>
    /// One component serves every Open call; OnDestroy clears this only when it points at the
    /// instance being destroyed.
    /// </summary>
    static BanditMercyWindow? _instance;
    GuildBandit? _bandit;
    Player? _player;
    IFocusToken? _focus;
    string _message = string.Empty;
    static Texture2D? _prideIcon;
    static Texture2D? _loyaltyIcon;
    /// <summary>
    /// -1 and null mark "never formatted", so the first RefreshTraits always builds both strings.
    /// </summary>
    int _shownPride = -1, _shownLoyalty = -1;
    string? _prideText, _loyaltyText;
    /// <summary>
    /// Rebuilds a trait string only when its score differs from the cached one, so the per-frame
    /// call from Update does not format new strings every frame. Surrendered bandits are skipped
    /// because their window shows no trait rows.
    /// </summary>
    void RefreshTraits()
    {
        if (_bandit == null || _bandit.IsSurrendered) return;
        var pride = _bandit.PrideScore;
        var loyalty = _bandit.LoyaltyScore;
        if (_shownPride != pride || _prideText == null)
        {
            _shownPride = pride;
            _prideText = Tr.Format("bandit_pride_value", pride);
        }
        if (_shownLoyalty != loyalty || _loyaltyText == null)
        {
            _shownLoyalty = loyalty;
            _loyaltyText = Tr.Format("bandit_loyalty_value", loyalty);
        }
    }
    /// <summary>
    /// Lays out a 28-pixel icon square with the text 8 pixels to its right, then advances y by 36
    /// scaled pixels, leaving an 8-pixel gap below each row. The texture is drawn only on Repaint,
    /// while the text is written on every event.
    /// </summary>
    static void DrawTrait(ref float y, Rect area, Texture2D? icon, string? text, float s)
    {
        var icon_size = ParchmentUi.Px(28f, s);
        if (icon != null && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(new Rect(area.x, y, icon_size, icon_size), icon, ScaleMode.ScaleToFit, true);
        ParchmentUi.Write(new Rect(area.x + icon_size + ParchmentUi.Px(8f, s), y, area.width - icon_size, icon_size), text, ParchmentText.Sheet, s, TextAnchor.MiddleLeft, false);
        y += ParchmentUi.Px(36f, s);
    }
    internal static bool Open(GuildBandit? bandit, Player player)
    {
        // A bandit that has not surrendered qualifies only as a follower whose owner id matches
        // this player. Opening also fails without a focus service or while something else already
        // holds focus.
        if (bandit == null || player == null ||
            (!bandit.IsSurrendered && (!bandit.IsFollower || bandit.FollowerOwnerId != player.GetPlayerID())) ||
            !MTFoundationPlugin.TryGetFocus(out var focus) ||
            focus.HasFocus) return false;
        if (_instance == null)
        {
            var host = MTGuildPlugin.Current;
            // Without the plugin host there is nothing to attach the component to, so Open fails
            // before creating anything.
            if (host == null) return false;
            _instance = host.gameObject.AddComponent<BanditMercyWindow>();
        }
        _instance._bandit = bandit;
        _instance._player = player;
        _instance._message = bandit.IsSurrendered
            ? Tr.GetRandom("bandit_surrender_plea")
            : Tr.Get("bandit_relationship_intro");
        // The icons are static and shared; a lookup that returned null is retried on the next
        // Open.
        if (_prideIcon == null) _prideIcon = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon("trait_pride");
        if (_loyaltyIcon == null) _loyaltyIcon = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon("trait_loyalty");
        _instance.RefreshTraits();
        // Focus is acquired last, after the fields are set. If the token is missing or inactive,
        // Open returns false and OnGUI draws nothing.
        _instance._focus = focus.Acquire(_instance);
        return _instance._focus != null && _instance._focus.IsActive;
    }
    /// <summary>
    /// Can be called repeatedly, because the token is disposed only when present and then set to
    /// null.
    /// </summary>
    public void Close(FocusCloseReason reason)
    {
        _bandit = null;
        _player = null;
        _focus?.Dispose();
        _focus = null;
    }
    void OnDisable() => Close(FocusCloseReason.PluginDisabled);
    void OnDestroy()
    {
        Close(FocusCloseReason.PluginDisabled);
        if (_instance == this) _instance = null;
    }
    void Update()
    {
        RefreshTraits();
        if (_bandit == null) return;
        // 36 is a squared distance, so the window closes once player and bandit are more than 6
        // units apart.
        if (_player == null || _player.IsDead() ||
            (!_bandit.IsSurrendered && (!_bandit.IsFollower || _bandit.FollowerOwnerId != _player.GetPlayerID())) ||
            (_player.transform.position - _bandit.transform.position).sqrMagnitude > 36f)
            Close(FocusCloseReason.UserDismissed);
    }
    void OnGUI()
    {
        if (_bandit == null || _focus == null || !_focus.IsActive) return;
        // When the escape handler consumes the event, nothing more is drawn this pass.
        if (MTFoundationPlugin.HandleWindowEscapeEvent()) return;
        var depth = GUI.depth;
        try
        {
            // The depth is restored in the finally block, so the early returns below cannot leave
            // it changed.
            GUI.depth = -80;
            var width = ParchmentUi.Px(460f, 1f);
            // The relationship page is 80 pixels taller to fit the two trait rows.
            var height = ParchmentUi.Px(_bandit.IsSurrendered ? 230f : 310f, 1f);
            var scale = ParchmentUi.Scale(width, height);
            var page = ParchmentUi.Window(ParchmentUi.Centered(width, height, scale), scale);
            var y = page.y + ParchmentUi.Header(page, scale, null, _bandit.GetHoverName(), Tr.Get(_bandit.IsSurrendered ? "bandit_mercy_free" : "bandit_relationship_title"));
            ParchmentUi.Paragraph(ref y, page, _message, ParchmentText.Sheet, scale);
            if (!_bandit.IsSurrendered)
            {
                DrawTrait(ref y, page, _prideIcon, _prideText, scale);
                DrawTrait(ref y, page, _loyaltyIcon, _loyaltyText, scale);
            }
            // ButtonRight moves this edge leftward, so buttons line up from the right in call
            // order.
            var right = page.xMax;
            if (!_bandit.IsSurrendered)
            {
                if (ParchmentUi.ButtonRight(ref right, page.yMax - ParchmentUi.Px(26f, scale), Tr.Get("bandit_freedom_option"), scale))
                {
                    _bandit.OfferFreedom(_player);
                    Close(FocusCloseReason.UserDismissed);
                }
                // A follower page has only the freedom button; the surrender buttons below are
                // never drawn for it.
                return;
            }
            if (ParchmentUi.ButtonRight(ref right, page.yMax - ParchmentUi.Px(26f, scale), Tr.Get("bandit_mercy_execute"), scale))
            {
                _bandit.ExecuteSurrendered(_player);
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            // Spare returns a reply: an empty one closes the window, and any other text replaces
            // the message while the window stays open.
            if (ParchmentUi.ButtonRight(ref right, page.yMax - ParchmentUi.Px(26f, scale), Tr.Get("bandit_mercy_spare"), scale))
            {
                _message = _bandit.Spare(_player);
                if (string.IsNullOrEmpty(_message)) Close(FocusCloseReason.UserDismissed);
            }
        }
        finally { GUI.depth = depth; }
    }
}
