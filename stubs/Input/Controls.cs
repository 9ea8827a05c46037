// Stand-in for the input system's devices and controls: Keyboard.current and Mouse.current with
// keys and buttons a caller can press and release. A press counts as "this frame" until
// InputSystem.Update() (run by the engine stand-in's frame step, at the end of each frame).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        // "/Keyboard/k", as the input system writes a control's own path.
        public string path { get { return "/" + device.name + "/" + name; } }
        // "<Keyboard>/k", the form bindings use.
        internal string layoutPath { get { return "<" + device.name + ">/" + name; } }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class ButtonControl : InputControl<float>
    {
        internal static readonly List<ButtonControl> Changed = new List<ButtonControl>();
        /// <summary>
        /// _releasedNow is set and cleared but never read; the input system's ButtonControl has
        /// wasReleasedThisFrame, which this stub does not offer.
        /// </summary>
        bool _down, _pressedNow, _releasedNow;

        public bool isPressed { get { return _down; } }
        public bool wasPressedThisFrame { get { return _pressedNow; } }
        public override float ReadValue() { return _down ? 1f : 0f; }

        // Stand-in: the control goes down this frame and stays held until Release.
        public void Press()
        {
            if (_down) return;
            _down = true;
            _pressedNow = true;
            Changed.Add(this);
            InputSystem.ControlChanged(this, true);
        }

        // Stand-in: the control comes up this frame.
        public void Release()
        {
            if (!_down) return;
            _down = false;
            _releasedNow = true;
            Changed.Add(this);
            InputSystem.ControlChanged(this, false);
        }

        internal void EndFrame() { _pressedNow = _releasedNow = false; }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _value;
        public override Vector2 ReadValue() { return _value; }
    }

    public abstract class InputDevice
    {
        public string name { get; protected set; }
        internal abstract InputControl Find(string control);
    }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard Current = new Keyboard();
        /// <summary>
        /// This is always the same keyboard here and is never null; in the input system
        /// Keyboard.current is null until a keyboard is added, and it changes as devices are added
        /// and used.
        /// </summary>
        public static Keyboard current { get { return Current; } }

        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        readonly Dictionary<string, KeyControl> _byName = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        Keyboard()
        {
            name = "Keyboard";
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                string n = key.ToString();
                // Digit keys are named by their digit ("<Keyboard>/1"), the rest by the key's name.
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                string shown = key.ToString();
                if (shown.StartsWith("Digit")) shown = shown.Substring(5);
                var control = new KeyControl { name = n, displayName = shown, device = this };
                _keys[key] = control;
                _byName[n] = control;
            }
        }

        /// <summary>
        /// Key.None is never added to the dictionary, so it throws KeyNotFoundException here; the
        /// input system's keyboard throws ArgumentOutOfRangeException for it.
        /// </summary>
        public KeyControl this[Key key] { get { return _keys[key]; } }

        public KeyControl spaceKey { get { return this[Key.Space]; } }
        public KeyControl enterKey { get { return this[Key.Enter]; } }
        public KeyControl numpadEnterKey { get { return this[Key.NumpadEnter]; } }
        public KeyControl escapeKey { get { return this[Key.Escape]; } }
        public KeyControl leftArrowKey { get { return this[Key.LeftArrow]; } }
        public KeyControl rightArrowKey { get { return this[Key.RightArrow]; } }
        public KeyControl upArrowKey { get { return this[Key.UpArrow]; } }
        public KeyControl downArrowKey { get { return this[Key.DownArrow]; } }
        public KeyControl equalsKey { get { return this[Key.Equals]; } }
        public KeyControl minusKey { get { return this[Key.Minus]; } }
        public KeyControl numpadPlusKey { get { return this[Key.NumpadPlus]; } }
        public KeyControl numpadMinusKey { get { return this[Key.NumpadMinus]; } }
        public KeyControl aKey { get { return this[Key.A]; } }
        public KeyControl dKey { get { return this[Key.D]; } }
        public KeyControl fKey { get { return this[Key.F]; } }
        public KeyControl mKey { get { return this[Key.M]; } }
        public KeyControl rKey { get { return this[Key.R]; } }
        public KeyControl wKey { get { return this[Key.W]; } }

        // Stand-in: the key goes down this frame and stays held.
        public void Press(Key key) { this[key].Press(); }
        // Stand-in: the key comes up this frame.
        public void Release(Key key) { this[key].Release(); }

        internal override InputControl Find(string control)
        {
            return _byName.TryGetValue(control, out KeyControl key) ? key : null;
        }
    }

    public class Mouse : InputDevice
    {
        static readonly Mouse Current = new Mouse();
        /// <summary>
        /// Like Keyboard.current, this is one fixed instance that is never null, unlike the input
        /// system's.
        /// </summary>
        public static Mouse current { get { return Current; } }

        public Vector2Control position { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        Mouse()
        {
            name = "Mouse";
            position = new Vector2Control { name = "position", displayName = "Position", device = this };
            scroll = new Vector2Control { name = "scroll", displayName = "Scroll", device = this };
            // displayName takes the short forms here; the input system's Mouse shows "Left Button"
            // and the like as displayName, and gives LMB, RMB and MMB as shortDisplayName.
            leftButton = new ButtonControl { name = "leftButton", displayName = "LMB", device = this };
            rightButton = new ButtonControl { name = "rightButton", displayName = "RMB", device = this };
            middleButton = new ButtonControl { name = "middleButton", displayName = "MMB", device = this };
            forwardButton = new ButtonControl { name = "forwardButton", displayName = "Forward", device = this };
            backButton = new ButtonControl { name = "backButton", displayName = "Back", device = this };
        }

        // Stand-in: a button goes down this frame and stays held (e.g. Press(Mouse.current.leftButton)).
        public void Press(ButtonControl button) { button.Press(); }
        // Stand-in: a button comes up this frame.
        public void Release(ButtonControl button) { button.Release(); }
        // Stand-in: where the pointer is, in screen pixels.
        public void SetPosition(Vector2 at) { position._value = at; }
        // Stand-in: this frame's wheel movement (120 per notch); it goes back to zero next frame.
        public void SetScroll(Vector2 delta) { scroll._value = delta; }

        internal override InputControl Find(string control)
        {
            foreach (InputControl c in new InputControl[] { position, scroll, leftButton, rightButton, middleButton, forwardButton, backButton })
                if (string.Equals(c.name, control, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }
}
