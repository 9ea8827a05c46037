/*
 * Binds the mod's BepInEx config entries: global interface options, plus a group of per-save rules
 * for each of three save slots. The interface values are pushed into Fx, Sfx and SkillPresence
 * once when Bind runs, and again whenever any setting in the file changes. The per-save rules are
 * read through properties that pick the entry for the game's current save number and clamp it.
 * When no save is active, or its number falls outside the three slots, they return a fallback
 * instead. Bind must run before any of these properties or ApplyFeel is used, because the entries
 * are null until then.
 */
using DradeBex;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace BrariDex;

internal static class Settings
{
    /// <summary>
    /// Sets the number of per-save sections, sizes the six per-save arrays and bounds the file
    /// index that Get accepts.
    /// </summary>
    internal const int Files = 3;

    internal static ConfigEntry<bool> OpenAfterDay;
    internal static ConfigEntry<FxMode> Animations;
    internal static ConfigEntry<int> SoundVolume;
    internal static ConfigEntry<int> CrtStrength;
    internal static ConfigEntry<int> SkillSounds;
    internal static ConfigEntry<int> PhotosKept;
    internal static ConfigEntry<bool> HoverSounds;
    internal static ConfigEntry<bool> DepartmentColors;
    internal static ConfigEntry<bool> HudEvents;
    internal static ConfigEntry<bool> SiteBriefing;
    internal static ConfigEntry<bool> LastPhotos;
    internal static ConfigEntry<bool> CrewPhotos;
    internal static ConfigEntry<bool> Crt;
    internal static ConfigEntry<bool> CrewSkillsShown;
    internal static ConfigEntry<bool> AlwaysReady;
    internal static ConfigEntry<bool> SkillHints;

    internal static void Bind(ConfigFile config)
    {
        OpenAfterDay = config.Bind("Interface", "Open the career screen after each day", true,
            "Opens the career screen in orbit after each day. The Career screen key (K, rebindable in the game's keybinds) opens it any time in orbit.");

        Animations = config.Bind("Interface", "Animations", FxMode.Full,
            "Full: every animation. Reduced: quick fades and moves only, with no flicker, shaking, particles, typing or hover sounds. Off: the screens change at once.");

        // The range lets BepInEx keep the stored value within 0 to 100; ApplyFeel clamps it again
        // before dividing.
        SoundVolume = config.Bind("Interface", "UI sound volume", 70,
            new ConfigDescription("The volume of BrariDex's screen and HUD sounds, from 0 to 100. They go through the game's UI audio, so its master volume applies too.",
                new AcceptableValueRange<int>(0, 100)));

        HoverSounds = config.Bind("Interface", "Hover sounds", true,
            "A soft blip when the pointer moves onto a button or tile.");

        DepartmentColors = config.Bind("Interface", "Department colors", false,
            "Gives each department's icon its own accent. Off keeps every screen in the terminal's one color.");

        HudEvents = config.Bind("Interface", "HUD events", true,
            "Shows the event lane (promotions, awards, briefings) and the live XP feed on the HUD.");

        SiteBriefing = config.Bind("Interface", "Site briefing", true,
            "After landing, a few lines on the HUD sum up your record on this moon: days worked, best haul and deaths there.");

        LastPhotos = config.Bind("Interface", "Last photos", true,
            "Keeps a small photo of the last thing you saw when you die, for your reports and career file. Photos stay on your PC unless you share one with your crew.");

        AlwaysReady = config.Bind("Interface", "Always ready", false,
            "Marks you ready by itself every time you're in orbit, so the ship can leave without waiting on you. The Ready key still turns it off until the next landing.");

        PhotosKept = config.Bind("Interface", "Photos kept", 40,
            new ConfigDescription("How many of your last photos are kept, from 10 to 100. When there are more, the oldest go as a new one is taken.",
                new AcceptableValueRange<int>(10, 100)));

        CrewPhotos = config.Bind("Interface", "Crew photos", true,
            "Shows the photos your crew shares with you, with a note on the HUD. Off: shared photos are ignored.");

        Crt = config.Bind("Interface", "CRT effects", true,
            "An old monitor's look on the career screen: a slight flicker, a faint echo of the text and a slow, faint rolling bar. Text stays readable. Reduced animations keep only the echo.");

        CrtStrength = config.Bind("Interface", "CRT effects strength", 60,
            new ConfigDescription("How strong the CRT effects are, from 0 to 100.",
                new AcceptableValueRange<int>(0, 100)));

        CrewSkillsShown = config.Bind("Interface", "Show crewmate skills", true,
            "When a crewmate uses a skill, a small label over their head, a square pulse at their feet and a short emote (a dance for Taunt, a point for Callout). Only within 60 m.");

        SkillHints = config.Bind("Interface", "Skill hints", true,
            "Before you press the skill key, looking at something one of your skills works on shows HOLD Q and what it will do over the crosshair, or how long until it's ready. A monster chasing a Hacker shows Ghost Signal's, a hurt teammate near a Medic Field Medic's.");

        SkillSounds = config.Bind("Interface", "Skill sounds", 80,
            new ConfigDescription("The volume of the sounds a skill makes where it's used, from 0 to 100: the Taunt's horn, the Callout's ping and the rest. They are the game's own sounds, heard by distance, and only players hear them, not monsters.",
                new AcceptableValueRange<int>(0, 100)));

        // Calling it here makes the loaded values take effect at once. The handler then reapplies
        // every interface value after a change to any entry in this file, per-save rules included.
        ApplyFeel();
        config.SettingChanged += (_, _) => ApplyFeel();

        // Section "File 1" holds index 0, so slot i lines up with a saveFileNum of i as Get reads
        // it.
        for (var i = 0; i < Files; i++)
        {
            var section = $"File {i + 1}";
            JoinerLevel[i] = config.Bind(section, "Late joiner level", 0,
                "The level a player starts at when joining a save that's already running: 0 is level 1, 1 is the crew's lowest level, 2 is the crew's average level.");
            Ceiling[i] = config.Bind(section, "Level ceiling", 0,
                "The highest level anyone can reach in this save. 0 is no ceiling.");
            XpSpeed[i] = config.Bind(section, "XP speed percent", 100,
                "How fast everyone earns XP in this save. 100 is normal.");
            CareerMode[i] = config.Bind(section, "Career mode", 0,
                "0: pick your own department and spend points in the tree. 1: random draft, where everyone gets a random department for the whole run and picks one of three cards at each level-up.");
            DepartmentSlots[i] = config.Bind(section, "Department slots", 1,
                "How many players can share a department: 0 is unlimited, 1 is one each, 2 is two each. Players left without one become Unemployed.");
            BonusXpRule[i] = config.Bind(section, "Bonus XP", 1,
                "1: teamwork, awards and review grades give bonus XP, at most 40 a player a day (grades once a quota, on top). 0: they stay stamps and badges with no XP.");
        }
    }

