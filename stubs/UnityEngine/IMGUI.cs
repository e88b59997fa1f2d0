// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine.IMGUIModule): nothing is rendered; drawn text is
// recorded with its place for the host's `screen`; the host's `click`/`type` answer buttons and text fields by label, a
// click also moves the pointer to where that text was drawn and presses it there, and a `drag` presses it at one text,
// moves it to another and lets go there, a frame each; a turned wheel scrolls where the pointer is (each frame: Layout,
// key, mouse, then Repaint passes; groups clip).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The GUI class keeps the frame's recorded text and rects, the queued host clicks, drag and
    /// typing, and the focused field name in static fields. The host moves them along with
    /// BeginFrame, NextPass, BeginBehaviour and EndFrame. BeginFrame builds the frame's queue of
    /// passes from Input and the queued actions. Button, Toggle and Field answer from Event.current
    /// and those queues. EndFrame keeps the recorded text as LastFrameText, which Pointed searches
    /// in the next frame to find where a click or drag lands. Styles, skins and layout options hold
    /// their settings, but nothing here is sized or placed beyond one fixed text measure.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed partial class Event
    {
        /// <summary>
        /// Outside any pass this is a Repaint event, unlike Unity, where Event.current is null
        /// outside OnGUI.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// Only a key name is parsed, ignoring case, and an unknown name gives KeyCode.None.
        /// Unity's modifier prefixes such as ^ or # are not read here.
        /// </summary>
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown, keyCode = Enum.TryParse(key, true, out KeyCode k) ? k : KeyCode.None };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public partial class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent Temp(string t) => new GUIContent(t);
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        public Texture2D[] scaledBackgrounds { get; set; }
    }

    public partial class RectOffset
    {
        public int left { get; set; } public int right { get; set; } public int top { get; set; } public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
    }

    public partial class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        /// <summary>
        /// This is a fixed 1.2 times the font size, with 13 when the size is 0, so 13 gives 15.6.
        /// Unity takes the line height from the font.
        /// </summary>
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        public GUIStyle(string styleName) { name = styleName; }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        /// <summary>A plain text measure: 0.55 of the font size a character, lineHeight a line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string t = Plain(content?.text ?? "");
            string[] lines = t.Split('\n');
            float w = lines.Max(l => l.Length) * (fontSize > 0 ? fontSize : 13) * 0.55f;
            return new Vector2(w + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            Vector2 s = CalcSize(content);
            if (!wordWrap || width <= 0f || s.x <= width) return s.y;
            // With wrapping on, the one-line width is cut into width-sized lines and then rounded
            // up. For example, a 143-wide text with no padding in a 50-wide box gives ceil(2.86) =
            // 3 lines, or 46.8 at size 13.
            return Mathf.Ceil((s.x - padding.horizontal) / Mathf.Max(1f, width - padding.horizontal)) * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(content?.text, position);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the style's background.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID) => GUI.Record(content?.text, position);
        internal static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", "");
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle("box");
        public GUIStyle label { get; set; } = new GUIStyle("label");
        public GUIStyle button { get; set; } = new GUIStyle("button");
        public GUIStyle toggle { get; set; } = new GUIStyle("toggle");
        public GUIStyle textField { get; set; } = new GUIStyle("textfield");
        public GUIStyle textArea { get; set; } = new GUIStyle("textarea");
        public GUIStyle window { get; set; } = new GUIStyle("window");
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle("horizontalslider");
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle("horizontalsliderthumb");
        public GUIStyle verticalSlider { get; set; } = new GUIStyle("verticalslider");
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle("verticalsliderthumb");
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle("horizontalscrollbar");
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle("verticalscrollbar");
        public GUIStyle scrollView { get; set; } = new GUIStyle("scrollview");
        public GUISettings settings { get; } = new GUISettings();
        public GUIStyle GetStyle(string styleName) => new GUIStyle(styleName);
        /// <summary>
        /// Both lookups make a new style for any name. Unity's FindStyle gives null for a name the
        /// skin lacks.
        /// </summary>
        public GUIStyle FindStyle(string styleName) => new GUIStyle(styleName);
    }
    public sealed partial class GUISettings { public Color cursorColor { get; set; } public Color selectionColor { get; set; } public float cursorFlashSpeed { get; set; } }

    public static partial class GUI
    {
        private static List<string> s_frame = new List<string>();
        private static List<string> s_last = new List<string>();
        private static readonly List<string> s_clicks = new List<string>();
        private static string s_typed;
        private static string s_nextControl, s_focused;
        private static bool s_textFieldSeen;
        private static readonly HashSet<string> s_namedFields = new HashSet<string>();
        private static readonly Stack<Vector2> s_groups = new Stack<Vector2>();
        private static List<Rect> s_frameRects = new List<Rect>(), s_lastRects = new List<Rect>();
        private static readonly Queue<Event> s_passes = new Queue<Event>();
        private static string s_pointed;
        private static string s_dragFrom, s_dragTo;
        private static int s_dragStep;
        private static Vector2 s_dragStart, s_dragEnd;
        private static readonly Stack<Rect> s_clips = new Stack<Rect>();
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        /// <summary>Host: clicks, on the next frame, the first button whose label holds text.</summary>
        public static void QueueClick(string text) => s_clicks.Add(text);
        /// <summary>Host: in the next three frames, a left MouseDown where the first text was drawn in the last frame, a
        /// MouseDrag to where the second was drawn, and a MouseUp there.</summary>
        public static void QueueDrag(string from, string to) { s_dragFrom = from; s_dragTo = to; s_dragStep = 0; }
        /// <summary>Host: types text into the focused text field (or the first one drawn) on the next frame.</summary>
        public static void QueueTyping(string text) => s_typed = text;
        /// <summary>Host: the text drawn in the last frame.</summary>
        public static IReadOnlyList<string> LastFrameText => s_last;
        internal static void Record(string text) => Record(text, new Rect(-1f, -1f, 0f, 0f));
        /// <summary>Text and its screen rect, kept from the Repaint pass only (each frame has one).</summary>
        internal static void Record(string text, Rect r)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            Vector2 origin = Vector2.zero;
            foreach (Vector2 g in s_groups) origin += g;
            var screen = new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);
            // Text wholly outside the enclosing groups is clipped away, as the engine does.
            if (r.width > 0f && s_clips.Count > 0 && !s_clips.Peek().Overlaps(screen)) return;
            s_frame.Add(GUIStyle.Plain(text));
            s_frameRects.Add(screen);
        }
        /// <summary>A frame's OnGUI passes: Layout, one KeyDown per key pressed, a MouseDown at the mouse for a button pressed,
        /// a ScrollWheel there for a wheel turned, a MouseDown/MouseUp at the text that a queued click names (drawn in the last frame), a queued drag's step, then Repaint, as the
        /// engine sends them; each carries the Shift/Control/Alt held.</summary>
        internal static void BeginFrame()
        {
            s_frame = new List<string>(); s_frameRects = new List<Rect>(); s_textFieldSeen = false; s_namedFields.Clear(); s_passes.Clear(); s_pointed = null;
            EventModifiers mods = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
                | (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
                | (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);
            s_passes.Enqueue(new Event { type = EventType.Layout, mousePosition = Input.mousePosition, modifiers = mods });
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                if (k != KeyCode.None && k < KeyCode.Mouse0 && Input.GetKeyDown(k)) s_passes.Enqueue(new Event { type = EventType.KeyDown, keyCode = k, mousePosition = Input.mousePosition, modifiers = mods });
            int button = Input.GetMouseButtonDown(0) ? 0 : Input.GetMouseButtonDown(1) ? 1 : Input.GetMouseButtonDown(2) ? 2 : -1;
            if (button >= 0) s_passes.Enqueue(new Event { type = EventType.MouseDown, button = button, clickCount = 1, mousePosition = Input.mousePosition, modifiers = mods });
            // A turned wheel scrolls at the pointer; IMGUI counts down as positive, the opposite of Input.mouseScrollDelta.
            if (Input.mouseScrollDelta.y != 0f) s_passes.Enqueue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -Input.mouseScrollDelta.y), mousePosition = Input.mousePosition, modifiers = mods });
            foreach (string click in s_clicks)
                if (Pointed(click, out Vector2 point))
                {
                    // The pointer moves there and stays, as a player's click leaves it.
                    Input.mousePosition = point;
                    s_passes.Enqueue(new Event { type = EventType.MouseDown, button = 0, clickCount = 1, mousePosition = point, modifiers = mods });
                    s_passes.Enqueue(new Event { type = EventType.MouseUp, button = 0, clickCount = 1, mousePosition = point, modifiers = mods });
                    s_pointed = click;
                    break;
                }
            if (s_dragFrom != null && (s_dragStep > 0 || Pointed(s_dragFrom, out s_dragStart) && Pointed(s_dragTo, out s_dragEnd)))
            {
                EventType type = s_dragStep == 0 ? EventType.MouseDown : s_dragStep == 1 ? EventType.MouseDrag : EventType.MouseUp;
                s_passes.Enqueue(new Event { type = type, button = 0, clickCount = 1, mousePosition = s_dragStep == 0 ? s_dragStart : s_dragEnd, delta = s_dragStep == 1 ? s_dragEnd - s_dragStart : Vector2.zero, modifiers = mods });
                if (++s_dragStep == 3) s_dragFrom = null;
            }
            else s_dragFrom = null;
            s_passes.Enqueue(new Event { type = EventType.Repaint, mousePosition = Input.mousePosition, modifiers = mods });
            Event.current = s_passes.Dequeue();
        }
        /// <summary>Moves to the frame's next OnGUI pass; false after Repaint. A click taken by the mouse passes is spent.</summary>
        internal static bool NextPass()
        {
            if (s_passes.Count == 0) return false;
            // Once only Repaint is left, the click that the mouse passes carried out is taken off
            // the queue, so Clicked cannot press a second button on it.
            if (s_passes.Count == 1 && s_pointed != null) { s_clicks.Remove(s_pointed); s_pointed = null; }
            Event.current = s_passes.Dequeue();
            return true;
        }
        /// <summary>Where the text was drawn; "TEXT #N" names its N-th drawing when the same text stands several times.</summary>
        private static bool Pointed(string text, out Vector2 point)
        {
            int found = -1, skip = 0, mark = text.LastIndexOf(" #", StringComparison.Ordinal);
            // For example, "Save #2" looks for the second drawing of "Save". A trailing " #0" or a
            // non-number is left as part of the text.
            if (mark > 0 && int.TryParse(text.Substring(mark + 2), out int nth) && nth > 0) { skip = nth - 1; text = text.Substring(0, mark); }
            for (int i = 0, seen = 0; i < s_last.Count && found < 0; i++)
                if (string.Equals(s_last[i], text, StringComparison.OrdinalIgnoreCase) && s_lastRects[i].width > 0f && seen++ == skip) found = i;
            for (int i = 0, seen = 0; i < s_last.Count && found < 0; i++)
                if (s_last[i].IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 && s_lastRects[i].width > 0f && seen++ == skip) found = i;
            point = found >= 0 ? s_lastRects[found].center : default;
            return found >= 0;
        }
        internal static void BeginBehaviour() { GUIUtility.s_controlID = 0; foreach (Vector2 g in s_groups) Event.current.mousePosition += g; color = Color.white; backgroundColor = Color.white; contentColor = Color.white; enabled = true; matrix = Matrix4x4.identity; s_groups.Clear(); s_clips.Clear(); }
        /// <summary>
        /// Typing stays queued until a frame that has drawn a text field. A focused name that no
        /// field used this frame is dropped.
        /// </summary>
        internal static void EndFrame() { if (s_focused != null && !s_namedFields.Contains(s_focused)) s_focused = null; s_last = s_frame; s_lastRects = s_frameRects; s_clicks.Clear(); if (s_typed != null && s_textFieldSeen) s_typed = null; }
        /// <summary>A button is pressed by a left click released inside its rect (the mouse passes of a `click`).</summary>
        internal static bool Pressed(Rect r)
        {
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseUp || e.button != 0 || !r.Contains(e.mousePosition)) return false;
            e.Use(); changed = true;
            return true;
        }
        /// <summary>A queued click whose text was not drawn in the last frame presses the button with that label.</summary>
        internal static bool Clicked(string label)
        {
            if (!enabled || string.IsNullOrEmpty(label) || s_pointed != null || Event.current.type == EventType.Layout) return false;
            string plain = GUIStyle.Plain(label);
            for (int i = 0; i < s_clicks.Count; i++)
                if (plain.IndexOf(s_clicks[i], StringComparison.OrdinalIgnoreCase) >= 0) { s_clicks.RemoveAt(i); changed = true; return true; }
            return false;
        }
        /// <summary>A text field: a left click in its rect (or a queued click naming it, as an empty field shows no text) gives it the
        /// keyboard, so typing goes there and GetNameOfFocusedControl names it (a field without a name is focused as none).</summary>
        internal static string Field(string text, Rect r = default)
        {
            string name = s_nextControl; s_nextControl = null;
            if (Event.current.type == EventType.Layout) return text ?? "";
            if (name != null) s_namedFields.Add(name);
            Event e = Event.current;
            if (enabled && (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition) || name != null && s_pointed == null && s_clicks.RemoveAll(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)) > 0))
            {
                s_focused = name;
                if (e.type == EventType.MouseDown) e.Use();
            }
            bool target = s_typed != null && (s_focused != null ? name == s_focused : !s_textFieldSeen);
            s_textFieldSeen = true;
            if (target) { text = s_typed; s_typed = null; changed = true; }
            Record(text);
            return text ?? "";
        }

        public static void Label(Rect r, string text) => Record(text, r);
        public static void Label(Rect r, string text, GUIStyle style) => Record(text, r);
        public static void Label(Rect r, GUIContent content) => Record(content?.text, r);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record(content?.text, r);
        public static void Label(Rect r, Texture image) { }
        public static void Label(Rect r, Texture image, GUIStyle style) { }
        public static void Box(Rect r, string text) => Record(text, r);
        public static void Box(Rect r, string text, GUIStyle style) => Record(text, r);
        public static void Box(Rect r, GUIContent content) => Record(content?.text, r);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record(content?.text, r);
        public static void Box(Rect r, Texture image) { }
        public static void Box(Rect r, Texture image, GUIStyle style) { }
        public static bool Button(Rect r, string text) { Record(text, r); return Pressed(r) || Clicked(text); }
        public static bool Button(Rect r, string text, GUIStyle style) { Record(text, r); return Pressed(r) || Clicked(text); }
        public static bool Button(Rect r, GUIContent content) { Record(content?.text, r); return Pressed(r) || Clicked(content?.text ?? content?.tooltip); }
        public static bool Button(Rect r, GUIContent content, GUIStyle style) { Record(content?.text, r); return Pressed(r) || Clicked(string.IsNullOrEmpty(content?.text) ? content?.tooltip : content.text); }
        public static bool Button(Rect r, Texture image) => Pressed(r);
        public static bool Button(Rect r, Texture image, GUIStyle style) => Pressed(r);
        /// <summary>
        /// This is true once for each click. Unity's repeat button stays true on every frame while
        /// the mouse is held down.
        /// </summary>
        public static bool RepeatButton(Rect r, string text) => Button(r, text);
        public static bool RepeatButton(Rect r, string text, GUIStyle style) => Button(r, text);
        public static bool Toggle(Rect r, bool value, string text) { Record(text, r); return Pressed(r) || Clicked(text) ? !value : value; }
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Toggle(r, value, text);
        public static bool Toggle(Rect r, bool value, GUIContent content) => Toggle(r, value, content?.text);
        public static bool Toggle(Rect r, bool value, GUIContent content, GUIStyle style) => Toggle(r, value, content?.text);
        /// <summary>
        /// Toolbar records its labels with no rect, so only a queued click naming one can select
        /// it. Unity also selects on a mouse press.
        /// </summary>
        public static int Toolbar(Rect r, int selected, string[] texts) { for (int i = 0; i < texts.Length; i++) { Record(texts[i]); if (Clicked(texts[i])) selected = i; } return selected; }
        public static int Toolbar(Rect r, int selected, string[] texts, GUIStyle style) => Toolbar(r, selected, texts);
        public static int SelectionGrid(Rect r, int selected, string[] texts, int xCount) => Toolbar(r, selected, texts);
        public static int SelectionGrid(Rect r, int selected, string[] texts, int xCount, GUIStyle style) => Toolbar(r, selected, texts);
        public static string TextField(Rect r, string text) => Field(text, r);
        public static string TextField(Rect r, string text, GUIStyle style) => Field(text, r);
        public static string TextField(Rect r, string text, int maxLength) { string t = Field(text, r); return t.Length > maxLength ? t.Substring(0, maxLength) : t; }
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) => TextField(r, text, maxLength);
        public static string TextArea(Rect r, string text) => Field(text, r);
        public static string TextArea(Rect r, string text, GUIStyle style) => Field(text, r);
        public static string TextArea(Rect r, string text, int maxLength, GUIStyle style) => TextField(r, text, maxLength);
        /// <summary>
        /// The plain text is recorded here, where Unity shows mask characters instead.
        /// </summary>
        public static string PasswordField(Rect r, string text, char mask) => Field(text, r);
        /// <summary>
        /// Sliders and scrollbars always return the value as given. In Unity, dragging the thumb
        /// changes it.
        /// </summary>
        public static float HorizontalSlider(Rect r, float value, float left, float right) => value;
        public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb) => value;
        public static float VerticalSlider(Rect r, float value, float top, float bottom) => value;
        public static float HorizontalScrollbar(Rect r, float value, float size, float left, float right) => value;
        public static float VerticalScrollbar(Rect r, float value, float size, float top, float bottom) => value;
        public static float VerticalScrollbar(Rect r, float value, float size, float top, float bottom, GUIStyle style) => value;
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) { }
        public static Rect Window(int id, Rect r, WindowFunction func, string text) { Record(text); func?.Invoke(id); return r; }
        public static Rect Window(int id, Rect r, WindowFunction func, string text, GUIStyle style) => Window(id, r, func, text);
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent content) => Window(id, r, func, content?.text);
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, r, func, content?.text);
        public static Rect ModalWindow(int id, Rect r, WindowFunction func, string text) => Window(id, r, func, text);
        public static Rect ModalWindow(int id, Rect r, WindowFunction func, string text, GUIStyle style) => Window(id, r, func, text);
        public delegate void WindowFunction(int id);
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
        public static void BringWindowToFront(int id) { }
        public static void FocusWindow(int id) { }
        public static void UnfocusWindow() { }
        public static void BeginGroup(Rect r)
        {
            Vector2 origin = Vector2.zero;
            foreach (Vector2 g in s_groups) origin += g;
            var clip = new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);
            if (s_clips.Count > 0) { Rect outer = s_clips.Peek(); clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, outer.xMin), Mathf.Max(clip.yMin, outer.yMin), Mathf.Min(clip.xMax, outer.xMax), Mathf.Min(clip.yMax, outer.yMax)); }
            s_clips.Push(clip);
            s_groups.Push(r.position);
            Event.current.mousePosition -= r.position;
        }
        public static void BeginGroup(Rect r, GUIStyle style) => BeginGroup(r);
        public static void BeginGroup(Rect r, string text, GUIStyle style) { Record(text); BeginGroup(r); }
        public static void BeginGroup(Rect r, GUIContent content, GUIStyle style) { Record(content?.text); BeginGroup(r); }
        public static void EndGroup() { if (s_groups.Count > 0) Event.current.mousePosition += s_groups.Pop(); if (s_clips.Count > 0) s_clips.Pop(); }
        /// <summary>
        /// Empty here. Unity's BeginClip clips drawing and shifts the coordinates the way a group
        /// does.
        /// </summary>
        public static void BeginClip(Rect r) { }
        public static void EndClip() { }
        /// <summary>
        /// The scroll position comes back unchanged, and nothing is offset or clipped. Unity's
        /// scroll view moves with its scrollbars and the wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV) => scroll;
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, GUIStyle h, GUIStyle v) => scroll;
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v) => scroll;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
        public static void SetNextControlName(string name) => s_nextControl = name;
        public static string GetNameOfFocusedControl() => s_focused ?? "";
        public static void FocusControl(string name) => s_focused = string.IsNullOrEmpty(name) ? null : name;
    }

    public static partial class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>A behaviour's controls are numbered from 1 in each OnGUI pass, in the order they ask, so a control keeps its id across passes.</summary>
        internal static int s_controlID;
        public static int GetControlID(FocusType focus) => ++s_controlID;
        public static int GetControlID(int hint, FocusType focus) => ++s_controlID;
        public static int GetControlID(int hint, FocusType focus, Rect r) => ++s_controlID;
        /// <summary>
        /// These return their input unchanged, even inside groups. Unity adds the group and window
        /// offsets.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 p) => p;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
        public static Rect GUIToScreenRect(Rect r) => r;
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) { }
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
        /// <summary>
        /// Does nothing here. Unity throws ExitGUIException to leave the GUI pass.
        /// </summary>
        public static void ExitGUI() { }
    }
    public enum FocusType { Native, Keyboard, Passive }

    public sealed partial class GUILayoutOption { internal GUILayoutOption() { } }

    public static partial class GUILayout
    {
        private static readonly GUILayoutOption s_opt = new GUILayoutOption();
        /// <summary>
        /// Every option call returns the same shared object and ignores its argument, so no size or
        /// expand setting takes effect.
        /// </summary>
        public static GUILayoutOption Width(float w) => s_opt;
        public static GUILayoutOption Height(float h) => s_opt;
        public static GUILayoutOption MinWidth(float w) => s_opt;
        public static GUILayoutOption MaxWidth(float w) => s_opt;
        public static GUILayoutOption MinHeight(float h) => s_opt;
        public static GUILayoutOption MaxHeight(float h) => s_opt;
        public static GUILayoutOption ExpandWidth(bool e) => s_opt;
        public static GUILayoutOption ExpandHeight(bool e) => s_opt;
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Label(GUIContent c, params GUILayoutOption[] o) => GUI.Record(c?.text);
        public static void Label(GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(c?.text);
        public static void Label(Texture image, params GUILayoutOption[] o) { }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] o) { }
        public static void Box(string text, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(text);
        public static void Box(GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(c?.text);
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] o) { }
        /// <summary>
        /// Layout buttons have no rect, so only a queued click can press them. A real mouse click
        /// never does.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] o) { GUI.Record(text); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) { GUI.Record(text); return GUI.Clicked(text); }
        public static bool Button(GUIContent c, params GUILayoutOption[] o) { GUI.Record(c?.text); return GUI.Clicked(c?.text); }
        public static bool Button(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { GUI.Record(c?.text); return GUI.Clicked(c?.text); }
        public static bool Button(Texture image, params GUILayoutOption[] o) => false;
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] o) => false;
        public static bool RepeatButton(string text, params GUILayoutOption[] o) => Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => GUI.Toggle(default, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Toggle(default, value, text);
        public static bool Toggle(bool value, GUIContent c, params GUILayoutOption[] o) => GUI.Toggle(default, value, c?.text);
        public static bool Toggle(bool value, GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Toggle(default, value, c?.text);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] o) => GUI.Toolbar(default, selected, texts);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] o) => GUI.Toolbar(default, selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] o) => GUI.Toolbar(default, selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] o) => GUI.Toolbar(default, selected, texts);
        public static string TextField(string text, params GUILayoutOption[] o) => GUI.Field(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Field(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => GUI.TextField(default, text, maxLength);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] o) => GUI.TextField(default, text, maxLength);
        public static string TextArea(string text, params GUILayoutOption[] o) => GUI.Field(text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Field(text);
        public static string PasswordField(string text, char mask, params GUILayoutOption[] o) => GUI.Field(text);
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] o) => value;
        public static float HorizontalSlider(float value, float left, float right, GUIStyle s, GUIStyle t, params GUILayoutOption[] o) => value;
        public static float VerticalSlider(float value, float top, float bottom, params GUILayoutOption[] o) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(text);
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record(text);
        public static void EndVertical() { }
        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void BeginArea(Rect r, string text) => GUI.Record(text);
        public static void BeginArea(Rect r, string text, GUIStyle style) => GUI.Record(text);
        public static void BeginArea(Rect r, GUIContent c, GUIStyle style) => GUI.Record(c?.text);
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysH, bool alwaysV, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, GUIStyle bg, params GUILayoutOption[] o) => scroll;
        public static void EndScrollView() { }
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string text, params GUILayoutOption[] o) => GUI.Window(id, r, func, text);
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Window(id, r, func, text);
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, GUIContent c, GUIStyle style, params GUILayoutOption[] o) => GUI.Window(id, r, func, c?.text);
    }

    public static partial class GUILayoutUtility
    {
        /// <summary>
        /// Every layout rect sits at the origin, and GetLastRect is empty. Unity gives the laid-out
        /// position during Repaint.
        /// </summary>
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] o) => new Rect(0, 0, width, height);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] o) => new Rect(0, 0, width, height);
        public static Rect GetRect(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { Vector2 s = style.CalcSize(c); return new Rect(0, 0, s.x, s.y); }
        public static Rect GetLastRect() => new Rect(0, 0, 0, 0);
    }
}
