using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using MoreShipUpgrades.API;
using MoreShipUpgrades.Misc.Upgrades;
using MoreShipUpgrades.UI.TerminalNodes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace BrariDex;

/// <summary>
/// Rebinding the mod's keys from the SETTINGS tab: the first key of each action is saved through
/// LethalCompanyInputUtils, and an optional second key is kept in the config file.
/// </summary>
internal static class KeyRebind
{
    /// <summary>
    /// Null while no rebind is running; set together with WaitingSlot when one starts, and cleared
    /// in Finish.
    /// </summary>
    internal static InputAction Waiting { get; private set; }
    /// <summary>0: the key you are rebinding is the first key, 1 the second.</summary>
    internal static int WaitingSlot { get; private set; }

    /// <summary>Second key per action: the config entry holding its path.</summary>
    private static readonly Dictionary<InputAction, ConfigEntry<string>> Seconds = new();

    /// <summary>Index of each action's second binding.</summary>
    private static readonly Dictionary<InputAction, int> SecondIndex = new();
    /// <summary>
    /// Config section for the second keys. Each entry is keyed by the action's name.
    /// </summary>
    private const string Section = "Second keys";

    /// <summary>
    /// Not null while a rebind runs. Start refuses to begin another until Finish disposes and
    /// clears it.
    /// </summary>
    private static InputActionRebindingExtensions.RebindingOperation _operation;

    /// <summary>When the last rebind ended.</summary>
    internal static float EndedAt { get; private set; } = -99f;

    /// <summary>
    /// Looked up by name with reflection. It is null when InputUtils has no such method, and
    /// SaveFirst then only logs a warning.
    /// </summary>
    private static readonly MethodInfo SaveMethod = AccessTools.Method(typeof(LcInputActions), "Save");

    /// <summary>
    /// Every rebindable action with the label shown for it. An action can be null, and callers skip
    /// those.
    /// </summary>
    internal static IEnumerable<(string, InputAction)> Actions()
    {
        var keys = Plugin.Keys;
        yield return ("Ping (tap) and skill (hold)", keys.Skill);
        yield return ("Mayday (hold)", keys.Mayday);
        yield return ("Ready up (in orbit)", keys.Ready);
        yield return ("Career screen", keys.CareerScreen);
        yield return ("This menu", keys.Menu);
        yield return ("Crew list (hold)", keys.CrewList);
    }

    /// <summary>Called from Plugin.Awake once the actions exist: put back the second keys chosen last
    /// time.</summary>
    internal static void Bind(ConfigFile config)
    {
        foreach (var (label, action) in Actions())
        {
            if (action == null) continue;
            // Keyed by action.name, so renaming an action leaves its saved second key behind under
            // the old name.
            var second = config.Bind<string>(Section, action.name, "",
                "A second key for " + label + ", as an Input System path such as <Keyboard>/f. " +
                "Empty for none. Set from the SETTINGS tab.");
            Seconds[action] = second;
            // Loading passes save: false because the value already comes from the config.
            if (!string.IsNullOrEmpty(second.Value))
                SetSecond(action, second.Value, save: false);
        }
    }

    /// <summary>Index of the first plain keyboard or mouse binding, skipping composites and the
    /// second key.</summary>
    private static int FirstIndex(InputAction action)
    {
        for (int i = 0; i < action.bindings.Count; i++)
        {
            // The appended second binding is also a plain keyboard binding. Without this skip it
            // could be taken for the first key.
            if (SecondIndex.TryGetValue(action, out var s) && i == s) continue;
            var b = action.bindings[i];
            if (b.isComposite || b.isPartOfComposite) continue;
            string path = b.path ?? "";
            if ((b.groups ?? "").Contains("KeyboardAndMouse") ||
                path.StartsWith("<Keyboard>") || path.StartsWith("<Mouse>"))
                return i;
        }
        // -1 means there is no keyboard or mouse binding. Start then does nothing, and KeyName
        // shows "?".
        return -1;
    }

    /// <summary>What an action's key is called right now, for the buttons on the SETTINGS tab. Empty
    /// when an action has no second key.</summary>
    internal static string KeyName(InputAction action, int slot)
    {
        if (action == null) return "?";
        int index = slot == 0 ? FirstIndex(action) : SecondIndex.TryGetValue(action, out var s) ? s : -1;
        if (index < 0) return slot == 0 ? "?" : "";
        string name = action.GetBindingDisplayString(index).Trim();
        return name.Length > 0 ? name : (slot == 0 ? "?" : "");
    }

