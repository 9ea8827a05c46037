/*
 * Gives every action the mod listens for an optional second keyboard key beside its first, and
 * lets the settings menu rebind either key by listening for the next key pressed. Bind must run
 * once the actions exist: it reads each action's saved second-key path from config and adds it as
 * one extra binding, whose index SecondIndex records. Start runs one interactive rebind at a time
 * through the shared _operation. A second key goes back into config through SetSecond, while a
 * first key is kept as a binding override and saved through LethalCompanyInputUtils. The static
 * state here is shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrariDex;

/// <summary>A second key for everything the mod listens for.</summary>
/// <remarks>The second key is an extra binding added to the same action. Its path is written to config,
/// so it is added again on the next start.</remarks>
internal static class KeyRebind
{
    /// <summary>
    /// Config section that holds one entry per action, keyed by the action's name.
    /// </summary>
    private const string Section = "Second keys";

    /// <summary>When the last rebind ended, in unscaled time.</summary>
    internal static float EndedAt { get; private set; } = -99f;

    /// <summary>Which slot is being rebound right now: 0 for the first key, 1 for its second.</summary>
    internal static int WaitingSlot { get; private set; }

    /// <summary>The action being rebound right now, if any, so its menu row can show "press a key".</summary>
    internal static InputAction Waiting { get; private set; }

    /// <summary>
    /// Non-null only while a rebind is running; Start refuses to begin another until Finish
    /// disposes and clears it.
    /// </summary>
    private static InputActionRebindingExtensions.RebindingOperation _operation;
    /// <summary>
    /// Filled by Bind; SetSecond writes a new path back to these entries only when asked to save.
    /// </summary>
    private static readonly Dictionary<InputAction, ConfigEntry<string>> Seconds
        = new Dictionary<InputAction, ConfigEntry<string>>();
    /// <summary>
    /// Index of the extra binding added for each action, taken as the last index right after
    /// AddBinding; FirstIndex skips it so the two keys never resolve to the same binding.
    /// </summary>
    private static readonly Dictionary<InputAction, int> SecondIndex = new Dictionary<InputAction, int>();
    /// <summary>
    /// Found by reflection and may be null; SaveFirst checks it before use.
    /// </summary>
    private static readonly MethodInfo SaveMethod = AccessTools.Method(
        typeof(LethalCompanyInputUtils.Api.LcInputActions), "Save");

    /// <summary>Every action the mod listens for, each with the name the settings menu uses for it.</summary>
    internal static IEnumerable<(string Name, InputAction Action)> Actions()
    {
        // Yielded lazily, so Plugin.Keys is read again each time the sequence is enumerated; Bind
        // skips any action that is still null.
        var keys = Plugin.Keys;
        yield return ("Ping (tap) and skill (hold)", keys.Skill);
        yield return ("Mayday (hold)", keys.Mayday);
        yield return ("Ready up (in orbit)", keys.Ready);
        yield return ("Career screen", keys.CareerScreen);
        yield return ("This menu", keys.Menu);
        yield return ("Crew list (hold)", keys.CrewList);
        yield return ("Quick highlight clip", keys.QuickClip);
    }

    /// <summary>Adds the extra binding for each action, from config, once the actions exist.</summary>
    internal static void Bind(ConfigFile config)
    {
        foreach (var (label, action) in Actions())
        {
            if (action == null) continue;
            // The config key is the action's name, so the menu label can change without orphaning
            // a saved key.
            var entry = config.Bind(Section, action.name, "",
                "A second key for " + label + ", as an Input System path such as <Keyboard>/f. " +
                "Empty for none. Set from the SETTINGS tab.");
            Seconds[action] = entry;
            // save is false because the value has just been read from config and needs no writing
            // back.
            if (!string.IsNullOrEmpty(entry.Value)) SetSecond(action, entry.Value, save: false);
        }
    }

    /// <summary>The first keyboard binding on an action, which the second is added beside.</summary>
    private static int FirstIndex(InputAction action)
    {
        // Composite parts and the recorded second binding are skipped, and -1 means no plain
        // keyboard or mouse binding exists.
        for (int i = 0; i < action.bindings.Count; i++)
        {
            if (SecondIndex.TryGetValue(action, out int second) && i == second) continue;
            var binding = action.bindings[i];
            if (binding.isComposite || binding.isPartOfComposite) continue;
            string groups = binding.groups ?? "";
            string path = binding.path ?? "";
            if (groups.Contains("KeyboardAndMouse") || path.StartsWith("<Keyboard>") || path.StartsWith("<Mouse>")) return i;
        }
        return -1;
    }

    /// <summary>What an action is currently bound to, shown as its name, for the settings menu.</summary>
    internal static string KeyName(InputAction action, int slot)
    {
        if (action == null) return "?";
        // A missing first key reads as "?", and a missing second key reads as empty text.
        int i = slot == 0 ? FirstIndex(action) : (SecondIndex.TryGetValue(action, out int s) ? s : -1);
        if (i < 0) return slot == 0 ? "?" : "";
        string name = action.GetBindingDisplayString(i).Trim();
        return name.Length > 0 ? name : (slot == 0 ? "?" : "");
    }

    /// <summary>Starts listening for a key and binds the one pressed.</summary>
    internal static void Start(InputAction action, int slot, Action done)
    {
        // Only one rebind runs at a time; a second call while one is running does nothing.
        if (action == null || _operation != null) return;
        // Only rows that already have a second key carry a binding to rebind.
        if (slot == 1 && !SecondIndex.ContainsKey(action)) SetSecond(action, "<Keyboard>/none", save: false);
        int index = slot == 0 ? FirstIndex(action) : SecondIndex[action];
        if (index < 0) return;
        // The action is disabled for the rebind and re-enabled in Finish only if it was enabled
        // before.
        bool enabled = action.enabled;
        action.Disable();
        Waiting = action;
        WaitingSlot = slot;
        // Mouse movement and scroll are excluded so that moving the mouse can't count as the new
        // key; gamepads are excluded too, and Escape cancels.
        _operation = action.PerformInteractiveRebinding(index)
            .WithControlsExcluding("<Mouse>/position")
            .WithControlsExcluding("<Mouse>/delta")
            .WithControlsExcluding("<Mouse>/scroll")
            .WithControlsExcluding("<Gamepad>")
            .WithCancelingThrough("<Keyboard>/escape")
            // Waiting briefly lets a better match arrive before the rebind is judged.
            .OnMatchWaitForAnother(0.05f)
            .OnComplete(operation =>
            {
                // The rebind leaves the pressed key as an override, so that is read first.
                string path = action.bindings[index].overridePath ?? action.bindings[index].path;
                if (slot == 1)
                {
                    // For the second key the override is dropped and the path is written as the
                    // binding's own path through SetSecond, which also saves it to config;
                    // pressing Delete clears it, leaving "<Keyboard>/none" on the binding and
                    // empty text in config.
                    action.RemoveBindingOverride(index);
                    bool none = path == "<Keyboard>/delete";
                    SetSecond(action, none ? "<Keyboard>/none" : path, save: true);
                }
                else SaveFirst(action);
                Plugin.Log.LogInfo("KeyRebind: " + action.name + " key " + (slot + 1) + " is now " + KeyName(action, slot));
                Finish();
            })
            .OnCancel(_ =>
            {
                // Cancelling a second key that has no saved value puts the placeholder back to
                // "<Keyboard>/none".
                if (slot == 1 && string.IsNullOrEmpty(Seconds.TryGetValue(action, out var e) ? e.Value : ""))
                    SetSecond(action, "<Keyboard>/none", save: false);
                Finish();
            })
            .Start();

        // Captures action, enabled and done from Start, and is shared by both the complete and
        // cancel callbacks. The operation is cleared before done runs, so the callback may start
        // another rebind.
        void Finish()
        {
            _operation?.Dispose();
            _operation = null;
            Waiting = null;
            EndedAt = Time.unscaledTime;
            if (enabled) action.Enable();
            Keybinds.ForgetNames();
            done?.Invoke();
        }
    }

    /// <summary>Points the action's second keyboard binding at a path (or removes it).</summary>
    private static void SetSecond(InputAction action, string path, bool save)
    {
        bool enabled = action.enabled;
        // The action is disabled around the binding change and restored afterwards.
        if (enabled) action.Disable();
        bool none = string.IsNullOrEmpty(path) || path == "<Keyboard>/none";
        // A second with no key keeps "<Keyboard>/none" in its place rather than nothing,
        // so it stays ours to find.
        if (SecondIndex.TryGetValue(action, out int i))
            action.ChangeBinding(i).WithPath(none ? "<Keyboard>/none" : path);
        else
        {
            action.AddBinding(none ? "<Keyboard>/none" : path);
            // Only valid because AddBinding appends; this index is then reused for every later
            // change.
            SecondIndex[action] = action.bindings.Count - 1;
        }
        if (enabled) action.Enable();
        Keybinds.ForgetNames();
        // A cleared key is stored as empty text, matching what Bind treats as none.
        if (save && Seconds.TryGetValue(action, out var entry)) entry.Value = none ? "" : path;
    }

    /// <summary>Saves a changed first key through LethalCompanyInputUtils so it sticks.</summary>
    private static void SaveFirst(InputAction action)
    {
        try
        {
            // Save is expected to take an enum whose member named "Local" is passed in; any other
            // shape is raised as MissingMethodException and ends in the same warning as any
            // failure.
            var parameter = SaveMethod?.GetParameters().FirstOrDefault()?.ParameterType;
            if (SaveMethod == null || parameter == null || !parameter.IsEnum)
                throw new MissingMethodException("LcInputActions.Save");
            SaveMethod.Invoke(Plugin.Keys, new object[] { Enum.Parse(parameter, "Local") });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("KeyRebind: couldn't save the key through InputUtils: " + e.Message);
        }
    }
}
