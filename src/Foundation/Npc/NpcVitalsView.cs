/*
 * Draws bars over an NPC health display: five life segments, a stamina bar and a mana bar below,
 * and five touki segments laid over the life row, while hiding the vanilla bars. Attach builds a
 * view or reuses a parked one under the anchor's parent, places it on the anchor's top edge and
 * adds it to the static Views list. RenderAll walks that list. Each view re-reads its reserves
 * from the network data about every 0.1 s, then fills the bars, and destroys itself once its actor
 * is gone. Release removes a view from the list and parks it under another transform for later
 * reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc;

internal sealed class NpcVitalsView : MonoBehaviour
{
    private const int Blocks = 5;
    private const float Width = 150f;
    private const float Gap = 2f;
    private const float LifeHeight = 8f;
    private const float ThinHeight = 4f;
    private static readonly Color Back = new(0.04f, 0.04f, 0.04f, 0.8f);
    private static readonly Color Edge = new(0f, 0f, 0f, 1f);
    private static readonly Color Life = new(0.89f, 0.29f, 0.29f);
    private static readonly Color LifeLow = new(1f, 0.55f, 0.2f);
    private static readonly Color Stamina = new(0.94f, 0.62f, 0.15f);
    private static readonly Color Mana = new(0.22f, 0.54f, 0.87f);
    private static readonly Color Touki = new(0.98f, 0.78f, 0.46f);

    private static Sprite _white;
    private static readonly List<NpcVitalsView> Views = new();

    private Character _actor;
    private ZNetView _networkView;
    private RectTransform _root;
    private readonly GameObject[] _vanilla = new GameObject[4];
    private readonly Image[] _life = new Image[Blocks];
    private Image _stamina, _mana;
    private readonly Image[] _touki = new Image[Blocks];
    private GameObject _staminaBox, _manaBox;
    private readonly GameObject[] _toukiBox = new GameObject[Blocks];
    private bool _shown;
    internal bool IsShown => _shown;
    internal RectTransform Bounds => _root;

    internal static NpcVitalsView Attach(Character actor, RectTransform anchor,
        GameObject slow, GameObject fast, GameObject friendly, GameObject text, NpcVitalsView reuse)
    {
        // Players, missing actors and anchors without a parent get no view.
        if (actor == null || actor is Player || anchor == null || anchor.parent == null) { return null; }
        Transform existing = anchor.parent.Find("MT_NpcVitals");
        // A view already present under this parent is returned as it is: it is not rebound, and
        // the reuse argument is left untouched.
        if (existing != null) { return existing.GetComponent<NpcVitalsView>(); }
        NpcVitalsView view = reuse;
        if (view == null)
        {
            GameObject go = new("MT_NpcVitals", typeof(RectTransform));
            go.transform.SetParent(anchor.parent, false);
            view = go.AddComponent<NpcVitalsView>();
            view.Build();
        }
        else
        {
            view.transform.SetParent(anchor.parent, false);
        }
        view._vanilla[0] = slow;
        view._vanilla[1] = fast;
        view._vanilla[2] = friendly;
        view._vanilla[3] = text;
        view.Bind(actor, anchor);
        return view;
    }

    internal static void RenderAll()
    {
        for (int i = Views.Count - 1; i >= 0; i--)
        {
            if (Views[i] != null) { Views[i].Render(); }
        }
    }

    private void Bind(Character actor, RectTransform anchor)
    {
        _actor = actor;
        _networkView = actor.GetComponent<ZNetView>();
        // Resetting _nextRead to zero makes the next Render read at once and pick a random stagger
        // for later reads.
        _nextRead = 0f;
        _hasStamina = _hasMana = _hasTouki = false;
        _root.anchorMin = anchor.anchorMin;
        _root.anchorMax = anchor.anchorMax;
        _root.pivot = new Vector2(0.5f, 1f);
        // Lifts the root from the anchor's pivot to its top edge; for example, height 20 with
        // pivot y 0.5 gives an offset of 10 up.
        _root.anchoredPosition = anchor.anchoredPosition + new Vector2(0f, anchor.rect.height * (1f - anchor.pivot.y));
        Views.Add(this);
        // A bound view starts hidden until Render decides whether any reserve justifies showing
        // it.
        Show(false);
    }

    internal void Release(Transform parking)
    {
        Views.Remove(this);
        _actor = null;
        _networkView = null;
        for (int i = 0; i < _vanilla.Length; i++) { _vanilla[i] = null; }
        _shown = false;
        // Once off the list, RenderAll no longer touches the parked view.
        transform.SetParent(parking, false);
    }

    private void Build()
    {
        if (_white == null)
        {
            // All views share one sprite cut from Unity's white texture, and it is created only
            // once.
            _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        }
        _root = (RectTransform)transform;
        // The root is 150 wide and 8 + 4 + 2×2 = 16 high.
        _root.sizeDelta = new Vector2(Width, LifeHeight + ThinHeight + 2f * Gap);
        // Each life cell is (150 − 4×2) / 5 = 28.4 wide.
        const float cell = (Width - (Blocks - 1) * Gap) / Blocks;
        for (int i = 0; i < Blocks; i++)
        {
            _life[i] = Bar(-Width / 2f + i * (cell + Gap), 0f, cell, LifeHeight, Life, out _);
        }
        // Each thin bar is (150 − 6) / 2 = 72 wide; mana starts at −75 + 72 + 6 = 3 and ends at
        // 75, leaving a gap of 6 after stamina.
        const float half = (Width - 3f * Gap) / 2f;
        _stamina = Bar(-Width / 2f, -(LifeHeight + Gap), half, ThinHeight, Stamina, out _staminaBox);
        _mana = Bar(-Width / 2f + half + 3f * Gap, -(LifeHeight + Gap), half, ThinHeight, Mana, out _manaBox);
        for (int i = 0; i < Blocks; i++)
        {
            // Touki cells share the life cells' rects and are created later, so they draw on top.
            // Their background and outline are turned off, so life shows through the unfilled
            // parts.
            _touki[i] = Bar(-Width / 2f + i * (cell + Gap), 0f, cell, LifeHeight, Touki, out _toukiBox[i]);
            _toukiBox[i].GetComponent<Image>().color = Color.clear;
            _toukiBox[i].GetComponent<Outline>().enabled = false;
        }
    }

    private Image Bar(float x, float y, float width, float height, Color color, out GameObject box)
    {
        box = new("bar", typeof(RectTransform), typeof(Image), typeof(Outline));
        box.transform.SetParent(_root, false);
        RectTransform rect = (RectTransform)box.transform;
        // Anchoring at the top centre with a top-left pivot makes x an offset from the centre and
        // y go downward as it turns negative.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        Image back = box.GetComponent<Image>();
        back.color = Back;
        back.raycastTarget = false;
        Outline outline = box.GetComponent<Outline>();
        outline.effectColor = Edge;
        outline.effectDistance = new Vector2(1f, -1f);
        GameObject fill = new("fill", typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(box.transform, false);
        RectTransform fillRect = (RectTransform)fill.transform;
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
        Image image = fill.GetComponent<Image>();
        image.sprite = _white;
        image.color = color;
        image.raycastTarget = false;
        image.type = Image.Type.Filled;
        image.fillMethod = Image.FillMethod.Horizontal;
        image.fillOrigin = (int)Image.OriginHorizontal.Left;
        return image;
    }

    private void Render()
    {
        if (_actor == null) { Destroy(gameObject); return; }
        if (Time.unscaledTime >= _nextRead) { ReadReserves(); }
        bool hasStamina = _hasStamina;
        bool hasMana = _hasMana;
        bool hasTouki = _hasTouki;
        // Bosses never get this view. Other NPCs show it only when a reserve was read or
        // NpcVitals.AlwaysShow asks for it.
        bool yell = !_actor.m_boss && (hasStamina || hasMana || hasTouki || NpcVitals.AlwaysShow(_actor));
        if (yell != _shown) { Show(yell); }
        if (!yell) { return; }
        for (int i = 0; i < _vanilla.Length; i++)
        {
            // Vanilla bars are switched off on every shown frame, so any that get reactivated are
            // hidden again.
            if (_vanilla[i] != null && _vanilla[i].activeSelf) { _vanilla[i].SetActive(false); }
        }
        float fraction = _actor.GetHealthPercentage();
        // The life color switches to the low color below 30% health.
        Color lifeColor = fraction < 0.3f ? LifeLow : Life;
        for (int i = 0; i < Blocks; i++)
        {
            // Spreads health over five segments; for example, 0.5 gives 2.5, so segments 0 and 1
            // are full, segment 2 is half full and segments 3 and 4 are empty.
            _life[i].fillAmount = Mathf.Clamp01(fraction * Blocks - i);
            if (_life[i].color != lifeColor) { _life[i].color = lifeColor; }
        }
        Toggle(_staminaBox, hasStamina);
        if (hasStamina) { _stamina.fillAmount = _staminaFill; }
        Toggle(_manaBox, hasMana);
        if (hasMana) { _mana.fillAmount = _manaFill; }
        for (int i = 0; i < Blocks; i++)
        {
            Toggle(_toukiBox[i], hasTouki);
            if (hasTouki) { _touki[i].fillAmount = Mathf.Clamp01(_toukiFill * Blocks - i); }
        }
    }

    private const float ReadInterval = 0.1f;
    private float _nextRead;
    private bool _hasStamina, _hasMana, _hasTouki;
    private float _staminaFill, _manaFill, _toukiFill;

    private void ReadReserves()
    {
        // The first read after binding waits a random part of the interval so reads spread across
        // views. Later reads follow every 0.1 s of unscaled time.
        _nextRead = Time.unscaledTime + (_nextRead <= 0f ? UnityEngine.Random.value * ReadInterval : ReadInterval);
        ZDO zdo = _networkView != null && _networkView.IsValid() ? _networkView.GetZDO() : null;
        // Without ZNet the clock is NaN, and the zdo is null when the network view is missing or
        // invalid; both are passed to TryRead as they are.
        float clock = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : float.NaN;
        _hasStamina = NpcVitals.TryRead(zdo, NpcVitalKind.Stamina, clock, out float stamina, out float staminaMax);
        _hasMana = NpcVitals.TryRead(zdo, NpcVitalKind.Mana, clock, out float mana, out float manaMax);
        // Touki counts only when its value is positive, so an empty reserve hides the touki row.
        _hasTouki = NpcVitals.TryRead(zdo, NpcVitalKind.Touki, clock, out float touki, out float toukiMax) && touki > 0f;
        // Stamina and mana ratios are not clamped here; Image.fillAmount clamps them to 0–1 when
        // they are assigned.
        _staminaFill = _hasStamina ? stamina / staminaMax : 0f;
        _manaFill = _hasMana ? mana / manaMax : 0f;
        _toukiFill = _hasTouki ? Mathf.Clamp01(touki / toukiMax) : 0f;
    }

    private static void Toggle(GameObject go, bool on)
    {
        if (go.activeSelf != on) { go.SetActive(on); }
    }

    private void Show(bool visible)
    {
        _shown = visible;
        for (int i = 0; i < _root.childCount; ++i)
        {
            _root.GetChild(i).gameObject.SetActive(visible);
        }
        // Hiding restores only the slow and fast vanilla bars; the friendly and text objects stay
        // as Render left them.
        if (!visible && _vanilla[0] != null) { _vanilla[0].SetActive(true); }
        if (!visible && _vanilla[1] != null) { _vanilla[1].SetActive(true); }
    }

    private void OnDestroy()
    {
        // Removing the view here stops RenderAll from reaching views that were destroyed without
        // Release.
        Views.Remove(this);
    }
}
