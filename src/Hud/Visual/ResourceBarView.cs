using System.Globalization;
using PRIRONOR.Hud.Kernel;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual;

// One vitals-style bar: a dark base with an edge frame and a coloured fill that
// runs from 0 (empty) to 1 (full) as a horizontal filled image.
internal sealed class ResourceBarView
{
    /// <summary>
    /// The bar's size in canvas units; the root is sized to exactly this in the constructor.
    /// </summary>
    public const float Width = 360f;
    public const float Height = 28f;
    /// <summary>
    /// Thickness of each edge strip; the frame is drawn over the fill, so it covers this much of
    /// the fill on every side.
    /// </summary>
    public const float Border = 2f;

    private static readonly Color BackColor = new Color(0f, 0f, 0f, 0.85f);
    private static readonly Color EdgeColor = new Color(0.16f, 0.09f, 0.04f, 1f);
    private static readonly Color NameColor = new Color(1f, 0.94f, 0.76f);

    private readonly GameObject _root;
    private readonly Image _fill;
    private readonly Text _value;
    private readonly Text _name;

    // Last numbers written to the value label, so Set() can skip rewriting
    // identical text.
    private int _shownCurrent = int.MinValue;
    /// <summary>
    /// int.MinValue never matches a rounded value in practice, so the first Set() always writes the
    /// text.
    /// </summary>
    private int _shownMax = int.MinValue;

    // Last appearance applied to the fill, so SetAppearance() can skip repeats.
    private string _appearancePiece;
    /// <summary>
    /// Starts as null and default colour; a first call with a null piece and a transparent black
    /// tint would be skipped.
    /// </summary>
    private Color _appearanceTint;

