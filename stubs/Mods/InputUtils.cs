// Stand-in for the input-utils mod (LethalCompanyInputUtils.Api): a subclass of LcInputActions
// declares its keys as [InputAction] properties; the constructor makes one enabled button action
// per property with its default keyboard binding, applies the binding overrides saved earlier, and
// assigns it to the property. Save writes the current overrides to a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public string KbmPath { get; }
        public string Name { get; set; }

        public InputActionAttribute(string kbmPath)
        {
            KbmPath = kbmPath;
        }
    }

    public enum BindingOverrideType
    {
        Global,
        Local,
    }

    public abstract class LcInputActions
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction)) continue;
                var action = new InputAction(property.Name, InputActionType.Button, attribute.KbmPath);
                property.SetValue(this, action);
                _actions.Add(action);
            }
            Load(BindingOverrideType.Global);
            Load(BindingOverrideType.Local);
            foreach (InputAction action in _actions) action.Enable();
        }

        // One file per set of actions: "action name|binding index = override path" per line.
        private string FileFor(BindingOverrideType overrideType)
        {
            string root = overrideType == BindingOverrideType.Local ? BepInEx.Paths.ConfigPath : UnityEngine.StandIn.DataRoot;
            return Path.Combine(root, "controls", GetType().FullName + ".txt");
        }

        public void Save(BindingOverrideType overrideType)
        {
            var lines = new List<string>();
            foreach (InputAction action in _actions)
                for (int i = 0; i < action.bindings.Count; i++)
                    if (action.bindings[i].overridePath != null)
                        lines.Add(action.name + "|" + i + " = " + action.bindings[i].overridePath);
            string file = FileFor(overrideType);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
        }

        private void Load(BindingOverrideType overrideType)
        {
            string file = FileFor(overrideType);
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                int bar = line.LastIndexOf('|');
                int split = line.IndexOf(" = ", bar + 1, StringComparison.Ordinal);
                if (bar < 0 || split < 0 || !int.TryParse(line.Substring(bar + 1, split - bar - 1), out int index)) continue;
                InputAction action = _actions.Find(a => a.name == line.Substring(0, bar));
                if (action != null && index < action.bindings.Count) action.ApplyBindingOverride(index, line.Substring(split + 3));
            }
        }
    }
}
