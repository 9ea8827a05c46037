using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace BrariDex;

// Remappable in the mod's section of the game's own rebind menu.
internal class Keybinds : LcInputActions
{
    [InputAction("<Keyboard>/k", Name = "Career screen")]
    public InputAction? CareerScreen { get; set; }

    [InputAction("<Keyboard>/p", Name = "Crew list (hold)")]
    public InputAction? CrewList { get; set; }

    [InputAction("<Keyboard>/q", Name = "Ping (tap) and skill (hold)")]
    public InputAction? Skill { get; set; }

    [InputAction("<Keyboard>/x", Name = "Mayday (hold)")]
    public InputAction? Mayday { get; set; }

    [InputAction("<Keyboard>/r", Name = "Ready up (in orbit)")]
    public InputAction? Ready { get; set; }

    [InputAction("<Keyboard>/m", Name = "BrariDex menu")]
    public InputAction? Menu { get; set; }

    // The key's current name for the help decks, which a remap can change under them.
    internal static string Name(InputAction? action)
    {
        string text = action?.GetBindingDisplayString() ?? "";
        // When several bindings are listed, only the text before the first '|' is kept.
        int pair = text.IndexOf('|');
        if (pair >= 0)
        {
            text = text.Substring(0, pair);
        }

        text = text.Trim();
        // Mouse side buttons display as a bare Forward or Back, so they are given a Mouse prefix.
        if (text == "Forward" || text == "Back")
        {
            text = $"Mouse {text}";
        }
        // An unbound or missing action shows "?".
        return text.Length > 0 ? text : "?";
    }
}