    /// <summary>
    /// nameOnLeft puts the name on the left side of the bar; otherwise it sits on
    /// the right.
    /// </summary>
    public ResourceBarView(RectTransform parent, Vector2 position, string piece, Color fallback, string name, bool nameOnLeft)
    {
        var rootObject = new GameObject("Bar_" + piece, typeof(RectTransform));
        var root = (RectTransform)rootObject.transform;
        root.SetParent(parent, false);
        // Pivot and anchors at the parent's bottom-left, so position is an offset from that
        // corner.
        root.pivot = root.anchorMin = root.anchorMax = Vector2.zero;
        root.sizeDelta = new Vector2(Width, Height);
        root.anchoredPosition = position;
        _root = rootObject;

        // Back + edge first so the fill sits on top of them.
        Stretch(root, "Back", HudSprites.White, BackColor);

        // Bar art is drawn untinted; the flat colour is the fallback when the
        // bar art isn't there.
        var art = HudSprites.Bar(piece);
        // The same fallback applies in SetAppearance(), so a missing sprite gives a white bar in
        // the given tint.
        _fill = Stretch(root, "Fill", art ?? HudSprites.White, art != null ? Color.white : fallback);
        // Filled type is what makes fillAmount crop the sprite rather than scale it.
        _fill.type = Image.Type.Filled;
        _fill.fillMethod = Image.FillMethod.Horizontal;
        _fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        _fill.fillAmount = 1f;

        // Bottom, top, left and right strips. Each is pinned to one side by its anchors and given
        // Border thickness across that side.
        Edge(root, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, Border));
        Edge(root, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, Border));
        Edge(root, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(Border, 0f));
        Edge(root, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(Border, 0f));

        // Added after the fill and edges, so the text draws over them.
        _name = Label(root, "Name", 17, NameColor, nameOnLeft ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
        var nameRect = _name.rectTransform;
        // 10 units of inset from each end, so the name doesn't touch the frame.
        nameRect.offsetMin = new Vector2(10f, 0f);
        nameRect.offsetMax = new Vector2(-10f, 0f);
        _name.text = name;

        // The value is centred on the bar.
        _value = Label(root, "Value", 15, Color.white, TextAnchor.MiddleCenter);
    }

    public void SetVisible(bool visible)
    {
        if (_root.activeSelf != visible)
        {
            _root.SetActive(visible);
        }
    }

    internal void SetName(string name)
    {
        if (_name != null && _name.text != name)
        {
            _name.text = name;
        }
    }

    // Replaces the bar image and its tint. A missing sprite falls back to the
    // plain white sprite. Cached, so repeated calls with the same values don't
    // retouch the Image.
    internal void SetAppearance(string piece, Color tint)
    {
        if (_appearancePiece == piece && _appearanceTint == tint)
        {
            return;
        }

        _appearancePiece = piece;
        _appearanceTint = tint;
        _fill.sprite = HudSprites.Bar(piece) ?? HudSprites.White;
        _fill.color = tint;
    }

    // Sets the fill and the "current / max" readout.
    public void Set(float current, float maximum)
    {
        // A zero or negative maximum is treated as 1, which avoids dividing by zero. The readout
        // then shows "x / 1".
        if (maximum <= 0f)
        {
            maximum = 1f;
        }

        // Clamped so overfull or negative values still draw a full or empty bar. For example, 150
        // / 100 fills to 1.
        _fill.fillAmount = Mathf.Clamp01(current / maximum);

        // The number is only drawn when the setting allows it (or the setting
        // isn't there); the fill and the name always show.
        bool showNumber = MTHudPlugin.NumbersOnBars == null || MTHudPlugin.NumbersOnBars.Value;
        if (_value.enabled != showNumber)
        {
            _value.enabled = showNumber;
        }

        if (!showNumber)
        {
            return;
        }

        // Compare and display the rounded values, so tiny float changes don't
        // rewrite identical text.
        int displayCurrent = Mathf.RoundToInt(current);
        int displayMax = Mathf.RoundToInt(maximum);
        // Rounding hides small changes. For example, 49.6 and 50.4 both show as 50, so the text
        // isn't rebuilt.
        if (displayCurrent == _shownCurrent && displayMax == _shownMax)
        {
            return;
        }

        _shownCurrent = displayCurrent;
        _shownMax = displayMax;
        _value.text = displayCurrent.ToString(CultureInfo.InvariantCulture) + " / " +
                      displayMax.ToString(CultureInfo.InvariantCulture);
    }

    private static Text Label(RectTransform parent, string name, int size, Color color, TextAnchor anchor)
    {
        var childObject = new GameObject(name, typeof(RectTransform));
        var child = (RectTransform)childObject.transform;
        child.SetParent(parent, false);
        child.anchorMin = Vector2.zero;
        child.anchorMax = Vector2.one;
        child.offsetMin = child.offsetMax = Vector2.zero;

        var text = childObject.AddComponent<Text>();
        text.font = HudFont.Get();
        text.fontSize = size;
        text.fontStyle = FontStyle.Bold;
        text.alignment = anchor;
        text.color = color;
        text.raycastTarget = false;
        // Overflow stops text that is wider or taller than the bar from being clipped or wrapped.
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;

        var outline = childObject.AddComponent<Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
        // Offset is down and to the right, which gives a drop-shadow look behind the text.
        outline.effectDistance = new Vector2(1.5f, -1.5f);
        return text;
    }

    private static Image Stretch(RectTransform parent, string name, Sprite sprite, Color color)
    {
        var childObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        var child = (RectTransform)childObject.transform;
        child.SetParent(parent, false);
        child.anchorMin = Vector2.zero;
        child.anchorMax = Vector2.one;
        child.offsetMin = child.offsetMax = Vector2.zero;

        var image = childObject.GetComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private static void Edge(RectTransform parent, Vector2 min, Vector2 max, Vector2 size)
    {
        var edgeObject = new GameObject("Edge", typeof(RectTransform), typeof(Image));
        var edge = (RectTransform)edgeObject.transform;
        edge.SetParent(parent, false);
        edge.anchorMin = min;
        edge.anchorMax = max;
        // The pivot is set to the anchored side, so sizeDelta grows the strip inward from that
        // edge.
        edge.pivot = min;
        edge.sizeDelta = size;
        edge.anchoredPosition = Vector2.zero;

        var image = edgeObject.GetComponent<Image>();
        image.sprite = HudSprites.White;
        image.color = EdgeColor;
        image.raycastTarget = false;
    }
}
