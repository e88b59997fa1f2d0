/*
 * Switches the sprites of two GuiBar fill images between their originals and two alternate bar
 * sprites. The constructor captures the original sprites once. Apply picks mk_integrity when
 * showMk is set, otherwise touki_mastered when mastered is set. It falls back to the originals
 * when neither applies or the chosen sprite is null, and assigns a sprite only when it changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual;

internal sealed class NativeToukiBarAppearance
{
    private readonly Image _fast, _slow;
    private readonly Sprite _originalFast, _originalSlow, _mastered, _mkIntegrity;
    internal NativeToukiBarAppearance(GuiBar fast, GuiBar slow)
    {
        _fast = fast != null && fast.m_bar != null ? fast.m_bar.GetComponent<Image>() : null;
        _slow = slow != null && slow.m_bar != null ? slow.m_bar.GetComponent<Image>() : null;
        _originalFast = _fast != null ? _fast.sprite : null; _originalSlow = _slow != null ? _slow.sprite : null;
        _mastered = HudSprites.Bar("touki_mastered"); _mkIntegrity = HudSprites.Bar("mk_integrity");
    }

    internal void Apply(bool mastered, bool showMk)
    {
        Sprite fast = (showMk ? _mkIntegrity : mastered ? _mastered : null) ?? _originalFast, slow = (showMk ? _mkIntegrity : mastered ? _mastered : null) ?? _originalSlow;
        if (_fast != null && _fast.sprite != fast) _fast.sprite = fast;
        if (_slow != null && _slow.sprite != slow) _slow.sprite = slow;
    }
}
