// Stand-in for the input system's actions: InputAction with its bindings and overrides, action
// maps and assets, and the static InputSystem. An action is pressed when pressed itself (Press(),
// for tests) or when a binding's effective path ("<Keyboard>/k", "<Mouse>/leftButton") names a
// pressed control; started/performed/canceled fire as that happens to an enabled action, and only
// a press an enabled action saw was pressed this frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath { get { return overridePath ?? path; } }
    }

    public class InputAction
    {
        readonly List<InputBinding> _bindings = new List<InputBinding>();
        bool _selfDown, _selfPressedNow, _selfReleasedNow, _seenPressNow;

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get { return !enabled ? InputActionPhase.Disabled : IsPressed() ? InputActionPhase.Performed : InputActionPhase.Waiting; } }
        public IReadOnlyList<InputBinding> bindings { get { return _bindings; } }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { path = binding, action = name });
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputSystem.Enabled.Remove(this);
        }

        public bool IsPressed()
        {
            if (!enabled) return false;
            if (_selfDown) return true;
            foreach (ButtonControl c in Controls()) if (c.isPressed) return true;
            return false;
        }

        // Only a press the action saw while enabled counts.
        public bool WasPressedThisFrame()
        {
            return enabled && (_selfPressedNow || _seenPressNow);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            object value;
            if (typeof(TValue) == typeof(float)) value = IsPressed() ? 1f : 0f;
            else if (typeof(TValue) == typeof(bool)) value = IsPressed();
            else value = default(TValue);
            return (TValue)value;
        }

        // Stand-in: the action itself goes down this frame and stays held until Release.
        public void Press()
        {
            if (_selfDown) return;
            _selfDown = _selfPressedNow = true;
            InputSystem.ActionsChanged.Add(this);
            if (enabled) Fire(true);
        }

        // Stand-in: the action itself comes up this frame.
        public void Release()
        {
            if (!_selfDown) return;
            _selfDown = false;
            _selfReleasedNow = true;
            InputSystem.ActionsChanged.Add(this);
            if (enabled) Fire(false);
        }

        internal void EndFrame() { _selfPressedNow = _selfReleasedNow = _seenPressNow = false; }

        internal void Fire(bool down)
        {
            if (down)
            {
                _seenPressNow = true;
                InputSystem.ActionsChanged.Add(this);
                started?.Invoke(new CallbackContext(this, InputActionPhase.Started));
                performed?.Invoke(new CallbackContext(this, InputActionPhase.Performed));
            }
            else canceled?.Invoke(new CallbackContext(this, InputActionPhase.Canceled));
        }

        internal bool Uses(InputControl control)
        {
            foreach (InputBinding b in _bindings)
                if (InputSystem.FindControl(b.effectivePath) == control) return true;
            return false;
        }

        IEnumerable<ButtonControl> Controls()
        {
            foreach (InputBinding b in _bindings)
                if (InputSystem.FindControl(b.effectivePath) is ButtonControl button) yield return button;
        }

        internal void AddBindingPath(string path) { _bindings.Add(new InputBinding { path = path, action = name }); }

        internal void SetBinding(int index, InputBinding binding) { _bindings[index] = binding; }

        public struct CallbackContext
        {
            readonly InputAction _action;
            readonly InputActionPhase _phase;

            internal CallbackContext(InputAction action, InputActionPhase phase)
            {
                _action = action;
                _phase = phase;
            }

            public InputAction action { get { return _action; } }
            public InputActionPhase phase { get { return _phase; } }
            public bool started { get { return _phase == InputActionPhase.Started; } }
            public bool performed { get { return _phase == InputActionPhase.Performed; } }
            public bool canceled { get { return _phase == InputActionPhase.Canceled; } }
            public TValue ReadValue<TValue>() where TValue : struct { return _action.ReadValue<TValue>(); }
        }
    }

    public class InputActionMap
    {
        readonly List<InputAction> _actions = new List<InputAction>();

        public string name { get; }
        public IReadOnlyList<InputAction> actions { get { return _actions; } }

        public InputActionMap(string name = null) { this.name = name; }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in _actions)
                if (string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("No action '" + nameOrId + "' in map '" + name + "'");
            return null;
        }

        public void Enable() { foreach (InputAction a in _actions) a.Enable(); }
        public void Disable() { foreach (InputAction a in _actions) a.Disable(); }

        // As the setup extension does: a new action at the end of this map.
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            InputAction action = new InputAction(name, type, binding);
            _actions.Add(action);
            return action;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();

        // As the setup extension does: a new, empty map at the end of this asset.
        public InputActionMap AddActionMap(string name)
        {
            InputActionMap map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        // "Map/Action" or a bare action name, as the input system accepts.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            foreach (InputActionMap map in _maps)
            {
                if (slash >= 0 && !string.Equals(map.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase)) continue;
                InputAction found = map.FindAction(slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId);
                if (found != null) return found;
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'");
            return null;
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        internal static readonly List<InputAction> ActionsChanged = new List<InputAction>();

        // The project-wide actions; none unless someone sets an asset.
        public static InputActionAsset actions { get; set; }

        // Stand-in: ends the frame's input, so "this frame" presses and releases, and the wheel,
        // read as over. The engine stand-in's frame step calls it after LateUpdate.
        public static void Update()
        {
            foreach (ButtonControl c in ButtonControl.Changed) c.EndFrame();
            ButtonControl.Changed.Clear();
            foreach (InputAction a in ActionsChanged) a.EndFrame();
            ActionsChanged.Clear();
            Mouse.current.scroll._value = Vector2.zero;
        }

        // "<Keyboard>/k" or "/Keyboard/k" to the control it names; null for anything else.
        internal static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string device, control;
            int slash = path.IndexOf('/', 1);
            if (slash < 0) return null;
            device = path.Substring(0, slash).Trim('<', '>', '/');
            control = path.Substring(slash + 1);
            if (string.Equals(device, "Keyboard", StringComparison.OrdinalIgnoreCase)) return Keyboard.current.Find(control);
            if (string.Equals(device, "Mouse", StringComparison.OrdinalIgnoreCase)) return Mouse.current.Find(control);
            return null;
        }

        // A pressed or released control fires the enabled actions bound to it, and feeds a
        // running interactive rebind.
        internal static void ControlChanged(ButtonControl control, bool down)
        {
            foreach (InputAction a in Enabled.ToArray())
                if (a.Uses(control)) a.Fire(down);
            if (down) InputActionRebindingExtensions.RebindingOperation.Offer(control);
        }
    }

    public static class InputControlPath
    {
        // "<Keyboard>/k" to "K", "<Mouse>/leftButton" to "LMB"; a path naming no control is shown
        // by its last part.
        public static string ToHumanReadableString(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            InputControl control = InputSystem.FindControl(path);
            if (control != null) return control.displayName;
            if (path.EndsWith("/none")) return "";
            int slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }
    }
}
