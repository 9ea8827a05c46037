/*
 * Registers the career settings with the BaconGameRules API under one heading, each setting
 * reading its value for a given save file from the matching Settings table, and exposes a crew
 * scrap-value factor for the current save.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BaconGameRules;

namespace BrariDex;

internal static class GameRulesLink
{
    internal const string Guid = "bacongamerules";

    private const string Heading = "CAREERS (BRARIDEX)";

    internal static bool Installed;

    /// <summary>
    /// NoInlining keeps this body its own JIT-compiled method, so RulesApi is only resolved when
    /// Register actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        RulesApi.AddChoice(Heading, "Departments", "Pick your own: everyone chooses a department. Random: everyone gets a random department for the whole run.", file => Settings.Departments[file], "Pick your own", "Random");
        // Locking follows each AddChoice because it names a setting already added under this
        // heading.
        RulesApi.LockOnceStarted(Heading, "Departments");
        RulesApi.AddChoice(Heading, "Upgrades", "Random cards: each level-up deals three cards to pick one from. Point tree: spend points in the tree.", file => Settings.Upgrades[file], "Random cards", "Point tree");
        RulesApi.LockOnceStarted(Heading, "Upgrades");
        RulesApi.AddChoice(Heading, "Department slots", "How many players can share a department. Players left without one become Unemployed, which has passives of its own.", file => Settings.DepartmentSlots[file], "Unlimited", "One each", "Two each");
        RulesApi.AddChoice(Heading, "Late joiner level", "Where a player who joins a running save starts.", file => Settings.JoinerLevel[file], "Starting level", "Lowest level", "Average level");
        RulesApi.AddRule(Heading, "Level ceiling", "The highest level anyone can reach in this save.", file => Settings.Ceiling[file], 5, 0, 999, CeilingText);
        RulesApi.AddRule(Heading, "XP speed", "How fast everyone earns XP.", file => Settings.XpSpeed[file], 25, 25, 400, value => $"{value}%");
        RulesApi.AddChoice(Heading, "Bonus XP", "Teamwork, awards and review grades give bonus XP: at most 40 a player a day, never raised by XP perks, and grades once a quota on top. Off, they stay stamps and badges with no XP.", file => Settings.BonusXpRule[file], "Off", "On");
        // Set only after every registration returns; if any call throws, Installed stays false.
        Installed = true;
    }

    private static string CeilingText(int value)
    {
        // Zero reads as "None" and any other value as its level, so 12 shows "Level 12".
        return value == 0 ? "None" : $"Level {value}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static float CrewScrapValue()
    {
        // The factor is looked up for the save slot currently open in GameNetworkManager.
        return RulesApi.CrewFactor(Rule.ScrapValue, GameNetworkManager.Instance.saveFileNum);
    }
}
