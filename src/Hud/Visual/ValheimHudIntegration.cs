/*
 * Each LateUpdate builds or updates the mod's HUD pieces under the game's current Hud. A new Hud
 * instance first tears down everything made for the old one. A missing Hud or player, or ShowHud
 * off, hides everything once. Otherwise the native row renders, the game's bars are hidden or
 * restored by profile, and the root is scaled. The bars, mantle line, food column and dock are
 * then created on first need and refreshed from the player. Pieces that are switched off stay
 * built; only a new Hud or destruction removes them.
 */
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Armor;
using PRIRONOR.Foundation.Public.Resources;
using PRIRONOR.Hud.Kernel;
using PRIRONOR.Hud.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual;

/// <summary>
/// Drives the HUD each frame: the skill row and tōki bar on Valheim's own HUD, and, with
/// ReplaceValheim or FullHud, the own resource bars (and in the full profile the food column and
/// the equipment dock) in place of Valheim's. Everything it made is removed and Valheim's HUD is
/// restored when it is disabled or ShowHud is turned off.
/// </summary>
internal sealed class ValheimHudIntegration : MonoBehaviour
{
    /// <summary>
    /// This is the distance from the lower-left corner in root units, before the root's Scale
    /// applies.
    /// </summary>
    private const float Margin = 20f;
    /// <summary>
    /// Bar n, counting up from 0, sits at y = Margin + n × BarStep, with a 6-unit gap between bars.
    /// </summary>
    private const float BarStep = ResourceBarView.Height + 6f;
    private static readonly Color HealthColor = new Color(0.8f, 0.12f, 0.1f);
    private static readonly Color StaminaColor = new Color(1f, 0.8f, 0.15f);
    private static readonly Color ManaColor = new Color(0.3f, 0.45f, 1f);
    private static readonly Color ToukiColor = new Color(1f, 0.52f, 0.1f);
    private static readonly Color StoneFrame = new Color(0.55f, 0.55f, 0.52f, 1f);
    private static readonly Color BronzeFrame = new Color(0.8f, 0.52f, 0.22f, 1f);

    private readonly NativeValheimHudView _native = new NativeValheimHudView();
    private readonly VanillaHudHider _hider = new VanillaHudHider();
    private readonly HudTextFactory _texts = new HudTextFactory();
    private IActionRegistry _actions;
    private global::Hud _hud;
    private RectTransform _root;
    private RectTransform _dockRoot;
    private Image _frame;
    private Image _cornerLeft;
    private Image _cornerRight;
    private ResourceBarView _health;
    private ResourceBarView _stamina;
    private ResourceBarView _mana;
    private ResourceBarView _body;
    private FoodColumnView _food;
    private EquipmentDockView _dock;
    private TextMeshProUGUI _mantle;
    private RectTransform _status;
    /// <summary>
    /// The status list's own scale is captured once, so each frame multiplies from it instead of
    /// compounding. Hide puts it back.
    /// </summary>
    private Vector3 _statusScale;
    /// <summary>
    /// True while the HUD is showing. It lets Hide run once per hidden stretch instead of every
    /// frame.
    /// </summary>
    private bool _shown;

