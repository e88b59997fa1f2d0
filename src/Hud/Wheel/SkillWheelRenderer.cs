/*
 * Runs a hold-to-open radial skill wheel. Update opens it on the key press, moves a virtual
 * pointer from mouse deltas, picks a sector, and on release invokes that slot's action. OnGUI
 * draws the wheel with GLRings and IMGUI labels and handles clicks and Escape. The static IsOpen
 * flag is shared with the input patches, which mute camera look, ZInput scroll and auto-run while
 * it is set. Slot contents come from the Foundation action registry and its pack coordinator. Both
 * are held statically and fetched again in each Update until available.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using PRIRONOR.Hud.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Input;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Hud.Bar;
using PRIRONOR.Hud.Localization;
using PRIRONOR.Hud.Visual;
using Object = UnityEngine.Object;

namespace PRIRONOR.Hud.Wheel;

internal sealed class SkillWheelRenderer : MonoBehaviour
{
    public const int TotalSectors = 8;
    /// <summary>
    /// Pointer offsets shorter than this many pixels leave no sector selected.
    /// </summary>
    private const float DeadZone = 14f;
    private const float OuterRadius = 230f;
    private const float InnerRadius = 115f;
    private const float IconSize = 56f;

    /// <summary>
    /// Lets OnDestroy tell whether this object still owns the static state before clearing it.
    /// </summary>
    private static SkillWheelRenderer? _instance;
    private IDisposable? _scrollClaim;
    private static IActionRegistry? _actions;
    private static IActionPackCoordinator? _coordinator;
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// True while the wheel is open or its key is down, which also covers the frames before it
    /// opens.
    /// </summary>
    private static bool OwnsScroll() => IsOpen || (MTHudPlugin.SkillWheelKey != null && Input.GetKey(MTHudPlugin.SkillWheelKey.Value));
    /// <summary>
    /// Registers the predicate with MouseWheelClaims at value 100; the returned handle is disposed
    /// in OnDisable.
    /// </summary>
    private void OnEnable() => _scrollClaim = MouseWheelClaims.Register(100, OwnsScroll);

    /// <summary>
    /// Slot index for each visual position around the wheel. Only the first _visibleCount entries
    /// are current.
    /// </summary>
    private readonly int[] _visible = new int[TotalSectors];
    private int _visibleCount;
    /// <summary>
    /// Indices of packs in the active loadout that have at least one assigned slot, in pack order.
    /// Scrolling cycles only through these.
    /// </summary>
    private readonly List<int> _armedPacks = new(10);
    /// <summary>
    /// Virtual cursor as a pixel offset from the wheel center, with y downward, built from mouse
    /// deltas rather than the real cursor.
    /// </summary>
    private Vector2 _pointer;
    /// <summary>
    /// Holds a slot index, not a visual position, or -1 when nothing is selected.
    /// </summary>
    private int _selectedSector = -1;
    private float _openedTime;
    /// <summary>
    /// Set far in the past so the pack-label flash starts at zero: 1 - Clamp01((t + 99) / 0.5) is
    /// 0.
    /// </summary>
    private float _changeFlashTime = -99f;
    private Texture2D? _centerTexture;
    /// <summary>
    /// Set after the first load attempt, so a missing texture is not looked up again.
    /// </summary>
    private bool _centerTextureLoaded;
    private GUIStyle? _centerTitleStyle;
    private GUIStyle? _centerSubStyle;
    private GUIStyle? _hintStyle;
    private GUIStyle? _sectorNameStyle;

    private static readonly Color ParchmentBg = new(0.84f, 0.74f, 0.56f, 0.94f);
    private static readonly Color ParchmentSelected = new(1.0f, 0.92f, 0.72f, 0.97f);
    private static readonly Color InkEdge = new(0.22f, 0.14f, 0.08f, 0.95f);
    private static readonly Color GoldBorder = new(0.85f, 0.63f, 0.30f, 0.95f);
    private static readonly Color CenterBg = new(0.025f, 0.022f, 0.020f, 0.88f);
    private static readonly Color CooldownOverlay = new(0f, 0f, 0f, 0.55f);
    /// <summary>
    /// Reused for every measurement and label; its text is overwritten before each use.
    /// </summary>
    private static readonly GUIContent SectorNameContent = new();
    private static readonly GUIContent FitContent = new();
    private const float DetailHeight = 42f;

    // Cache fitted text by its wrapping geometry.
    private string? _fitId;
    /// <summary>
    /// Inputs of the last FitDetail call. A match returns _fitText without measuring again.
    /// </summary>
    private string? _fitSource;
    private string? _fitText;
    private float _fitWidth;

    private void Awake()
    {
        _instance = this;
        // This can leave _actions null; Update retries while it stays null.
        MTFoundationPlugin.TryGetActions(out _actions);
        _coordinator = _actions?.Packs;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (_actions == null)
        {
            MTFoundationPlugin.TryGetActions(out _actions);
            _coordinator = _actions?.Packs;
        }
        KeyCode wheelKey = MTHudPlugin.SkillWheelKey != null ? MTHudPlugin.SkillWheelKey.Value : KeyCode.Q;
        // Key state merges Unity's Input with the game's ZInput, so either source counts.
        bool held = Input.GetKey(wheelKey) || ZInput.GetKey(wheelKey);
        bool down = Input.GetKeyDown(wheelKey) || ZInput.GetKeyDown(wheelKey);
        bool up = Input.GetKeyUp(wheelKey) || ZInput.GetKeyUp(wheelKey);

        if (IsOpen)
        {
            Tr.EnsureLanguage();
            RefreshVisible();
            // Death or any blocking screen closes the wheel without running the selection.
            if (player == null || player.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || TextInput.IsVisible())
            {
                Close();
                return;
            }

            // In the first 0.2 seconds only a key-up event confirms. After that, the key merely
            // not being held also confirms, which runs the selection and closes the wheel.
            if (up || (Time.unscaledTime - _openedTime > 0.2f && !held))
            {
                ExecuteSelected(player);
                Close();
                return;
            }

            Vector2 mouse = ZInput.GetMouseDelta();
            // Mouse y is inverted into downward screen y and scaled by 4: a delta of (3, 2) moves
            // the pointer by (12, -8).
            _pointer += new Vector2(mouse.x, -mouse.y) * 4f;
            float maxRadius = OuterRadius;
            // Clamped to the outer radius, so the pointer never travels past the wheel edge.
            if (_pointer.magnitude > maxRadius) _pointer = _pointer.normalized * maxRadius;

            if (_pointer.magnitude >= DeadZone && _visibleCount > 0)
            {
                // Angle 0 is straight up and grows clockwise, matching GLRings: up (0, -100) gives
                // 0, and right (100, 0) gives 90.
                float angle = Mathf.Atan2(_pointer.x, -_pointer.y) * Mathf.Rad2Deg;
                if (angle < 0f) angle += 360f;
                float divider = 360f / _visibleCount;
                // Adding half a sector centers each sector on its angle. With 4 visible, divider
                // 90: 100 degrees gives 145 / 90 → 1, and 350 gives 395 % 360 = 35 → 0. Min guards
                // the upper float edge.
                int visualSector = Mathf.Min(_visibleCount - 1, Mathf.FloorToInt(((angle + divider / 2f) % 360f) / divider));
                _selectedSector = _visible[visualSector];
            }
            else
            {
                _selectedSector = -1;
            }

            // Scrolling while the key is held rotates the active pack in place while the wheel remains open.
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // Reads Unity's axis directly because SkillWheelScrollPatch zeroes ZInput's scroll
            // value while the wheel is open. Switching needs at least two armed packs.
            if (Mathf.Abs(scroll) > 0.01f && _coordinator != null && _armedPacks.Count > 1)
            {
                int step = scroll > 0f ? -1 : 1; // scroll up moves to the previous pack
                // IndexOf gives -1 when the active pack is not armed; Max then counts from the
                // first armed pack.
                int active = Mathf.Max(0, _armedPacks.IndexOf(_coordinator.ActivePackIndex));
                // The double modulo wraps negative steps: position 0, step -1 and 3 armed packs
                // give ((-1 % 3) + 3) % 3 = 2, the last pack.
                int next = _armedPacks[((active + step) % _armedPacks.Count + _armedPacks.Count) % _armedPacks.Count];
                if (next == _coordinator.ActivePackIndex)
                {
                    return;
                }
                _coordinator.ActivePackIndex = next;
                _changeFlashTime = Time.unscaledTime;
                player.Message(MessageHud.MessageType.TopLeft, Tr.PackEquipped(next));
            }
            return;
        }

        // Opens only on the frame of the key press, and only when CanOpen allows it.
        if (down && CanOpen(player)) Open();
    }

    // The wheel displays at most the eight active slots; count == 8 preserves fixed geometry.
    private void RefreshVisible()
    {
        // Rebuilt every frame while open, so slots filled or emptied mid-hold appear or vanish.
        // Visual positions keep slot order.
        _visibleCount = 0;
        for (int i = 0; i < TotalSectors; i++)
            if (_actions != null && _actions.TryGetActiveSlotState(i, out ActionSlotState state) && !state.IsEmpty) _visible[_visibleCount++] = i;

        _armedPacks.Clear();
        if (_coordinator == null) return;
        string? activeLoadoutId = _coordinator.ActiveLoadoutId;
        int packCount = _coordinator.GetPackCount(activeLoadoutId);
        for (int pack = 0; pack < packCount; pack++)
        {
            for (int slot = 0; slot < TotalSectors; slot++)
            {
                // A pack is armed once any of its eight slots holds a non-empty assignment; the
                // break stops it from being added twice.
                if (!string.IsNullOrEmpty(_coordinator.GetSlotAssignment(activeLoadoutId, pack, slot)))
                {
                    _armedPacks.Add(pack);
                    break;
                }
            }
        }
    }

    private WheelContentLayout LayoutFor(int visual)
    {
        // With all eight visible, the fixed table is used. Otherwise items sit evenly on the mid
        // radius of 172.5, with the icon 22 px above and the name 30 px below. With 4 visible,
        // position 1 is at 90 degrees: icon at (172.5, -22), name at (172.5, 30).
        if (_visibleCount == TotalSectors) return SkillWheelLayoutRules.Get(visual);
        float angle = visual * (360f / Mathf.Max(1, _visibleCount)) * Mathf.Deg2Rad;
        const float radius = (OuterRadius + InnerRadius) / 2f;
        float x = Mathf.Sin(angle) * radius;
        float y = -Mathf.Cos(angle) * radius;
        return new(x, y - 22f, x, y + 30f);
    }

    private bool CanOpen(Player player)
    {
        if (player == null || player.IsDead()) return false;
        var weapon = player.GetCurrentWeapon();
        // Bare hands block opening.
        if (HotbarInputHelper.IsBareHands(player, weapon)) return false;
        if (MTFoundationPlugin.TryGetFocus(out IFocusService? focus) && focus.HasFocus) return false;
        if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible()) return false;
        return true;
    }

    private void Open()
    {
        IsOpen = true;
        _pointer = Vector2.zero;
        _selectedSector = -1;
        _openedTime = Time.unscaledTime;
        RefreshVisible();
    }

    /// <summary>
    /// Clears only the flag; Open resets the pointer and selection. Calling this repeatedly does
    /// nothing more.
    /// </summary>
    public static void Close() => IsOpen = false;

    private void OnDisable()
    {
        // Clearing IsOpen here stops the input patches from muting input once this component is
        // off.
        _scrollClaim?.Dispose(); _scrollClaim = null;
        if (IsOpen) Close();
    }

    private void OnDestroy()
    {
        // A replaced instance must not clear the statics the current one uses.
        if (_instance != this) return;
        Close(); _instance = null; _actions = null; _coordinator = null;
    }

    private void ExecuteSelected(Player player)
    {
        // _selectedSector holds a slot index, so it is checked against all eight slots rather than
        // the visible count.
        if (_selectedSector < 0 || _selectedSector >= TotalSectors || player == null) return;
        if (_actions == null) return;
        // The wheel is closed before the invocation, so IsOpen is already false while the action
        // runs.
        Close();
        _actions.InvokeSlot(_selectedSector, player.GetPlayerID(), false, ActionInvocationSource.Wheel);
    }

    private void OnGUI()
    {
        // No GUILayout calls are made, so the layout pass is skipped.
        useGUILayout = false;
        if (!IsOpen) return;

        Tr.EnsureLanguage();
        EnsureTextures();
        Event e = Event.current;
        Player player = Player.m_localPlayer;
        if (player == null) return;

        Vector2 c = new(Screen.width / 2f, Screen.height / 2f);

        switch (e.type)
        {
            // A left click confirms the current selection; a right click or Escape closes without
            // running anything. Each case consumes the event.
            case EventType.MouseDown when e.button == 0:
                e.Use(); ExecuteSelected(player); Close();
                return;
            case EventType.MouseDown when e.button == 1:
                e.Use(); Close();
                return;
            case EventType.KeyDown when e.keyCode == KeyCode.Escape:
                e.Use(); Close();
                return;
            case EventType.Repaint:
                DrawWheel(c);
                return;
        }
    }

    private void DrawWheel(Vector2 c)
    {
        // The opening animation runs over 0.06 seconds with a quadratic ease-out: at 0.03 s
        // elapsed is 0.5, ease is 0.75, and the outer radius is 172.5.
        float elapsed = Mathf.Clamp01((Time.unscaledTime - _openedTime) / 0.06f);
        float ease = 1f - (1f - elapsed) * (1f - elapsed);
        float outer = OuterRadius * ease;
        float inner = InnerRadius * ease;
        int count = _visibleCount;
        float divider = 360f / Mathf.Max(1, count);
        const float gap = 1.6f;

        string? selectedActionId = _coordinator?.GetSelectedActionId();
        if (GLRings.Begin())
        {
            for (int visual = 0; visual < count; visual++)
            {
                int sector = _visible[visual];
                bool selected = sector == _selectedSector;
                bool current = false;
                // Each sector spans one divider centered on visual * divider, trimmed by 1.6
                // degrees per side. With 8 visible, position 0 runs from -20.9 to 20.9.
                float start = visual * divider - divider / 2f + gap;
                float end = visual * divider + divider / 2f - gap;
                // The selected sector bulges outward by 10 px.
                float sectorOuter = selected ? outer + 10f : outer;
                Color fill = selected ? ParchmentSelected : ParchmentBg;
                fill.a *= ease;
                GLRings.Ring(c, inner, sectorOuter, start, end, fill);
                Color edge = new(InkEdge.r, InkEdge.g, InkEdge.b, InkEdge.a * ease);
                GLRings.Ring(c, sectorOuter - 2.5f, sectorOuter, start, end, edge);
                GLRings.Ring(c, inner, inner + 2f, start, end, edge);
                if (_actions != null && _actions.TryGetActiveSlotState(sector, out ActionSlotState visualState))
                {
                    // Marked current when equipped, or when it is the coordinator's selected
                    // action by ordinal id match.
                    current = !visualState.IsEmpty && (visualState.IsEquipped || string.Equals(visualState.ActionId, selectedActionId, StringComparison.Ordinal));
                    if (visualState.CooldownRemaining > 0f)
                    {
                        // The overlay covers the remaining share of the cooldown from the start
                        // edge. The total is floored at 0.1 to avoid dividing by zero. With 3 s
                        // left of 12, the first quarter is darkened.
                        float remaining = Mathf.Clamp01(visualState.CooldownRemaining / Mathf.Max(0.1f, visualState.CooldownTotal));
                        GLRings.Ring(c, inner, sectorOuter, start, Mathf.Lerp(start, end, remaining), new(0f, 0f, 0f, CooldownOverlay.a * ease));
                    }
                }
                if (selected)
                {
                    Color border = new(GoldBorder.r, GoldBorder.g, GoldBorder.b, GoldBorder.a * ease);
                    GLRings.Ring(c, sectorOuter - 3f, sectorOuter, start, end, border);
                    GLRings.Ring(c, inner, inner + 2f, start, end, border);
                }

                if (current)
                {
                    Color currentColor = new(1f, 0.78f, 0.25f, ease);
                    GLRings.Ring(c, sectorOuter - 6f, sectorOuter, start, end, currentColor);
                    GLRings.Ring(c, sectorOuter - 10f, sectorOuter - 8f, start, end, currentColor);
                    GLRings.Ring(c, inner, inner + 6f, start, end, currentColor);
                    GLRings.Ring(c, inner + 8f, inner + 10f, start, end, currentColor);
                }
            }

            // A zero inner radius draws the center as a filled disc. A thin gold ring follows just
            // inside the sectors.
            GLRings.Ring(c, 0f, inner - 8f, 0f, 360f, new(CenterBg.r, CenterBg.g, CenterBg.b, CenterBg.a * ease));
            GLRings.Ring(c, inner - 10f, inner - 8f, 0f, 360f, new(GoldBorder.r, GoldBorder.g, GoldBorder.b, 0.40f * ease));
            GLRings.End();
        }

        if (_centerTexture != null)
        {
            Color faceBefore = GUI.color;
            GUI.color = new(1f, 1f, 1f, 0.22f * ease);
            // The center texture spans the disc inside the gold ring at 22 percent alpha.
            float faceSize = (inner - 10f) * 2f;
            GUI.DrawTexture(new(c.x - faceSize / 2f, c.y - faceSize / 2f, faceSize, faceSize), _centerTexture, ScaleMode.StretchToFill, true);
            GUI.color = faceBefore;
        }

        EnsureStyles();
        // Names get 92 px in the fixed layout and 118 px otherwise.
        float nameWidth = count == TotalSectors ? SkillWheelLayoutRules.NameWidth : 118f;

        for (int visual = 0; visual < count; visual++)
        {
            int s = _visible[visual];
            WheelContentLayout layout = LayoutFor(visual);
            float iconSize = IconSize * ease;
            Vector2 iconCenter = c + new Vector2(layout.IconX, layout.IconY) * ease;
            Rect iconRect = new(iconCenter.x - iconSize / 2f, iconCenter.y - iconSize / 2f, iconSize, iconSize);
            Texture2D? icon = null;
            string? name = null;
            if (_actions != null && _actions.TryGetActiveSlotState(s, out ActionSlotState actionState) && !actionState.IsEmpty)
            {
                // The icon lookup tries the slot's override, then its action id, then the
                // descriptor's icon. Without a descriptor, the raw action id serves as the name.
                icon = IconService.GetIcon(actionState.IconAssetOverride ?? actionState.ActionId);
                if (_coordinator != null && _coordinator.TryGetDescriptor(actionState.ActionId, out ActionDescriptor descriptor))
                {
                    if (icon == null && !string.IsNullOrEmpty(descriptor.IconAssetId)) icon = IconService.GetIcon(descriptor.IconAssetId);
                    name = Tr.GetActionText(actionState.DisplayNameOverride ?? descriptor.DisplayNameKey);
                }
                else name = actionState.ActionId;
            }
            if (icon != null) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
            if (!string.IsNullOrEmpty(name))
            {
                EnsureStyles();
                Rect nameRect = new(c.x + layout.NameX * ease - nameWidth / 2f, c.y + layout.NameY * ease - DetailHeight / 2f, nameWidth, DetailHeight);
                SectorNameContent.text = name;
                _sectorNameStyle!.fontSize = 14;
                // Shrinks the font from 14 down to no less than 10 until the wrapped name fits the
                // 42 px box; past that, the style clips it.
                while (_sectorNameStyle.fontSize > 10 && _sectorNameStyle.CalcHeight(SectorNameContent, nameRect.width) > nameRect.height)
                    _sectorNameStyle.fontSize--;
                GUI.Label(nameRect, SectorNameContent, _sectorNameStyle);
            }
        }

        // Maps the pointer's 0..230 range into the center disc. At full size, a pointer at the
        // edge sits 95 px out.
        Vector2 pointer = _pointer * ((inner - 20f) / OuterRadius);
        Color beforePointer = GUI.color;
        GUI.color = new(1f, 0.85f, 0.55f, 0.9f * ease);
        GUI.DrawTexture(new(c.x + pointer.x - 6, c.y + pointer.y - 6, 12, 12), HudSprites.White.texture);
        GUI.color = beforePointer;

        EnsureStyles();
        float titleWidth = (inner - 28f) * 2f;
        int activePack = _coordinator?.ActivePackIndex ?? 0;
        // The label flashes white right after a pack change and fades back to gold over 0.5
        // seconds.
        float flash = 1f - Mathf.Clamp01((Time.unscaledTime - _changeFlashTime) / 0.5f);
        Color labelColor = Color.Lerp(GoldBorder, Color.white, flash);
        // The title style is shared with the heading below, so its color is restored after the
        // pack label.
        Color labelBefore = _centerTitleStyle!.normal.textColor;
        _centerTitleStyle.normal.textColor = labelColor;
        // Shows the active pack's position among the armed packs. An unarmed active pack shows as
        // position 0, and the count is at least 1.
        GUI.Label(new(c.x - titleWidth / 2f, c.y + 50f, titleWidth, 24f), Tr.PackLabel(Mathf.Max(0, _armedPacks.IndexOf(activePack)), Mathf.Max(1, _armedPacks.Count)), _centerTitleStyle);
        _centerTitleStyle.normal.textColor = labelBefore;
        if (_selectedSector >= 0 && _selectedSector < TotalSectors)
        {
            if (_actions != null && _actions.TryGetActiveSlotState(_selectedSector, out ActionSlotState state) && !state.IsEmpty)
            {
                string heading = state.ActionId;
                string? detail = state.ActionId;
                string verb = Tr.WheelUse;
                if (_coordinator != null && _coordinator.TryGetDescriptor(state.ActionId, out ActionDescriptor descriptor))
                {
                    // Actions that only select get the equip verb. The detail falls back to the
                    // action id when there is no description key.
                    verb = descriptor.WheelSelectsOnly ? Tr.WheelEquip : Tr.WheelUse;
                    heading = Tr.GetActionText(state.DisplayNameOverride ?? descriptor.DisplayNameKey);
                    detail = string.IsNullOrEmpty(descriptor.DescriptionKey) ? descriptor.ActionId : Tr.GetActionText(descriptor.DescriptionKey);
                }

                GUI.Label(new(c.x - titleWidth / 2f, c.y + 26f, titleWidth, 24f), verb, _hintStyle);
                GUI.Label(new(c.x - titleWidth / 2f, c.y - 72f, titleWidth, 48f), heading, _centerTitleStyle);
                // The detail is trimmed by whole words to fit within DetailHeight.
                GUI.Label(new(c.x - titleWidth / 2f, c.y - 18f, titleWidth, DetailHeight), FitDetail(state.ActionId, detail, titleWidth), _hintStyle);
            }
            else GUI.Label(new(c.x - titleWidth / 2f, c.y - 20f, titleWidth, 30f), Tr.EmptySlot, _centerTitleStyle);
        }
        else GUI.Label(new(c.x - titleWidth / 2f, c.y - 40f, titleWidth, 68f), Tr.WheelInstructions, _hintStyle);
    }

    // Fit a complete word prefix instead of truncating characters after wrapping.
    private string FitDetail(string id, string? text, float width)
    {
        // Cached per id, source text and width, so repaint frames do not measure the same text
        // again.
        if (id == _fitId && text == _fitSource && width == _fitWidth) return _fitText!;
        _fitId = id; _fitSource = text; _fitWidth = width; _fitText = text ?? string.Empty;
        if (Fits(_fitText, width)) return _fitText;
        // Binary search for the largest word count whose prefix plus an ellipsis fits; rounding
        // the midpoint up keeps low moving. With 10 words of which 6 fit: 5 fits, 8 fails, 6 fits,
        // 7 fails, and the result is 6.
        string[] words = _fitText.Split(' ');
        int low = 0, high = words.Length;
        while (low < high)
        {
            int middle = (low + high + 1) / 2;
            if (Fits(string.Join(" ", words, 0, middle) + "…", width)) low = middle;
            else high = middle - 1;
        }
        // Trailing punctuation is dropped before the ellipsis. If no word fits, the result is the
        // ellipsis alone.
        _fitText = string.Join(" ", words, 0, low).TrimEnd(',', '.', ';', ':') + "…";
        return _fitText;
    }

    private bool Fits(string text, float width)
    {
        FitContent.text = text;
        // Half a pixel of slack absorbs float error in the measured height. EnsureStyles must
        // already have built _hintStyle.
        return _hintStyle!.CalcHeight(FitContent, width) <= DetailHeight + 0.5f;
    }

    private void EnsureTextures()
    {
        if (_centerTextureLoaded) return;
        _centerTextureLoaded = true;
        _centerTexture = HudSprites.Get("hud_wheel_center")?.texture;
    }

    private void EnsureStyles()
    {
        // Built once on the first call. GUI.skin is read here, so this must run inside OnGUI.
        if (_centerTitleStyle != null) return;
        Font font = HudFont.Get();
        _centerTitleStyle = new(GUI.skin.label) { font = font, fontSize = 17, clipping = TextClipping.Clip, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _centerTitleStyle.normal.textColor = GoldBorder;
        _centerSubStyle = new(GUI.skin.label) { font = font, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _centerSubStyle.normal.textColor = InkEdge;
        // The name style copies the bold ink sub style and changes only size, padding and
        // clipping.
        _sectorNameStyle = new(_centerSubStyle) { fontSize = 14, padding = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Clip, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _hintStyle = new(GUI.skin.label) { font = font, fontSize = 12, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _hintStyle.normal.textColor = new Color(0.9f, 0.88f, 0.82f, 0.9f);
    }
}
