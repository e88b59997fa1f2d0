/*
 * Lays out and draws a conversation menu on the right of the screen with Unity's immediate-mode
 * GUI, and maps mouse positions back to option indices. Prepare, or Cache alone when only the
 * options change, fills a per-item cache of titles, details and icons, walking child menus
 * recursively. Draw, Row and DrawFooter read that cache with the indexer, so every item passed to
 * Draw must have been cached first. Bounds, Capacity, Row and HitTest share one scaled geometry,
 * so drawn rows and hit rows line up. Warm builds the gradients once, EnsureStyle must create the
 * shared style before drawing, and Release destroys created objects so the next Warm rebuilds
 * them.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
using VNGUI = PRIRONOR.Dialogue.Localization.Tr;

namespace PRIRONOR.Dialogue.Conversation;

/// <summary>
/// Cornis rail presentation. The runtime keeps the existing MenuItem tree; this class
/// only owns tokens, drawing, and hit geometry.
/// </summary>
internal static class ConversationView
{
    /// <summary>
    /// Base sizes at a screen height of 1080 pixels; each use multiplies them by Scale.
    /// </summary>
    private const float Width = 440f;
    private const float HeaderHeight = 132f;
    private const float FooterHeight = 112f;
    private const float RowHeight = 50f;
    private const float Margin = 18f;

    /// <summary>
    /// Screen height over 1080, clamped to 0.75–1.6, but never above height over 540, so very small
    /// windows shrink further. Example: 720 px tall gives min(0.75, 1.33) = 0.75; 400 px tall gives
    /// min(0.75, 0.741) = 0.741.
    /// </summary>
    internal static float Scale =>
        Mathf.Min(Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.6f), Screen.height / 540f);

    private static readonly Color TopBackground = new(0.085f, 0.065f, 0.045f, 0.95f);
    private static readonly Color BottomBackground = new(0.045f, 0.035f, 0.028f, 0.95f);
    private static readonly Color Bronze = new(0.62f, 0.48f, 0.30f, 0.85f);
    private static readonly Color Gold = new(0.93f, 0.76f, 0.47f);
    private static readonly Color TextColor = new(0.96f, 0.94f, 0.88f);
    private static readonly Color Muted = new(0.86f, 0.83f, 0.76f);
    private static readonly Color Secondary = new(0.62f, 0.60f, 0.56f);
    private static readonly Color Highlight = new(0.93f, 0.70f, 0.36f, 0.30f);

    /// <summary>
    /// Cached display data for one menu item. CacheItems sets at most one of Icon and ActionIcon,
    /// and Row prefers Icon when it is not null.
    /// </summary>
    private sealed class Presentation
    {
        public GUIContent Title;
        public GUIContent Detail;
        public Sprite Icon;
        public DialogueIcon? ActionIcon;
    }

    /// <summary>
    /// Filled by CacheItems and read by the indexer in Row and DrawFooter, which throws for an item
    /// that was never cached.
    /// </summary>
    private static readonly Dictionary<MenuItem, Presentation> Content = new();
    /// <summary>
    /// One reused instance whose text SetTitle replaces; drawn as the submenu heading.
    /// </summary>
    private static readonly GUIContent TitleContent = new();
    private static GUIContent _name, _caption, _back;
    private static Sprite _badge;
    private static Texture2D _portraitBadge;
    private static readonly GUIContent Arrow = new("›");
    private static readonly GUIContent MoreAbove = new("↑");
    private static readonly GUIContent MoreBelow = new("↓");
    /// <summary>
    /// Labels for the first nine visible slots; later slots get no number keycap.
    /// </summary>
    private static readonly GUIContent[] NumberKeys =
    {
        new("1"), new("2"), new("3"), new("4"), new("5"), new("6"), new("7"), new("8"), new("9")
    };
    private static readonly GUIContent AcceptKey = new("E");
    private static GUIContent _choose;
    private static readonly GUIContent NavigateKey = new("↑↓");
    private static GUIContent _navigate;
    private static readonly GUIContent EscapeKey = new("Esc");
    private static GUIContent _leave;
    private static readonly GUIContent BackKey = new("←");
    private static GUIContent _backHint;
    private static GUIStyle _style;
    private static Font _font;
    /// <summary>
    /// Built once by Warm: _vertical is opaque at the top and fades downward, _horizontal fades
    /// from left to right, and _center is clear at both ends and opaque in the middle.
    /// </summary>
    private static Texture2D _vertical, _horizontal, _center;
    private static bool _artLoaded;
    /// <summary>
    /// Sprites made by LoadIcon, keyed by the id without its prefix; Release destroys them.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new();
    private static NpcConversationPresentation _presentation;

    /// <summary>
    /// The icon textures and font are reloaded on each call when missing, but the gradients are
    /// built only once until Release clears _artLoaded.
    /// </summary>
    internal static void Warm()
    {
        DialogueIcons.Load();
        if (_font == null) _font = FindFont();
        if (_artLoaded) return;
        _artLoaded = true;
        _vertical = Gradient(1, 64, i => new Color(1f, 1f, 1f, 1f - i));
        _horizontal = Gradient(64, 1, i => new Color(1f, 1f, 1f, 1f - i));
        _center = Gradient(64, 1, i => new Color(1f, 1f, 1f, 1f - Mathf.Abs((i * 2f) - 1f)));
    }

    /// <summary>
    /// Resets all header state for the given NPC, loads the localized key hints, and rebuilds the
    /// option cache. Call it before SetTitle or Draw for a new conversation.
    /// </summary>
    public static void Prepare(Character npc, List<MenuItem> options)
    {
        Warm();
        Content.Clear();
        _name = new GUIContent(npc.GetHoverName());
        _presentation = npc.GetComponent<NpcConversationPresentation>();
        string caption = _presentation != null ? _presentation.Caption : null;
        _caption = string.IsNullOrEmpty(caption) ? null : new GUIContent(caption);
        // The registry badge takes priority over the badge on the presentation component.
        _badge = NameplateRegistry.BadgeOf(npc)
            ?? (_presentation != null ? _presentation.Badge : null);
        _portraitBadge = _presentation != null &&
            !string.IsNullOrEmpty(_presentation.PortraitBadgeIconId)
            ? IconService.GetIcon(_presentation.PortraitBadgeIconId)
            : null;
        // When both a seal and a badge exist, the badge's texture replaces the seal image and the
        // badge is no longer drawn beside the caption.
        if (_portraitBadge != null && _badge != null)
        {
            _portraitBadge = _badge.texture;
            _badge = null;
        }
        _back = new GUIContent(VNGUI.Get("conv_back"));
        _choose = new GUIContent(VNGUI.Get("conv_key_choose"));
        _navigate = new GUIContent(VNGUI.Get("conv_key_navigate"));
        _leave = new GUIContent(VNGUI.Get("conv_key_leave"));
        _backHint = new GUIContent(VNGUI.Get("conv_back"));
        Cache(options);
    }

    /// <summary>
    /// Rebuilds only the option cache and keeps the header state from Prepare, for when the options
    /// change during one conversation.
    /// </summary>
    public static void Cache(List<MenuItem> options)
    {
        Content.Clear();
        CacheItems(options);
    }

    private static void CacheItems(List<MenuItem> options)
    {
        foreach (MenuItem option in options)
        {
            // An item met twice, in the list or in several submenus, is cached once and its
            // children are not walked again, which also stops the recursion on a cycle of
            // children.
            if (!Content.ContainsKey(option))
            {
                DialogueIcon actionIcon = DialogueIcon.Talk;
                // An IconId that names a known action gives an atlas icon; any other IconId is
                // loaded as a sprite, and with no IconId the item's own Icon is used. Detail shows
                // Status when it is set, otherwise Detail, or an empty string when both are
                // missing.
                bool semantic = !string.IsNullOrEmpty(option.IconId) &&
                    DialogueIcons.TryResolve(option.IconId, out actionIcon);
                Content.Add(option, new Presentation
                {
                    Title = new GUIContent(option.Title),
                    Detail = new GUIContent(string.IsNullOrEmpty(option.Status)
                        ? (option.Detail ?? "") : option.Status),
                    Icon = semantic ? null
                        : (string.IsNullOrEmpty(option.IconId) ? option.Icon : LoadIcon(option.IconId)),
                    ActionIcon = semantic ? actionIcon : null
                });
                if (option.Children != null) CacheItems(option.Children);
            }
        }
    }

    private static Sprite LoadIcon(string id)
    {
        // A cached sprite that has been destroyed compares equal to null under Unity's equality
        // operator, so it is recreated. A missing texture returns null and is not cached, so the
        // lookup is tried again next time.
        if (Icons.TryGetValue(id, out Sprite existing) && existing != null) return existing;
        Texture2D tex = IconService.GetIcon("rueda_" + id);
        if (tex == null) return null;
        // The sprite covers the whole texture with a centered pivot.
        existing = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        Icons[id] = existing;
        return existing;
    }

    private static void DrawIcon(Rect rect, Sprite sprite, float alpha)
    {
        // Turns the sprite's pixel rectangle into 0–1 texture coordinates so a sprite packed
        // inside a larger texture draws only its own region. Example: a 64x64 sprite at (128, 0)
        // in a 256x256 texture gives (0.5, 0, 0.25, 0.25). GUI.color is left changed.
        Rect coords = sprite.textureRect;
        coords = new Rect(coords.x / sprite.texture.width, coords.y / sprite.texture.height,
            coords.width / sprite.texture.width, coords.height / sprite.texture.height);
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTextureWithTexCoords(rect, sprite.texture, coords);
    }

    private static Font FindFont() => PRIRONOR.Foundation.Public.Presentation.MtFonts.Text();

    /// <summary>
    /// Drops per-conversation state but keeps textures, font and sprites for reuse. SetTitle with a
    /// null title reads _back, so it needs Prepare to have run since.
    /// </summary>
    internal static void ClearContent()
    {
        Content.Clear();
        _presentation = null;
        _back = null;
        _caption = null;
        _name = null;
        _badge = null;
        _portraitBadge = null;
    }

    /// <summary>
    /// Destroys the sprites and gradients created here and resets the caches and flags, so the next
    /// Warm and EnsureStyle build everything again. The IconService textures are only dropped here.
    /// </summary>
    internal static void Release()
    {
        Content.Clear();
        foreach (Sprite sprite in Icons.Values)
        {
            UnityEngine.Object.Destroy(sprite);
        }
        Icons.Clear();
        UnityEngine.Object.Destroy(_vertical);
        UnityEngine.Object.Destroy(_horizontal);
        UnityEngine.Object.Destroy(_center);
        _artLoaded = false;
        DialogueIcons.Release();
        _style = null;
        _font = null;
        _presentation = null;
    }

    /// <summary>
    /// A null title falls back to the localized back label.
    /// </summary>
    internal static void SetTitle(string title) =>
        TitleContent.text = title ?? _back.text;

    /// <summary>
    /// The panel grows with the option count until the rows would exceed the screen height minus
    /// 292 scaled pixels, and always keeps at least one row, even for zero options. Example at
    /// Scale 1 on 1920x1080 with 12 options: available = 788, floor(788 / 50) = 15 rows fit, so
    /// visible = 12, height = 132 + 112 + 600 + 8 = 852, top = 114, x = 1920 - 440 - 32 = 1448.
    /// </summary>
    public static Rect Bounds(int count)
    {
        float scale = Scale;
        float width = Mathf.Min(Width * scale, Screen.width - 32f * scale);
        float available = Mathf.Max(RowHeight * scale, Screen.height - 292f * scale);
        int visible = Mathf.Max(1, Mathf.Min(count,
            Mathf.FloorToInt(available / (RowHeight * scale))));
        float height = (HeaderHeight + FooterHeight + visible * RowHeight + 8f) * scale;
        float top = Mathf.Max(16f * scale, (Screen.height - height) * 0.5f);
        return new Rect(Screen.width - width - 32f * scale, top, width, height);
    }

    /// <summary>
    /// Recovers the row count from a rectangle made by Bounds by removing the scale, header, footer
    /// and padding. The added 0.01 keeps float error from flooring a value such as 11.9999 to 11.
    /// </summary>
    public static int Capacity(Rect bounds) =>
        Mathf.Max(1, Mathf.FloorToInt((bounds.height / Scale - HeaderHeight - FooterHeight - 8f) / RowHeight + 0.01f));

    /// <summary>
    /// Same strip that DrawHeader uses for the submenu title, so callers can test clicks on the
    /// back title against it.
    /// </summary>
    public static Rect BackBounds(Rect bounds)
    {
        float scale = Scale;
        return new Rect(bounds.x + 108f * scale, bounds.y + 58f * scale, bounds.width - 126f * scale,
            28f * scale);
    }

    /// <summary>
    /// The index is a visible slot, not an option index. Rows start 136 scaled units down, below
    /// the header divider at 128, and are 46 tall on a 50 pitch, so the 4-unit gaps count as misses
    /// in HitTest.
    /// </summary>
    public static Rect Row(Rect bounds, int index)
    {
        float scale = Scale;
        return new Rect(bounds.x + 8f * scale, bounds.y + (136f + index * RowHeight) * scale,
            bounds.width - 16f * scale, 46f * scale);
    }

    /// <summary>
    /// Returns the option index first + slot under the mouse, or -1. The slot count is limited by
    /// both the panel capacity and the options left after first, so when first is at or past count
    /// nothing is hit.
    /// </summary>
    public static int HitTest(Rect bounds, Vector2 mouse, int first, int count)
    {
        int visible = Mathf.Min(Capacity(bounds), count - first);
        for (int i = 0; i < visible; i++)
        {
            if (Row(bounds, i).Contains(mouse)) return first + i;
        }
        return -1;
    }

    /// <summary>
    /// Needs EnsureStyle to have run and every option to be cached. selected and first are option
    /// indices, with first scrolling the list; openedAt is an unscaled time used for the fade-in.
    /// </summary>
    public static void Draw(List<MenuItem> options, int selected, int first, bool submenu, float openedAt)
    {
        Rect bounds = Bounds(options.Count);
        float scale = Scale;
        // Ease-out fade over 0.18 s, alpha = 1 - (1 - t)^2: at t = 0.5 alpha is already 0.75.
        float elapsed = Mathf.Clamp01((Time.unscaledTime - openedAt) / 0.18f);
        float alpha = 1f - ((1f - elapsed) * (1f - elapsed));
        // Nearly every helper changes GUI.color, so it is restored at the end.
        Color saved = GUI.color;

        Panel(bounds, alpha);
        DrawHeader(bounds, submenu, alpha);

        int visible = Mathf.Min(Capacity(bounds), options.Count - first);
        for (int slot = 0; slot < visible; slot++)
        {
            int index = first + slot;
            Rect row = Row(bounds, slot);
            Row(options[index], row, index == selected, alpha);
            // Goodbye items get no keycap but still take their slot's number, so the next row
            // shows the following digit.
            if (slot < NumberKeys.Length && !options[index].Goodbye)
            {
                Keycap(new Rect(row.x + 2f * scale, row.y + 2f * scale, 14f * scale, 14f * scale),
                    NumberKeys[slot], alpha * 0.85f);
            }
        }

        // Arrows show that rows are hidden above first or below the last visible row.
        if (first > 0)
        {
            Label(new Rect(bounds.xMax - 26f * scale, bounds.y + 118f * scale, 16f * scale, 14f * scale),
                MoreAbove, 10, Gold, alpha, alignment: TextAnchor.MiddleCenter);
        }
        float footerY = bounds.yMax - FooterHeight * scale;
        if (first + visible < options.Count)
        {
            Label(new Rect(bounds.xMax - 26f * scale, footerY - 12f * scale, 16f * scale, 14f * scale),
                MoreBelow, 10, Gold, alpha, alignment: TextAnchor.MiddleCenter);
        }

        DrawFooter(bounds, footerY, options, selected, submenu, alpha);
        GUI.color = saved;
    }

    /// <summary>
    /// Draws a dark base, then the top colour fading downward, a faint frame, and eight bars that
    /// form bronze L-shaped corners 14 units long and 2 thick.
    /// </summary>
    private static void Panel(Rect bounds, float alpha)
    {
        float scale = Scale;
        Fill(bounds, BottomBackground, alpha);
        Texture(bounds, _vertical, TopBackground, alpha);
        Frame(bounds, new Color(Bronze.r, Bronze.g, Bronze.b, 0.45f), alpha);
        float corner = 14f * scale, thickness = 2f * scale;
        Fill(new Rect(bounds.x, bounds.y, corner, thickness), Bronze, alpha);
        Fill(new Rect(bounds.x, bounds.y, thickness, corner), Bronze, alpha);
        Fill(new Rect(bounds.xMax - corner, bounds.y, corner, thickness), Bronze, alpha);
        Fill(new Rect(bounds.xMax - thickness, bounds.y, thickness, corner), Bronze, alpha);
        Fill(new Rect(bounds.x, bounds.yMax - thickness, corner, thickness), Bronze, alpha);
        Fill(new Rect(bounds.x, bounds.yMax - corner, thickness, corner), Bronze, alpha);
        Fill(new Rect(bounds.xMax - corner, bounds.yMax - thickness, corner, thickness), Bronze, alpha);
        Fill(new Rect(bounds.xMax - thickness, bounds.yMax - corner, thickness, corner), Bronze, alpha);
    }

    private static void DrawHeader(Rect bounds, bool submenu, float alpha)
    {
        float scale = Scale;
        float portrait = 76f * scale;
        // The portrait box is drawn dark first so it stays visible when no portrait texture
        // exists.
        Rect photo = new(bounds.x + 18f * scale, bounds.y + 18f * scale, portrait, 94f * scale);
        Fill(photo, new Color(0f, 0f, 0f, 0.6f), alpha);
        GUI.color = new Color(1f, 1f, 1f, alpha);
        if (ConversationPortrait.Texture != null)
            GUI.DrawTexture(photo, ConversationPortrait.Texture, ScaleMode.ScaleAndCrop, false);
        Frame(photo, Bronze, alpha);
        // The seal overlaps the corner of the portrait frame.
        if (_portraitBadge != null)
        {
            // The seal is 40 units square and sits 3 units past the portrait's bottom-right
            // corner.
            float seal = 40f * scale;
            Rect sealRect = new(photo.xMax - seal + 3f * scale,
                photo.yMax - seal + 3f * scale, seal, seal);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(sealRect, _portraitBadge, ScaleMode.ScaleToFit, true);
        }
        // Text column to the right of the portrait, at the same x and width as BackBounds.
        float textX = bounds.x + 108f * scale, textWidth = bounds.width - 126f * scale;

        SingleLine(new Rect(textX, bounds.y + 14f * scale, textWidth, 34f * scale),
            _name, 22, 15, TextColor, alpha);

        // In a submenu the back icon and title take the caption row, and the progress bar is
        // hidden.
        if (submenu)
        {
            Rect back = BackBounds(bounds);
            DialogueIcons.Draw(new Rect(back.x, back.y + 3f * scale, 22f * scale, 22f * scale),
                DialogueIcon.Back, alpha);
            back.xMin += 28f * scale;
            Label(back, TitleContent, 16, Gold, alpha, true);
        }
        else if (_caption != null || _badge != null)
        {
            float x = textX;
            if (_badge != null)
            {
                DrawIcon(new Rect(x, bounds.y + 50f * scale, 38f * scale, 38f * scale), _badge, alpha);
                x += 46f * scale;
            }
            if (_caption != null)
                SingleLine(new Rect(x, bounds.y + 54f * scale, bounds.xMax - 18f * scale - x, 30f * scale),
                    _caption, 14, 11, Gold, alpha);
        }

        // Progress is clamped to 0..1; at zero only the empty track is drawn.
        if (!submenu && _presentation != null && _presentation.ShowProgress)
        {
            Rect track = new(textX, bounds.y + 96f * scale, textWidth, 5f * scale);
            Fill(track, new Color(0f, 0f, 0f, 0.55f), alpha);
            float fill = Mathf.Clamp01(_presentation.Progress);
            if (fill > 0f) Fill(new Rect(track.x, track.y, track.width * fill, track.height), Gold, alpha);
        }

        // One-unit divider just above the first row, at 128 scaled units.
        Texture(new Rect(bounds.x + 18f * scale, bounds.y + 128f * scale, bounds.width - 36f * scale, scale), _center, Bronze, alpha);
    }

    /// <summary>
    /// Icons are chosen in this order: cached sprite, resolved action icon, then Goodbye, More for
    /// submenus, or Talk. Unavailable items draw at 40% opacity in the secondary colour. Items with
    /// children show an arrow; otherwise the selected available item shows the accept keycap.
    /// </summary>
    private static void Row(MenuItem option, Rect row, bool selected, float alpha)
    {
        float scale = Scale;
        Presentation content = Content[option];
        bool submenu = option.Children != null && option.Children.Count > 0;

        if (selected)
        {
            Texture(row, _horizontal, Highlight, alpha);
            Fill(new Rect(row.x, row.y, 3f * scale, row.height), Gold, alpha);
        }

        Rect icon = new(row.x + 16f * scale, row.center.y - 13f * scale, 26f * scale, 26f * scale);
        if (content.Icon != null) DrawIcon(icon, content.Icon, alpha * (option.Available ? (selected ? 1f : 0.8f) : 0.4f));
        else
        {
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha * (option.Available ? 1f : 0.4f));
            DialogueIcons.Draw(icon, content.ActionIcon
                ?? (option.Goodbye ? DialogueIcon.Goodbye
                : option.IsSubmenu ? DialogueIcon.More : DialogueIcon.Talk),
                alpha * (option.Available ? 1f : 0.4f));
            GUI.color = previous;
        }

        var color = !option.Available ? Secondary : selected ? TextColor : Muted;
        Label(new Rect(row.x + 54f * scale, row.y, row.width - 100f * scale, row.height),
            content.Title, 17, color, alpha, selected);
        if (submenu)
        {
            Label(new Rect(row.xMax - 30f * scale, row.y, 20f * scale, row.height),
                Arrow, 22, selected ? Gold : Secondary, alpha, true, TextAnchor.MiddleCenter);
        }
        else if (selected && option.Available)
        {
            Keycap(new Rect(row.xMax - 36f * scale, row.center.y - 11f * scale, 24f * scale, 22f * scale),
                AcceptKey, alpha);
        }
    }

    /// <summary>
    /// Shows the selected item's detail, in red when it is unavailable; an out-of-range selected
    /// value, such as -1, shows no detail. Hints run left to right, each call returning the next x,
    /// and the back hint appears only in submenus.
    /// </summary>
    private static void DrawFooter(Rect bounds, float footerY, List<MenuItem> options, int selected,
        bool submenu, float alpha)
    {
        float scale = Scale;
        Texture(new Rect(bounds.x + 18f * scale, footerY, bounds.width - 36f * scale, scale), _center, Bronze, alpha);
        if (selected >= 0 && selected < options.Count)
        {
            Presentation content = Content[options[selected]];
            Label(new Rect(bounds.x + 18f * scale, footerY + 8f * scale, bounds.width - 36f * scale, 62f * scale),
                content.Detail, 14, options[selected].Available ? Muted : new Color(0.95f, 0.35f, 0.30f), alpha,
                alignment: TextAnchor.UpperLeft);
        }

        float hintY = bounds.yMax - 32f * scale;
        float hintX = bounds.x + 18f * scale;
        hintX = Hint(hintX, hintY, AcceptKey, _choose, alpha);
        hintX = Hint(hintX, hintY, NavigateKey, _navigate, alpha);
        if (submenu) hintX = Hint(hintX, hintY, BackKey, _backHint, alpha);
        Hint(hintX, hintY, EscapeKey, _leave, alpha);
    }

    /// <summary>
    /// The keycap is the bold 12-point text width plus 12 units, but at least 22. The returned x
    /// leaves 16 scaled units after the action text.
    /// </summary>
    private static float Hint(float x, float y, GUIContent key, GUIContent action, float alpha)
    {
        float scale = Scale;
        Style(12, true);
        float keyWidth = Mathf.Max(22f * scale, _style.CalcSize(key).x + 12f * scale);
        Keycap(new Rect(x, y, keyWidth, 20f * scale), key, alpha);
        Style(13, false);
        float actionWidth = _style.CalcSize(action).x;
        Label(new Rect(x + keyWidth + 6f * scale, y, actionWidth + 4f * scale, 20f * scale),
            action, 13, Secondary, alpha);
        return x + keyWidth + actionWidth + 22f * scale;
    }

    private static void Keycap(Rect r, GUIContent text, float alpha)
    {
        Fill(r, new Color(0f, 0f, 0f, 0.55f), alpha);
        Frame(r, Bronze, alpha);
        Label(r, text, 12, TextColor, alpha, true, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Builds a strip one pixel thick; color receives t from 0 to 1 along its length. Vertical
    /// strips are written from the top row down because texture rows count upward, so t = 0 ends up
    /// at the top. Apply(false, true) uploads without mipmaps and frees the CPU-side copy.
    /// </summary>
    private static Texture2D Gradient(int w, int h, Func<float, Color> color)
    {
        Texture2D texture = new(w, h, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "MT_Degradado"
        };
        int length = Mathf.Max(w, h);
        for (int i = 0; i < length; i++)
        {
            Color c = color(i / (float)(length - 1));
            if (w > 1) texture.SetPixel(i, 0, c);
            else texture.SetPixel(0, length - 1 - i, c);
        }
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// The tint alpha is multiplied by the fade alpha; a missing gradient falls back to a flat
    /// fill.
    /// </summary>
    private static void Texture(Rect r, Texture2D tex, Color color, float alpha)
    {
        if (tex == null) { Fill(r, color, alpha); return; }
        GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
        GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
    }

    /// <summary>
    /// The border is one scaled unit, but never thinner than one pixel.
    /// </summary>
    private static void Frame(Rect r, Color color, float alpha)
    {
        float border = Mathf.Max(1f, Scale);
        Fill(new Rect(r.x, r.y, r.width, border), color, alpha);
        Fill(new Rect(r.x, r.yMax - border, r.width, border), color, alpha);
        Fill(new Rect(r.x, r.y, border, r.height), color, alpha);
        Fill(new Rect(r.xMax - border, r.y, border, r.height), color, alpha);
    }

    private static void Fill(Rect bounds, Color color, float alpha)
    {
        GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
        GUI.DrawTexture(bounds, Texture2D.whiteTexture);
    }

    /// <summary>
    /// Reads GUI.skin, so it must run during OnGUI, and again after Release clears _style.
    /// </summary>
    internal static void EnsureStyle()
    {
        if (_style == null)
            _style = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0) };
    }

    /// <summary>
    /// All text shares one style, so each Label call sets size, weight, alignment and colour again
    /// rather than keeping earlier settings.
    /// </summary>
    private static void Style(int size, bool bold)
    {
        _style.font = _font;
        _style.fontSize = Mathf.RoundToInt(size * Scale);
        _style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
    }

    /// <summary>
    /// The fade is applied through the text colour's alpha, which replaces the colour's own alpha,
    /// and GUI.color is reset to white so it does not tint the text.
    /// </summary>
    private static void Label(Rect bounds, GUIContent text, int size, Color color,
        float alpha, bool bold = false, TextAnchor alignment = TextAnchor.MiddleLeft)
    {
        Style(size, bold);
        _style.alignment = alignment;
        _style.normal.textColor = new Color(color.r, color.g, color.b, alpha);
        GUI.color = Color.white;
        GUI.Label(bounds, text, _style);
    }

    /// <summary>
    /// Shrinks the bold font one point at a time until the text fits on one line or the minimum is
    /// reached, so text can still clip at the minimum size. Word wrap is turned back on for the
    /// other labels.
    /// </summary>
    private static void SingleLine(Rect bounds, GUIContent text, int size, int minimum, Color color, float alpha)
    {
        Style(size, true);
        _style.wordWrap = false;
        while (size > minimum && _style.CalcSize(text).x > bounds.width)
            Style(--size, true);
        Label(bounds, text, size, color, alpha, true);
        _style.wordWrap = true;
    }
}