    /// <summary>
    /// Turns 0–100 percentages into 0–1 factors, so a UI volume of 70 becomes 0.7 and a CRT
    /// strength of 60 becomes 0.6.
    /// </summary>
    private static void ApplyFeel()
    {
        Fx.Mode = Animations.Value;
        Fx.CrtOn = Crt.Value;
        Fx.CrtStrength = Mathf.Clamp(CrtStrength.Value, 0, 100) / 100f;
        Sfx.Volume = Mathf.Clamp(SoundVolume.Value, 0, 100) / 100f;
        Sfx.HoverSounds = HoverSounds.Value;
        SkillPresence.Shown = CrewSkillsShown.Value;
        SkillPresence.Volume = Mathf.Clamp(SkillSounds.Value, 0, 100) / 100f;
    }

    /// <summary>
    /// This is -1 when no network manager exists, which makes Get return its fallback.
    /// </summary>
    private static int File =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : -1;

    /// <summary>
    /// Each property passes a fallback and a range, so an XP speed of 5 in the file reads as 10,
    /// and 2000 reads as 1000.
    /// </summary>
    internal static int JoinerRule => Get(JoinerLevel, 0, 0, 2);
    internal static int LevelCeiling => Get(Ceiling, 0, 0, 999);
    internal static int Speed => Get(XpSpeed, 100, 10, 1000);
    /// <summary>
    /// These arrays exist from class load, but each slot stays null until Bind fills it.
    /// </summary>
    internal static readonly ConfigEntry<int>[] JoinerLevel = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] Ceiling = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] XpSpeed = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] CareerMode = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] DepartmentSlots = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] BonusXpRule = new ConfigEntry<int>[Files];

    /// <summary>
    /// A non-negative Host.RunMode decides on its own: 1 means draft and any other non-negative
    /// value means not. Only a negative RunMode falls back to this save's chosen mode.
    /// </summary>
    internal static bool Draft => Host.RunMode >= 0 ? Host.RunMode == 1 : ChosenMode == 1;
    internal static int ChosenMode => Get(CareerMode, 0, 0, 1);
    /// <summary>
    /// A result of 0, meaning unlimited or no active save, maps to int.MaxValue so callers can
    /// compare a count against it directly. Values of 1 and 2 pass through, and anything larger is
    /// clamped to 2 first.
    /// </summary>
    internal static int SlotLimit { get { var v = Get(DepartmentSlots, 0, 0, 2); return v <= 0 ? int.MaxValue : v; } }
    /// <summary>
    /// The fallback of 1 leaves bonus XP on when no save is active.
    /// </summary>
    internal static bool BonusXp => Get(BonusXpRule, 1, 0, 1) == 1;

    /// <summary>
    /// Reads the current save's entry and clamps it to [min, max]. For example, saveFileNum 1 reads
    /// the "File 2" section, so a stored ceiling of 1500 comes back as 999, while saveFileNum 3 or
    /// -1 returns the fallback untouched.
    /// </summary>
    private static int Get(ConfigEntry<int>[] entries, int fallback, int min, int max)
    {
        var file = File;
        return file >= 0 && file < Files
            ? Mathf.Clamp(entries[file].Value, min, max)
            : fallback;
    }
}