    private void LateUpdate()
    {
        // Nothing is built or restored when the game runs without graphics.
        if (GUIManager.IsHeadless()) return;
        var hud = global::Hud.instance;
        // A new Hud (another world) gets everything rebuilt; the old clones went with the old Hud.
        if (hud != _hud)
        {
            // Teardown runs while _hud still names the old Hud, so the old Hud's pieces are hidden
            // and restored before the switch.
            Teardown();
            _hud = hud;
        }
        var player = Player.m_localPlayer;
        if (hud == null || player == null || !MTHudPlugin.ShowHud.Value)
        {
            // Restored once, so Valheim's own labels are not rewritten every frame while hidden.
            if (_shown) Hide();
            return;
        }
        _shown = true;
        // The action registry is looked up each frame until one is found, then kept.
        if (_actions == null) MTFoundationPlugin.TryGetActions(out _actions);
        _native.Render(player, _actions);

        // The full profile includes the replaced bars; only it hides the hotkey bars too.
        var full = MTHudPlugin.FullHud.Value;
        var replace = full || MTHudPlugin.ReplaceValheim.Value;
        if (replace) _hider.Hide(hud, !full);
        else _hider.Restore();

        EnsureRoot(hud);
        var scale = MTHudPlugin.Scale.Value;
        // Z stays 1 so only the screen plane is scaled, growing from the root's lower-left pivot.
        _root.localScale = new Vector3(scale, scale, 1f);
        ScaleStatus(hud, MTHudPlugin.StatusScale.Value);
        SetCorners(MTHudPlugin.Corners.Value);

        // Outside the replacing profiles, bars are hidden only if they were ever built.
        if (replace) RenderBars(player);
        else if (_health != null) SetBarsVisible(false);

        if (full)
        {
            // The food column starts just above the four bars, at Margin + 4 × BarStep.
            if (_food == null) _food = new FoodColumnView(_root, new Vector2(Margin, Margin + 4f * BarStep));
            _food.Refresh(player);
            if (_dock == null) _dock = new EquipmentDockView(_dockRoot);
            var barScale = MTHudPlugin.BarScale.Value;
            // The dock root is a child of the root, so the dock's final size is Scale × BarScale.
            _dockRoot.localScale = new Vector3(barScale, barScale, 1f);
            _dock.SetVisible(true);
            _dock.Refresh(player, MTHudPlugin.SkillsWithAlt.Value);
        }
        else
        {
            // The food column and dock stay built when the full profile is off, ready for a switch
            // back.
            _food?.Refresh(null);
            _dock?.SetVisible(false);
        }
    }

    private void RenderBars(Player player)
    {
        // A null health bar means no bars exist yet or they were torn down. All four bars are
        // built together.
        if (_health == null)
        {
            // Built bottom-up from the lower-left corner: body bar, mana, stamina, health.
            _frame = Child("MT_BarFrame", null);
            var frameRect = _frame.rectTransform;
            frameRect.anchorMin = frameRect.anchorMax = frameRect.pivot = Vector2.zero;
            frameRect.anchoredPosition = new Vector2(Margin - 8f, Margin - 8f);
            // Four bars span 4 × BarStep - 6, that is four heights and three gaps. The frame adds
            // 8 units on each side, which is also why it starts at Margin - 8.
            frameRect.sizeDelta = new Vector2(ResourceBarView.Width + 16f, 4f * BarStep - 6f + 16f);
            _frame.type = Image.Type.Sliced;
            _body = new ResourceBarView(_root, new Vector2(Margin, Margin), "toki", ToukiColor, Tr.ToukiName, true);
            _mana = new ResourceBarView(_root, new Vector2(Margin, Margin + BarStep), "mana", ManaColor, Tr.ManaName, true);
            _stamina = new ResourceBarView(_root, new Vector2(Margin, Margin + 2f * BarStep), "estamina", StaminaColor, Tr.StaminaName, true);
            _health = new ResourceBarView(_root, new Vector2(Margin, Margin + 3f * BarStep), "vida", HealthColor, Tr.HealthName, true);
        }
        SetBarsVisible(true);
        SetFrame(MTHudPlugin.BarStyleV2.Value);
        _health.Set(player.GetHealth(), player.GetMaxHealth());
        _stamina.Set(player.GetStamina(), player.GetMaxStamina());
        // Mana shows only once the player has an Eitr pool, as Valheim's own bar does.
        var maxEitr = player.GetMaxEitr();
        // Mana is hidden, not set, when the maximum is 0, so no division by a zero maximum reaches
        // the bar.
        _mana.SetVisible(maxEitr > 0f);
        if (maxEitr > 0f) _mana.Set(player.GetEitr(), maxEitr);

        var touki = ToukiRegistry.Current;
        // This decides whether the body bar shows Mk integrity, tōki or nothing, and with what
        // values.
        var body = BodyBarSource.Read(touki, MkRegistry.Current);
        _body.SetVisible(body.Visible);
        if (body.Kind == BodyBarKind.MkIntegrity)
        {
            _body.SetName(Tr.MkIntegrityName);
            _body.SetAppearance("mk_integrity", Color.white);
            _body.Set(body.Value, body.Max);
        }
        else if (body.Kind == BodyBarKind.Touki)
        {
            _body.SetName(Tr.ToukiName);
            // For tōki, the value and look come from the tōki appearance instead of being set
            // here.
            ToukiHudAppearance.UpdateBar(touki, _body);
        }
        ShowMantle(body);
    }

