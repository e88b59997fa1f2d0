// Stand-in for the Unity engine's input (UnityEngine.InputLegacyModule): key states that the host presses and holds, and the
// mouse that it moves and whose wheel it turns (each for one frame).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightApple = 309, RightCommand = 309, LeftApple = 310, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_releaseAfterFrame = new HashSet<KeyCode>();
        private static Vector2 s_mouseMove;
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        public static bool mousePresent => true;
        public static IMECompositionMode imeCompositionMode { get; set; }

        /// <summary>Host: presses a key for one frame.</summary>
        public static void Press(KeyCode k) { Hold(k); s_releaseAfterFrame.Add(k); }
        /// <summary>Host: holds a key down until Release.</summary>
        public static void Hold(KeyCode k) { if (s_held.Add(k)) s_down.Add(k); }
        public static void Release(KeyCode k) { if (s_held.Remove(k)) s_up.Add(k); }
        /// <summary>Host: moves the mouse by (dx, dy) pixels in this frame.</summary>
        public static void MoveMouse(float dx, float dy) { s_mouseMove = new Vector2(dx, dy); mousePosition += new Vector3(dx, dy, 0f); }
        internal static void EndFrame()
        {
            s_down.Clear(); s_up.Clear(); inputString = ""; s_mouseMove = Vector2.zero; mouseScrollDelta = Vector2.zero;
            foreach (var k in s_releaseAfterFrame) if (s_held.Remove(k)) s_up.Add(k);
            s_releaseAfterFrame.Clear();
        }

        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => s_up.Contains(k);
        /// <summary>
        /// A name that does not parse, such as Unity's "up" or "[1]", becomes KeyCode.None and so
        /// gives false in this stub, unlike Unity, which throws an ArgumentException for unknown
        /// key names.
        /// </summary>
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        /// <summary>
        /// Any other axis name gives 0 in this stub, unlike Unity, which throws an
        /// ArgumentException for an axis that is not set up in the Input Manager.
        /// </summary>
        public static float GetAxis(string axis) => axis == "Mouse ScrollWheel" ? mouseScrollDelta.y : axis == "Mouse X" ? s_mouseMove.x : axis == "Mouse Y" ? s_mouseMove.y : 0f;
        public static float GetAxisRaw(string axis) => GetAxis(axis);
        /// <summary>
        /// These three always give false in this stub, unlike Unity, which reads the virtual button
        /// from the Input Manager and throws for an undefined name.
        /// </summary>
        public static bool GetButton(string name) => false;
        public static bool GetButtonDown(string name) => false;
        public static bool GetButtonUp(string name) => false;
        private static KeyCode Parse(string name)
        {
            if (name.Length == 1 && char.IsLetter(name[0])) return (KeyCode)Enum.Parse(typeof(KeyCode), name.ToUpperInvariant());
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            return Enum.TryParse(name.Replace(" ", ""), true, out KeyCode k) ? k : KeyCode.None;
        }
    }

    public enum IMECompositionMode { Auto, On, Off }
    public enum CursorLockMode { None, Locked, Confined }
    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) { }
    }
    public enum CursorMode { Auto, ForceSoftware }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }
    public partial struct Resolution { public int width, height, refreshRate; }
}
