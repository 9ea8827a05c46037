/*
 * Declares seven rebindable keys with default keyboard paths for InputUtils to register, and
 * produces display names for on-screen hints. Name caches each action's text for half a second,
 * and Read reduces it to the first binding.
 */
using System.Collections.Generic;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.InputSystem;
namespace BrariDex
{
/// <summary>The mod's rebindable keys, registered through InputUtils, and a short-lived cache of how
/// each binding reads on screen.</summary>
class Keybinds : LcInputActions
{
    /// <summary>
    /// These paths are only defaults; the player may rebind any of them.
    /// </summary>
    [InputAction("<Keyboard>/k", Name = "Career screen")]
    public InputAction CareerScreen { get; set; }

    [InputAction("<Keyboard>/p", Name = "Crew list (hold)")]
    public InputAction CrewList { get; set; }

    [InputAction("<Keyboard>/q", Name = "Ping (tap) and skill (hold)")]
    public InputAction Skill { get; set; }

    [InputAction("<Keyboard>/x", Name = "Mayday (hold)")]
    public InputAction Mayday { get; set; }

    [InputAction("<Keyboard>/r", Name = "Ready up (in orbit)")]
    public InputAction Ready { get; set; }

    [InputAction("<Keyboard>/m", Name = "BrariDex menu")]
    public InputAction Menu { get; set; }

    [InputAction("<Keyboard>/f7", Name = "Quick highlight clip")]
    public InputAction QuickClip { get; set; }

    /// <summary>Display names of bindings, kept for half a second so they are not rebuilt every frame.
    /// A rebind shows up within that time.</summary>
    private static readonly Dictionary<InputAction, KeptName> Names = new Dictionary<InputAction, KeptName>();
    private const float NameSeconds = 0.5f;

    private sealed class KeptName
    {
        internal string Name;
        internal float Until;
    }

    /// <summary>
    /// Empties the cache so the next Name call rebuilds every display text at once.
    /// </summary>
    internal static void ForgetNames() => Names.Clear();

    internal static string Name(InputAction action)
    {
        if (action == null) return "?";
        float now = Time.realtimeSinceStartup;
        // A fresh entry is returned as is; a stale one is refilled in place rather than replaced.
        if (Names.TryGetValue(action, out KeptName kept) && now < kept.Until) return kept.Name;
        if (kept == null) Names[action] = kept = new KeptName();
        kept.Name = Read(action);
        kept.Until = now + NameSeconds;
        return kept.Name;
    }

    /// <summary>The display string of the first binding, with the mouse's <c>Forward</c> and
    /// <c>Back</c> buttons spelled as mouse buttons, or <c>?</c> when there is none.</summary>
    private static string Read(InputAction action)
    {
        string binding = action?.GetBindingDisplayString() ?? "";
        // The display string may join several bindings with '|'; only the text before the first is
        // kept, so "K | F1" gives "K".
        int cut = binding.IndexOf('|');
        if (cut >= 0) binding = binding.Substring(0, cut);
        binding = binding.Trim();
        // Names the mouse's side buttons so a bare "Forward" or "Back" is not read as a key.
        if (binding == "Forward" || binding == "Back") binding = "Mouse " + binding;
        return binding.Length > 0 ? binding : "?";
    }
}
}