    // The tōki mantle line sits just above the bars while the mantle is active.
    private void ShowMantle(BodyBarState body)
    {
        if (_mantle == null)
        {
            // The text is created only once the mantle first pulses and the text factory can start
            // from the Hud. Until then it is retried each frame.
            if (!body.Pulse || !_texts.TryInitialize(_hud.transform)) return;
            _mantle = _texts.Create("MT_ToukiMantle", _root);
            var rect = _mantle.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(Margin, Margin + 4f * BarStep + 48f);
            rect.sizeDelta = new Vector2(ResourceBarView.Width, 24f);
            _mantle.fontSize = 18f;
            _mantle.color = ToukiColor;
        }
        // Active state and text are changed only when they differ, so an unchanged frame touches
        // nothing.
        if (_mantle.gameObject.activeSelf != body.Pulse) _mantle.gameObject.SetActive(body.Pulse);
        if (body.Pulse)
        {
            // Only the exact "{0:0}" token is replaced, so other braces in a translation pass
            // through unchanged. A value of 37.6 shows as 38.
            var text = Tr.ToukiMantleFormat.Replace("{0:0}", Mathf.RoundToInt(body.Value).ToString(CultureInfo.InvariantCulture));
            if (_mantle.text != text) _mantle.text = text;
        }
    }

    /// <summary>
    /// Callers must make sure the bars exist, because every bar is used without a null check.
    /// </summary>
    private void SetBarsVisible(bool visible)
    {
        _health.SetVisible(visible);
        _stamina.SetVisible(visible);
        _mana.SetVisible(visible);
        _body.SetVisible(visible);
        if (!visible && _mantle != null) _mantle.gameObject.SetActive(false);
        // Hiding forces the frame off. Turning it back on is left to SetFrame, which follows the
        // chosen style.
        if (!visible) _frame.gameObject.SetActive(false);
    }

    // Simple draws no frame; Piedra and Bronce put the frame art, tinted, behind the bars.
    private void SetFrame(string style)
    {
        // Any style other than these two, including an unknown one, draws no frame.
        var framed = style == "Piedra" || style == "Bronce";
        if (_frame.gameObject.activeSelf != framed) _frame.gameObject.SetActive(framed);
        if (!framed) return;
        // The frame art is loaded once. A plain white sprite stands in when that art is absent.
        if (_frame.sprite == null) _frame.sprite = HudSprites.Bar("marco") ?? HudSprites.White;
        _frame.color = style == "Piedra" ? StoneFrame : BronzeFrame;
    }

    private void SetCorners(bool on)
    {
        // Both corners are created together, so a null left corner means neither exists.
        if (_cornerLeft == null)
        {
            _cornerLeft = Corner("MT_CornerLeft", HudSprites.Nordico("izquierda"), 0f);
            _cornerRight = Corner("MT_CornerRight", HudSprites.Nordico("derecha"), 1f);
        }
        // Without the corner art there is nothing to show.
        var left = on && _cornerLeft.sprite != null;
        var right = on && _cornerRight.sprite != null;
        if (_cornerLeft.gameObject.activeSelf != left) _cornerLeft.gameObject.SetActive(left);
        if (_cornerRight.gameObject.activeSelf != right) _cornerRight.gameObject.SetActive(right);
    }

