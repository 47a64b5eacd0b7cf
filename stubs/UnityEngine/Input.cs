// Stand-in for UnityEngine.Input, KeyCode and Cursor: there are no devices; the state is what a host
// sets through UnityEngine.StandIn.InputState (keys, buttons, axes, mouse, touch count). A key pressed between two
// frames is "down" during the next frame only, as Unity reports it. The Input Manager's axes (project settings, given
// by the host): a key axis reads its keys (-1, 0 or 1, unsmoothed), a mouse axis the pointer's move since the last frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7,
        JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15,
        JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => StandIn.InputState.Held(key);
        public static bool GetKeyDown(KeyCode key) => StandIn.InputState.Down(key);
        public static bool GetKeyUp(KeyCode key) => StandIn.InputState.Up(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// A button name that the host never pressed reads false here. Unity throws an
        /// ArgumentException for a button not set up in the Input Manager.
        /// </summary>
        public static bool GetButton(string buttonName) => StandIn.InputState.Held(buttonName);
        public static bool GetButtonDown(string buttonName) => StandIn.InputState.Down(buttonName);
        public static bool GetButtonUp(string buttonName) => StandIn.InputState.Up(buttonName);
        /// <summary>
        /// A name with no set value and no defined key or mouse axis reads 0 here. Unity throws an
        /// ArgumentException for an axis not set up in the Input Manager.
        /// </summary>
        public static float GetAxis(string axisName) => StandIn.InputState.Axis(axisName);
        public static Vector3 mousePosition => StandIn.InputState.mousePosition;
        public static Vector2 mouseScrollDelta => StandIn.InputState.ScrollThisFrame;
        public static bool mousePresent => StandIn.InputState.mousePresent;
        public static int touchCount => StandIn.InputState.touchCount;
        public static string[] GetJoystickNames() => StandIn.InputState.joystickNames.ToArray();
    }

    // IMGUI's input events: none are raised here (there is no OnGUI pass)
    public sealed class Event { }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        /// <summary>
        /// Only the value is stored: Locked neither hides nor centres the pointer, and
        /// mousePosition moves only when the host sets it.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.StandIn
{
    // The devices' state, as a host or a test sets it.
    public static class InputState
    {
        static readonly Dictionary<KeyCode, (bool held, int downFrame, int upFrame)> keys = new Dictionary<KeyCode, (bool, int, int)>();
        static readonly Dictionary<string, (bool held, int downFrame, int upFrame)> buttons = new Dictionary<string, (bool, int, int)>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly Dictionary<string, (KeyCode negative, KeyCode positive)> keyAxes = new Dictionary<string, (KeyCode, KeyCode)>();
        static readonly Dictionary<string, (int axis, float sensitivity)> mouseAxes = new Dictionary<string, (int, float)>();
        static Vector3 mouseBefore, mouseMove;
        static (Vector2 delta, int frame) scroll;

        public static Vector3 mousePosition { get; set; }
        public static bool mousePresent { get; set; } = true;
        public static int touchCount { get; set; }
        public static readonly List<string> joystickNames = new List<string>();

        // input given between frames belongs to the next frame
        static int NextFrame => Time.frameCount + 1;

        public static void Press(KeyCode key) { if (!Held(key)) keys[key] = (true, NextFrame, -1); }
        public static void Release(KeyCode key) { if (Held(key)) keys[key] = (false, keys[key].downFrame, NextFrame); }
        public static void PressButton(string name) { if (!Held(name)) buttons[name] = (true, NextFrame, -1); }
        public static void ReleaseButton(string name) { if (Held(name)) buttons[name] = (false, buttons[name].downFrame, NextFrame); }
        public static void SetAxis(string name, float value) => axes[name] = value;
        public static void DefineAxis(string name, KeyCode negative, KeyCode positive) => keyAxes[name] = (negative, positive); // the Input Manager's
        public static void DefineMouseAxis(string name, int axis, float sensitivity) => mouseAxes[name] = (axis, sensitivity);
        public static void Scroll(Vector2 delta) => scroll = (delta, NextFrame);
        public static void Reset()
        {
            keys.Clear(); buttons.Clear(); axes.Clear();
            touchCount = 0; scroll = default; mousePosition = mouseBefore = mouseMove = default;
        }

        // a frame begins: the pointer's move since the last one
        internal static void NewFrame() { mouseMove = mousePosition - mouseBefore; mouseBefore = mousePosition; }

        internal static bool Held(KeyCode k) => keys.TryGetValue(k, out var s) && s.held;
        internal static bool Down(KeyCode k) => keys.TryGetValue(k, out var s) && s.downFrame == Time.frameCount;
        internal static bool Up(KeyCode k) => keys.TryGetValue(k, out var s) && s.upFrame == Time.frameCount;
        internal static bool Held(string b) => buttons.TryGetValue(b, out var s) && s.held;
        internal static bool Down(string b) => buttons.TryGetValue(b, out var s) && s.downFrame == Time.frameCount;
        internal static bool Up(string b) => buttons.TryGetValue(b, out var s) && s.upFrame == Time.frameCount;
        internal static float Axis(string name) => axes.TryGetValue(name, out var v) ? v
            : keyAxes.TryGetValue(name, out var k) ? (Held(k.positive) ? 1f : 0f) - (Held(k.negative) ? 1f : 0f)
            : mouseAxes.TryGetValue(name, out var m) ? mouseMove[m.axis] * m.sensitivity : 0f;
        internal static Vector2 ScrollThisFrame => scroll.frame == Time.frameCount ? scroll.delta : Vector2.zero;
    }
}
