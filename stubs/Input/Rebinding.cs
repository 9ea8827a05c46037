// Stand-in for the input system's binding setup and rebinding extensions: adding and changing
// bindings, overrides, display strings, and an interactive rebind that takes the next control
// pressed (Keyboard.current.Press(...) / Mouse.current.Press(...)).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// interactions, processors and groups are dropped here; the input system stores them on
        /// the new binding.
        /// </summary>
        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null,
            string processors = null, string groups = null)
        {
            action.AddBindingPath(path);
            return new BindingSyntax(action, action.bindings.Count - 1);
        }

        public static BindingSyntax ChangeBinding(this InputAction action, int index)
        {
            return new BindingSyntax(action, index);
        }

        public struct BindingSyntax
        {
            readonly InputAction _action;
            readonly int _index;

            internal BindingSyntax(InputAction action, int index)
            {
                _action = action;
                _index = index;
            }

            public BindingSyntax WithPath(string path)
            {
                InputBinding binding = _action.bindings[_index];
                binding.path = path;
                _action.SetBinding(_index, binding);
                return this;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding binding = action.bindings[bindingIndex];
            binding.overridePath = path;
            action.SetBinding(bindingIndex, binding);
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            action.ApplyBindingOverride(bindingIndex, null);
        }

        // Every binding's control shown by name, joined by " | " as the input system does.
        public static string GetBindingDisplayString(this InputAction action)
        {
            var text = new StringBuilder();
            for (int i = 0; i < action.bindings.Count; i++)
            {
                string one = action.GetBindingDisplayString(i);
                if (one.Length == 0) continue;
                if (text.Length > 0) text.Append(" | ");
                text.Append(one);
            }
            return text.ToString();
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            return InputControlPath.ToHumanReadableString(action.bindings[bindingIndex].effectivePath);
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            return new RebindingOperation(action, bindingIndex < 0 ? 0 : bindingIndex);
        }

        // Waits, once started, for the next pressed control that is not excluded: a canceling
        // control cancels, any other becomes the binding's override path.
        public sealed class RebindingOperation : IDisposable
        {
            static readonly List<RebindingOperation> Running = new List<RebindingOperation>();

            readonly InputAction _action;
            readonly int _index;
            readonly List<string> _excluded = new List<string>();
            readonly List<string> _canceling = new List<string>();
            Action<RebindingOperation> _onComplete, _onCancel;

            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }
            public InputAction action { get { return _action; } }

            internal RebindingOperation(InputAction action, int index)
            {
                _action = action;
                _index = index;
            }

            public RebindingOperation WithControlsExcluding(string path) { _excluded.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string path) { _canceling.Add(path); return this; }
            /// <summary>
            /// The wait is ignored: the first matching control completes the rebind at once, where
            /// the input system waits the given seconds for another match before completing.
            /// </summary>
            public RebindingOperation OnMatchWaitForAnother(float seconds) { return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (started) return this;
                started = true;
                Running.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                Running.Remove(this);
                _onCancel?.Invoke(this);
            }

            public void Dispose() { Running.Remove(this); }

            internal static void Offer(InputControl control)
            {
                foreach (RebindingOperation op in Running.ToArray()) op.Take(control);
            }

            void Take(InputControl control)
            {
                if (completed || canceled) return;
                string path = control.layoutPath;
                foreach (string cancel in _canceling)
                    if (Matches(cancel, path)) { Cancel(); return; }
                foreach (string excluded in _excluded)
                    if (Matches(excluded, path)) return;
                _action.ApplyBindingOverride(_index, path);
                completed = true;
                Running.Remove(this);
                _onComplete?.Invoke(this);
            }

            // "<Gamepad>" matches every control of that device; a full path matches its control.
            static bool Matches(string pattern, string path)
            {
                return pattern.EndsWith(">") ? path.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase)
                    : string.Equals(pattern, path, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