    private Image Corner(string name, Sprite sprite, float side)
    {
        var image = Child(name, sprite);
        var rect = image.rectTransform;
        // A side of 0 pins the image to the lower-left corner, and 1 to the lower-right.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(side, 0f);
        rect.anchoredPosition = Vector2.zero;
        // The size is half the sprite's pixel size. With no sprite the size is zero, and
        // SetCorners keeps it off.
        rect.sizeDelta = sprite != null ? sprite.rect.size * 0.5f : Vector2.zero;
        image.preserveAspect = true;
        // Corners start inactive, and SetCorners switches them on.
        image.gameObject.SetActive(false);
        return image;
    }

    private Image Child(string name, Sprite sprite)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        // Everything is parented to the root, so EnsureRoot must have run first.
        go.transform.SetParent(_root, false);
        var image = go.GetComponent<Image>();
        image.sprite = sprite;
        // The image is excluded from UI raycasts, so it never catches the player's clicks.
        image.raycastTarget = false;
        return image;
    }

    // Valheim's status icons (top right) are scaled from their own size, which is put back on hide.
    private void ScaleStatus(global::Hud hud, float scale)
    {
        if (_status == null)
        {
            // The list is read from a private field by reflection. If it is absent, nothing is
            // scaled and the lookup repeats next frame.
            _status = AccessTools.Field(typeof(global::Hud), "m_statusEffectListRoot")?.GetValue(hud) as RectTransform;
            if (_status == null) return;
            _statusScale = _status.localScale;
        }
        // For example, an own scale of (1, 1, 1) with StatusScale 1.5 gives (1.5, 1.5, 1).
        _status.localScale = new Vector3(_statusScale.x * scale, _statusScale.y * scale, _statusScale.z);
    }

    private void EnsureRoot(global::Hud hud)
    {
        if (_root == null)
        {
            // The root stretches over the whole Hud with a lower-left pivot. Bar positions are
            // measured from that corner, and Scale grows from it.
            _root = (RectTransform)new GameObject("MT_Hud", typeof(RectTransform)).transform;
            _root.SetParent(hud.transform, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.pivot = Vector2.zero;
            _root.offsetMin = _root.offsetMax = Vector2.zero;
            // The dock is scaled on its own (BarScale) from the top-left corner.
            _dockRoot = (RectTransform)new GameObject("MT_DockRoot", typeof(RectTransform)).transform;
            _dockRoot.SetParent(_root, false);
            _dockRoot.anchorMin = Vector2.zero;
            _dockRoot.anchorMax = Vector2.one;
            // The top-left pivot makes BarScale grow the dock from the top-left corner.
            _dockRoot.pivot = new Vector2(0f, 1f);
            _dockRoot.offsetMin = _dockRoot.offsetMax = Vector2.zero;
        }
        // Hide only deactivates the root, so it is switched back on here.
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
    }

    private void Hide()
    {
        // Built pieces are kept. Only their visibility and the game's HUD are restored.
        _shown = false;
        _native.SetVisible(false);
        _hider.Restore();
        if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        if (_status != null) _status.localScale = _statusScale;
    }

    private void Teardown()
    {
        Hide();
        _native.Destroy();
        // Destroying the root also removes every child built under it. Clearing the references
        // makes the next frame rebuild them under a new root.
        if (_root != null) Destroy(_root.gameObject);
        _root = null;
        _health = _stamina = _mana = _body = null;
        _food = null;
        _dock = null;
        _mantle = null;
        _status = null;
    }

    /// <summary>
    /// Disabling only hides and keeps the objects. Destruction removes them.
    /// </summary>
    private void OnDisable() => Hide();

    private void OnDestroy() => Teardown();
}
