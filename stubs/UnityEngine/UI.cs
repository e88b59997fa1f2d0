// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro): components that keep
// what was set; text set on them is shown by the host's `screen`, and Button.onClick really invokes its listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public abstract partial class UnityEventBase { }
    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which counts the listeners set in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }
    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 a) { foreach (var c in m_calls.ToArray()) c(a); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { public virtual bool IsActive() => isActiveAndEnabled; }
    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go;
        /// <summary>
        /// Always false in this stub, whereas Unity reports whether the pointer is over a UI
        /// object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        public bool IsPointerOverGameObject(int id) => false;
        /// <summary>
        /// This stub only clears the list and never adds hits, unlike Unity, which fills it with
        /// every raycast result under the pointer.
        /// </summary>
        public void RaycastAll(PointerEventData data, List<RaycastResult> results) { results.Clear(); }
    }
    public partial class BaseEventData { public BaseEventData(EventSystem es) { } public void Use() { used = true; } public bool used { get; private set; } }
    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem es) : base(es) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public Vector2 scrollDelta { get; set; }
    }
    public partial struct RaycastResult { public GameObject gameObject { get; set; } public float distance { get; set; } }
    public partial interface IEventSystemHandler { }
    public partial interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public partial interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public partial interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public partial interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public partial interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public partial interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public partial interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual Material materialForRendering => material;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>
        /// The dirty methods are empty here, whereas Unity marks the graphic for a layout or mesh
        /// rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        /// <summary>
        /// This stub sets the color property at once and ignores the duration, whereas Unity tweens
        /// the CanvasRenderer color over time and leaves color itself unchanged.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { Color c = color; c.a = alpha; color = c; }
        public void CrossFadeColor(Color target, float duration, bool ignoreTimeScale, bool useAlpha) { color = target; }
    }
    public abstract partial class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        /// <summary>
        /// Empty in this stub, whereas Unity resizes the rect to the sprite's pixel size.
        /// </summary>
        public void SetNativeSize() { }
    }
    public partial class RawImage : MaskableGraphic { public Texture texture { get; set; } public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1); public void SetNativeSize() { } }
    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        /// <summary>
        /// A rough guess of 0.55 × fontSize per character, so "abcd" at size 14 gives 30.8, whereas
        /// Unity measures the real glyphs.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * 0.55f;
        public float preferredHeight => fontSize * 1.2f;
    }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; }
        /// <summary>
        /// Empty here, whereas Unity makes this object the current selection of the EventSystem.
        /// </summary>
        public virtual void Select() { }
        public bool IsInteractable() => interactable;
    }
    public partial struct ColorBlock { public Color normalColor { get; set; } public Color highlightedColor { get; set; } public Color pressedColor { get; set; } public Color selectedColor { get; set; } public Color disabledColor { get; set; } public float colorMultiplier { get; set; } public float fadeDuration { get; set; } public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.1f }; }
    public partial struct Navigation { public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 } public Mode mode { get; set; } public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic }; }
    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
    public partial class Toggle : Selectable
    {
        public partial class ToggleEvent : UnityEvent<bool> { }
        private bool m_on;
        /// <summary>
        /// The group is ignored here: turning a toggle on does not turn off the others in its
        /// ToggleGroup, as Unity does.
        /// </summary>
        public bool isOn { get => m_on; set { if (m_on == value) return; m_on = value; onValueChanged.Invoke(value); } }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public ToggleGroup group { get; set; }
        public void SetIsOnWithoutNotify(bool v) => m_on = v;
    }
    public partial class ToggleGroup : UIBehaviour { public bool allowSwitchOff { get; set; } }
    public partial class Slider : Selectable
    {
        public partial class SliderEvent : UnityEvent<float> { }
        private float m_value;
        public float minValue { get; set; } public float maxValue { get; set; } = 1f; public bool wholeNumbers { get; set; }
        /// <summary>
        /// wholeNumbers is ignored, so 2.6 stays 2.6, whereas Unity would round it to 3.
        /// </summary>
        public float value { get => m_value; set { float v = Mathf.Clamp(value, minValue, maxValue); if (m_value == v) return; m_value = v; onValueChanged.Invoke(v); } }
        public float normalizedValue { get => Mathf.InverseLerp(minValue, maxValue, value); set => this.value = Mathf.Lerp(minValue, maxValue, value); }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get; set; } public RectTransform handleRect { get; set; }
        /// <summary>
        /// No clamping in this stub, whereas Unity's SetValueWithoutNotify also clamps to the min
        /// and max.
        /// </summary>
        public void SetValueWithoutNotify(float v) => m_value = v;
    }
    public partial class Scrollbar : Selectable { public float value { get; set; } public float size { get; set; } }
    public partial class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; } public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } public bool vertical { get; set; } = true;
        public float verticalNormalizedPosition { get; set; } = 1f; public float horizontalNormalizedPosition { get; set; }
        public Vector2 normalizedPosition { get; set; } public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; } public Scrollbar horizontalScrollbar { get; set; }
    }
    public partial class InputField : Selectable
    {
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        private string m_text = "";
        /// <summary>
        /// This stub fires onValueChanged on every set, even when the text is unchanged, and
        /// ignores characterLimit, whereas Unity skips unchanged text and cuts it to the limit.
        /// </summary>
        public string text { get => m_text; set { m_text = value ?? ""; onValueChanged.Invoke(m_text); } }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public bool isFocused { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
    }
    public partial class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public partial class RectMask2D : UIBehaviour { }
    public partial class Outline : Shadow { }
    public partial class Shadow : UIBehaviour { public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f); public Vector2 effectDistance { get; set; } = new Vector2(1, -1); public bool useGraphicAlpha { get; set; } = true; }
    public abstract partial class LayoutGroup : UIBehaviour { public RectOffset padding { get; set; } = new RectOffset(); public TextAnchor childAlignment { get; set; } }
    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup { public float spacing { get; set; } public bool childForceExpandWidth { get; set; } = true; public bool childForceExpandHeight { get; set; } = true; public bool childControlWidth { get; set; } = true; public bool childControlHeight { get; set; } = true; public bool childScaleWidth { get; set; } public bool childScaleHeight { get; set; } }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class GridLayoutGroup : LayoutGroup { public enum Constraint { Flexible, FixedColumnCount, FixedRowCount } public Vector2 cellSize { get; set; } = new Vector2(100, 100); public Vector2 spacing { get; set; } public Constraint constraint { get; set; } public int constraintCount { get; set; } = 2; }
    public partial class LayoutElement : UIBehaviour { public float minWidth { get; set; } = -1; public float minHeight { get; set; } = -1; public float preferredWidth { get; set; } = -1; public float preferredHeight { get; set; } = -1; public float flexibleWidth { get; set; } = -1; public float flexibleHeight { get; set; } = -1; public bool ignoreLayout { get; set; } }
    public partial class ContentSizeFitter : UIBehaviour { public enum FitMode { Unconstrained, MinSize, PreferredSize } public FitMode horizontalFit { get; set; } public FitMode verticalFit { get; set; } }
    public partial class CanvasScaler : UIBehaviour { public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize } public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink } public ScaleMode uiScaleMode { get; set; } public Vector2 referenceResolution { get; set; } = new Vector2(800, 600); public float matchWidthOrHeight { get; set; } public ScreenMatchMode screenMatchMode { get; set; } public float scaleFactor { get; set; } = 1f; }
    public partial class GraphicRaycaster : UIBehaviour { }
    public static partial class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform r) { } public static void MarkLayoutForRebuild(RectTransform r) { } }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, MidlineLeft = 4609, MidlineRight = 4612, Baseline = 2050, CenterGeoAligned = 34050 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public partial class TMP_FontAsset : ScriptableObject { public Font sourceFontFile { get; set; } public Material material { get; set; } public static TMP_FontAsset CreateFontAsset(Font font) { var a = CreateInstance<TMP_FontAsset>(); a.sourceFontFile = font; a.name = font?.name; return a; } }
    public partial class TMP_SpriteAsset : ScriptableObject { }
    public abstract partial class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public Color faceColor { get; set; } = Color.white;
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public Vector4 margin { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public float preferredWidth => (text ?? "").Length * fontSize * 0.55f;
        public float preferredHeight => fontSize * 1.2f;
        public Bounds textBounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));
        public int maxVisibleCharacters { get; set; } = 99999;
        /// <summary>
        /// Always false here, whereas TMP reports whether the text overflows its container.
        /// </summary>
        public bool isTextOverflowing => false;
        public virtual void SetText(string t) => text = t;
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) => new Vector2((t ?? "").Length * fontSize * 0.55f, fontSize * 1.2f);
        /// <summary>
        /// The width and height limits are ignored here, so wrapping never changes the result.
        /// </summary>
        public Vector2 GetPreferredValues(string t, float w, float h) => GetPreferredValues(t);
    }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }
    public partial class TMP_InputField : Selectable
    {
        public partial class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public partial class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        private string m_text = "";
        /// <summary>
        /// As with InputField, this stub fires on every set and ignores characterLimit.
        /// </summary>
        public string text { get => m_text; set { m_text = value ?? ""; onValueChanged.Invoke(m_text); } }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public bool isFocused { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
        public void SetTextWithoutNotify(string t) => m_text = t ?? "";
    }
}