    /// <summary>Start rebinding what a key opens. Asks for the next key pressed (mouse movement, scroll
    /// and gamepad excluded) and tells us when it is done. Esc cancels.</summary>
    internal static void Start(InputAction action, int slot, Action done)
    {
        // Only one rebind runs at a time, so a click during one is ignored.
        if (action == null || _operation != null) return;
        // The second settings only exist for actions the player gave one: make room for it.
        if (slot == 1 && !SecondIndex.ContainsKey(action))
            SetSecond(action, "<Keyboard>/none", save: false);
        int index = slot == 0 ? FirstIndex(action) : SecondIndex[action];
        // Checked before the action is disabled, so a missing binding leaves the action as it was.
        if (index < 0) return;
        bool enabled = action.enabled;
        action.Disable(); // RebindingOperation refuses to start on an enabled action
        Waiting = action;
        WaitingSlot = slot;
        // Rebinds the existing binding in place by index, so the second key's index in SecondIndex
        // stays valid.
        _operation = action.PerformInteractiveRebinding(index)
            .WithControlsExcluding("<Mouse>/position")
            .WithControlsExcluding("<Mouse>/delta")
            .WithControlsExcluding("<Mouse>/scroll")
            .WithControlsExcluding("<Gamepad>")
            .WithCancelingThrough("<Keyboard>/escape")
            .OnMatchWaitForAnother(0.05f)
            .OnComplete(op =>
            {
                // The new key is read before the override is removed below. For the second slot it
                // becomes the binding's own path and the config value, not an override saved
                // through InputUtils.
                var binding = action.bindings[index];
                string path = binding.overridePath ?? binding.path;
                if (slot == 1)
                {
                    action.RemoveBindingOverride(index);
                    bool removed = path == "<Keyboard>/delete"; // Del removes the second key
                    SetSecond(action, removed ? "<Keyboard>/none" : path, save: true);
                }
                else SaveFirst(action);
                Plugin.Log.LogInfo($"KeyRebind: {action.name} key {slot + 1} is now {KeyName(action, slot)}");
                Finish();
            })
            .OnCancel(op =>
            {
                // Esc on a second key with nothing saved leaves it unbound
                if (slot == 1 && string.IsNullOrEmpty(TryGetSecond(action, out var s) ? s.Value : ""))
                    SetSecond(action, "<Keyboard>/none", save: false);
                Finish();
            })
            .Start();
        // Runs after both completion and cancel. It clears the state so Start works again, and
        // re-enables the action only if it was enabled before.
        void Finish()
        {
            _operation?.Dispose();
            _operation = null;
            Waiting = null;
            // Unscaled time, so the timestamp is unaffected when the game's time scale is 0.
            EndedAt = Time.unscaledTime;
            if (enabled) action.Enable();
            done?.Invoke();
        }
    }

    /// <summary>Make the action answer to another key too. "<Keyboard>/none" is a key nobody presses.</summary>
    private static void SetSecond(InputAction action, string path, bool save)
    {
        bool wasEnabled = action.enabled;
        if (wasEnabled)
            action.Disable(); // adding a binding is refused on an enabled action
        // Empty and "<Keyboard>/none" both mean no second key. The binding stays, with a path
        // nobody presses, so its index in SecondIndex stays valid; the config stores "" for it.
        bool removed = string.IsNullOrEmpty(path) || path == "<Keyboard>/none";
        if (SecondIndex.TryGetValue(action, out var index))
            action.ChangeBinding(index).WithPath(removed ? "<Keyboard>/none" : path);
        else
        {
            action.AddBinding(removed ? "<Keyboard>/none" : path);
            // AddBinding appends, so the new binding is the last one.
            SecondIndex[action] = action.bindings.Count - 1;
        }
        if (wasEnabled)
            action.Enable();
        // Saved only when Bind registered a config entry for this action.
        if (save && TryGetSecond(action, out var cfg))
            cfg.Value = removed ? "" : path;
    }

    private static bool TryGetSecond(InputAction a, out ConfigEntry<string> cfg) => Seconds.TryGetValue(a, out cfg);

    /// <summary>Saves a changed first key through LethalCompanyInputUtils' own Save.</summary>
    private static void SaveFirst(InputAction action)
    {
        try
        {
            var keys = Plugin.Keys;
            var saveMethod = SaveMethod;
            if (saveMethod == null)
                throw new MissingMethodException(nameof(LcInputActions) + ".Save");
            var controlsType = saveMethod.GetParameters().FirstOrDefault()?.ParameterType;
            if (controlsType == null || !controlsType.IsEnum)
                throw new MissingMethodException(nameof(LcInputActions) + ".Save");
            // Save takes an enum, and its "Local" member is parsed by name. A missing method, a
            // non-enum parameter or a missing member all end in the warning below.
            saveMethod.Invoke(keys, new object[] { Enum.Parse(controlsType, "Local") });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("KeyRebind: couldn't save the key through InputUtils: " + e.Message);
        }
    }
}
