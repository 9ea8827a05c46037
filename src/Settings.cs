/*
 * Binds the mod's options to a BepInEx config file and exposes them as static entries that other
 * code reads. Bind must run once before anything else touches these members. It registers the
 * global interface and clip options, then pushes the feel-related ones into static fields of Fx,
 * Sfx and SkillPresence, and pushes them again on every later change. Last, it registers seven
 * rule entries for each of the three save slots. The per-save properties find the current save
 * index through Get, clamp the stored value into its legal range, and fall back to a fixed default
 * when no save is open or the index lies outside the slots.
 */
using BepInEx.Configuration;
using DradeBex;
using System.IO;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// Every ConfigEntry field here stays null until Bind runs, so all reads depend on Bind having been
/// called first.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Number of save slots that get their own rule section; it is also the length of every
    /// per-save array, and Get treats any save index at or above it as no save.
    /// </summary>
    internal const int Files = 3;
    /// <summary>
    /// Upper clamp for LevelCeiling; a stored 0 still means no ceiling because Get's minimum for it
    /// is 0.
    /// </summary>
    internal const int MaxCeiling = 9999;
    /// <summary>
    /// Upper clamp for the XP speed percent: 10000 is 100 times the normal value of 100.
    /// </summary>
    internal const int MaxSpeed = 10000;

    internal static ConfigEntry<bool> OpenAfterDay;
    internal static ConfigEntry<FxMode> Animations;
    internal static ConfigEntry<DeathCamMode> DeathCamera;
    internal static ConfigEntry<ClipAudioQuality> ClipAudioQuality;
    internal static ConfigEntry<ClipVideoQuality> ClipVideoQuality;
    internal static ConfigEntry<ClipFearSensitivity> ClipFearSensitivity;
    internal static ConfigEntry<int> SoundVolume;
    internal static ConfigEntry<int> CrtStrength;
    internal static ConfigEntry<int> SkillSounds;
    internal static ConfigEntry<int> PhotosKept;
    internal static ConfigEntry<int> ReelDelay;
    internal static ConfigEntry<int> ReelPause;
    internal static ConfigEntry<int> DayClipsPerPlayer;
    internal static ConfigEntry<int> ReelMaxTotal;
    internal static ConfigEntry<int> ClipAudioVolume;
    internal static ConfigEntry<int> ClipLengthSeconds;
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
    internal static ConfigEntry<bool> SpectatorHud;
    internal static ConfigEntry<bool> ShareDayClip;
    internal static ConfigEntry<bool> ClipReel;
    internal static ConfigEntry<bool> MenuLogo;
    internal static ConfigEntry<bool> ReelKickTerminal;
    internal static ConfigEntry<bool> SaveGif;
    internal static ConfigEntry<bool> BigGif;
    internal static ConfigEntry<bool> ClipDeaths;
    internal static ConfigEntry<bool> ClipWitness;
    internal static ConfigEntry<bool> ClipFear;
    internal static ConfigEntry<bool> ClipKills;
    internal static ConfigEntry<bool> ClipIgnoreSmallKills;
    internal static ConfigEntry<bool> ClipCloseCalls;
    internal static ConfigEntry<bool> ClipMines;
    internal static ConfigEntry<bool> ClipSpecial;
    internal static ConfigEntry<bool> ClipAudioEnabled;
    internal static ConfigEntry<bool> ClipAudioMic;
    /// <summary>
    /// Kept as one raw comma-separated string exactly as typed in the config; nothing here splits
    /// or trims it.
    /// </summary>
    internal static ConfigEntry<string> ClipIgnoredEnemies;

    /// <summary>
    /// Section and key strings are each entry's identity in the file, so renaming one makes BepInEx
    /// start that option from its default again. When a key already exists in the file, Bind
    /// returns the saved value and the default given here is ignored.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        OpenAfterDay = config.Bind("Interface", "Open the career screen after each day", true,
            "Opens the career screen in orbit after each day. The Career screen key (K, rebindable in the game's keybinds) opens it any time in orbit.");
        Animations = config.Bind("Interface", "Animations", FxMode.Full,
            "Full: every animation. Reduced: quick fades and moves only, with no flicker, shaking, particles, typing or hover sounds. Off: the screens change at once.");
        // AcceptableValueRange makes BepInEx hold this value within 0 to 100; ApplyFeel clamps
        // again anyway.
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
            "Keeps clips (with a small photo and a GIF copy in BrariDex/clips) of your deaths (including 1 s after death), witnessed teammate deaths, monster kills, close calls, mine blasts and apparatus pulls. They stay on your PC unless shared.");
        AlwaysReady = config.Bind("Interface", "Always ready", false,
            "Marks you ready by itself every time you're in orbit, so the ship can leave without waiting on you. The Ready key still turns it off until the next landing.");
        PhotosKept = config.Bind("Interface", "Photos kept", 500, new ConfigDescription("How many of your saved clips are kept on your PC (0 = unlimited / save all clips, or 10 to 5000). When exceeded, oldest go first.",
            new AcceptableValueRange<int>(0, 5000)));
        ShareDayClip = config.Bind("Interface", "Share death clips", true,
            "Back in orbit, up to two of your best clips from the day go to the crew by themselves for the end-of-day reel and report. Off: they stay on your PC unless you share one.");
        ClipReel = config.Bind("Interface", "End-of-day clip reel", true,
            "Back in orbit after a day with clips, plays the crew's clips one by one for everyone at the same time (Content Warning style). Can be hidden at any time.");
        DeathCamera = config.Bind("Interface", "Death camera", DeathCamMode.FirstPerson,
            "FirstPerson: keeps your death and its +1 s clip fully in stabilized first person inside your ragdoll's head before switching to spectate. ThirdPerson: 1.8 s hold on your ragdoll body. Vanilla: untouched game death camera.");
        ReelDelay = config.Bind("Clips", "Reel start delay", 2, new ConfigDescription("Seconds to wait in orbit before opening the synchronized Crew Clip Reel (1 to 8 s; solo uses about half).", new AcceptableValueRange<int>(1, 8)));
        ReelPause = config.Bind("Clips", "End-of-clip pause", 1, new ConfigDescription("Seconds to pause on the final frame of each clip in the reel before moving to the next clip or closing (0 to 4 s).", new AcceptableValueRange<int>(0, 4)));
        ReelKickTerminal = config.Bind("Clips", "Kick from terminal for reel", true,
            "When the Crew Clip Reel starts in orbit, cleanly exits the Terminal so everyone watches together. Off: stays hidden until you leave the Terminal.");
        DayClipsPerPlayer = config.Bind("Clips", "Max clips per player", 4,
            new ConfigDescription("How many of each player's best clips from a day are shared to the end-of-day Crew Clip Reel (0 = unlimited, or 1 to 50; all clips still save locally).", new AcceptableValueRange<int>(0, 50)));
        ReelMaxTotal = config.Bind("Clips", "Max clips shown in reel", 16,
            new ConfigDescription("Total cap on how many clips play in the end-of-day Crew Clip Reel across all players (0 = unlimited, or 1 to 100). All clips remain saved locally.", new AcceptableValueRange<int>(0, 100)));
        SaveGif = config.Bind("Clips", "Save GIF files", false,
            "Optional: also writes an animated .gif copy in BrariDex/clips for Discord (off by default to save disk & encode time; in-game clips work with or without GIFs).");
        BigGif = config.Bind("Clips", "Discord GIF size", true,
            "Exports animated GIFs at 480x288 (full Discord embed size, crisp 2x pixel-doubled) instead of compact 240x144. Does not affect multiplayer bandwidth.");
        ClipDeaths = config.Bind("Clips", "Clip on death", true, "Automatically record a clip (with +1 s post-death tail) when you die.");
        ClipWitness = config.Bind("Clips", "Clip witnessed deaths", true,
            "Automatically record a clip when you witness a crewmate die nearby.");
        ClipFear = config.Bind("Clips", "Clip fear and jumpscares", true,
            "Automatically record a clip on sudden fear/jumpscare spikes (Coil-head, Bracken, Ghost Girl, Masked) or discovering a dead teammate's body.");
        // The enum is fully qualified because the field has the same name; inside this class the
        // bare name would resolve to the field, not the type.
        ClipFearSensitivity = config.Bind("Clips", "Fear and jumpscare sensitivity", BrariDex.ClipFearSensitivity.Normal,
            "How easily jumpscares trigger a clip: Low (extreme scares + bodies only), Normal (Coil-head, Bracken, Ghost Girl, Masked & bodies — recommended), High (catches smaller scares too).");
        ClipLengthSeconds = config.Bind("Clips", "Clip buffer length", 4, new ConfigDescription("Seconds kept BEFORE a moment triggers (2 to 6 s; default 4 s + 1 s tail = ~5 s highlight clips).", new AcceptableValueRange<int>(2, 6)));
        ClipKills = config.Bind("Clips", "Clip monster kills", true, "Automatically record a clip when you kill a monster.");
        ClipIgnoreSmallKills = config.Bind("Clips", "Ignore small enemy kills", true,
            "Skip kill clips for small/nuisance enemies (Tulip Snakes, Snare Fleas, Hoarding Bugs, Manticoils, Bees, Locusts, Spore Lizards). Customize via 'Ignored kill enemies'.");
        ClipIgnoredEnemies = config.Bind("Clips", "Ignored kill enemies", "Tulip Snake, Centipede, Snare Flea, Hoarding bug, Manticoil, Doublewing, Locust, Bees, Puffer, Spore Lizard",
            "Comma-separated enemy names to skip for monster kill clips when 'Ignore small enemy kills' is ON.");
        ClipCloseCalls = config.Bind("Clips", "Clip close calls and falls", true,
            "Automatically record a clip when you survive a critical hit (<= 20 HP) or a hard fall.");
        ClipMines = config.Bind("Clips", "Clip mine blasts", true, "Automatically record a clip when you survive a nearby landmine explosion.");
        ClipSpecial = config.Bind("Clips", "Clip apparatus and clutch", true, "Automatically record a clip when pulling the Apparatus or lifting off as the Sole Survivor.");
        ClipAudioEnabled = config.Bind("Clips", "Record clip audio", true, "Captures in-game audio & crewmate voice chat into clips (4-bit IMA-ADPCM, ~22 KB/clip).");
        ClipAudioMic = config.Bind("Clips", "Record own microphone", true, "Mixes your own microphone into clips (auto-links with BaconAudio mic boost when installed).");
        ClipAudioVolume = config.Bind("Clips", "Clip audio volume", 85, new ConfigDescription("Playback volume for clips in the CLIPS viewer and Crew Clip Reel (0 to 100%).", new AcceptableValueRange<int>(0, 100)));
        ClipAudioQuality = config.Bind("Clips", "Clip audio quality", BrariDex.ClipAudioQuality.Medium,
            "Clip audio sample rate (host setting syncs to lobby): Low = 11 kHz retro (~22 KB), Medium = 16 kHz (~32 KB), High = 22 kHz (~44 KB), Crystal = 32 kHz (~64 KB).");
        ClipVideoQuality = config.Bind("Clips", "Clip video quality", BrariDex.ClipVideoQuality.Medium,
            "Clip resolution & smoothness: Low = 240x144 @ 10 FPS (retro tiny), Medium = 384x216 @ 12 FPS (sharp 16:9, default), High = 480x270 @ 15 FPS (HD smooth). Sent via chunked binary (zero Base64 bloat).");
        // Bound after the Clips entries but placed in the Interface section, so the section
        // string, not the order of the calls, decides where it is grouped in the file.
        SpectatorHud = config.Bind("Interface", "Spectator HUD", true,
            "While you're dead: a card for the teammate you watch (health, where they are, what they carry, monsters near them) and the crew on the left, the dead with what killed them and who they watch. Off: the game's own spectator view.");
        CrewPhotos = config.Bind("Interface", "Crew photos", true,
            "Shows the clips and photos your crew shares with you, with a note on the HUD. Off: shared ones are ignored.");
        Crt = config.Bind("Interface", "CRT effects", true,
            "An old monitor's look on the career screen: a slight flicker, a faint echo of the text and a slow, faint rolling bar. Text stays readable. Reduced animations keep only the echo.");
        CrtStrength = config.Bind("Interface", "CRT effects strength", 60,
            new ConfigDescription("How strong the CRT effects are, from 0 to 100.", new AcceptableValueRange<int>(0, 100)));
        CrewSkillsShown = config.Bind("Interface", "Show crewmate skills", true,
            "When a crewmate uses a skill, a small label over their head, a square pulse at their feet and a short emote (a dance for Taunt, a point for Callout). Only within 60 m.");
        SkillHints = config.Bind("Interface", "Skill hints", true,
            "Before you press the skill key, looking at something one of your skills works on shows HOLD Q and what it will do over the crosshair, or how long until it's ready. A monster chasing a Hacker shows Ghost Signal's, a hurt teammate near a Medic Field Medic's.");
        // This file check only shapes MenuLogo's default. It runs on every launch, but once the
        // key is saved in the config, that saved value wins whether or not the file exists.
        bool packRemoved = System.IO.File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "BaconPackRPG.removed.txt"));
        MenuLogo = config.Bind("Interface", "Main menu logo", packRemoved,
            "Shows the BRARIDEX badge as the main menu's logo, in place of the game's or another mod's (such as MoreCompany's). On by default with BaconPackRPG.");
        SkillSounds = config.Bind("Interface", "Skill sounds", 80,
            new ConfigDescription("The volume of the sounds a skill makes where it's used, from 0 to 100: the Taunt's horn, the Callout's ping and the rest. They are the game's own sounds, heard by distance, and only players hear them, not monsters.",
                new AcceptableValueRange<int>(0, 100)));
        // Must come after every entry it reads has been bound; called earlier, it would
        // dereference null ConfigEntry fields.
        ApplyFeel();
        // SettingChanged fires for any entry in this ConfigFile, including clip and per-save ones,
        // so each change re-pushes all seven feel values rather than only the one that changed.
        config.SettingChanged += (_, _) => ApplyFeel();

        // Builds sections "File 1" to "File 3"; array index i matches save index i, so save 0
        // reads its rules from "File 1".
        for (int i = 0; i < Files; i++)
        {
            string section = $"File {i + 1}";
            // The per-save entries carry no AcceptableValueRange, so any int is stored as typed
            // and the legal range is enforced only on read, in Get.
            JoinerLevel[i] = config.Bind(section, "Late joiner level", 0, "The level a player starts at when joining a save that's already running: 0 is level 1, 1 is the crew's lowest level, 2 is the crew's average level.");
            Ceiling[i] = config.Bind(section, "Level ceiling", 0, "The highest level anyone can reach in this save. 0 is no ceiling.");
            XpSpeed[i] = config.Bind(section, "XP speed percent", 100, "How fast everyone earns XP in this save. 100 is normal.");
            Departments[i] = config.Bind(section, "Departments", 0, "0: everyone picks a department. With random cards it's locked in for the run before the first cards come; with points it can change in orbit. 1: everyone gets a random department for the whole run.");
            Upgrades[i] = config.Bind(section, "Upgrades", 0, "0: random cards, three to pick one from at every level-up. 1: spend points in the tree. Both: a hand of perks every third level.");
            DepartmentSlots[i] = config.Bind(section, "Department slots", 1, "How many players can share a department: 0 is unlimited, 1 is one each, 2 is two each. Players left without one become Unemployed.");
            BonusXpRule[i] = config.Bind(section, "Bonus XP", 1, "1: teamwork, awards and review grades give bonus XP, at most 40 a player a day (grades once a quota, and saves, on top). 0: they stay stamps and badges with no XP.");
        }
    }

    /// <summary>
    /// Copies current values into static fields. The three 0–100 ints become 0–1 fractions, so 70
    /// gives 0.7 and 80 gives 0.8. The clamp turns a hand-edited -5 into 0 and 150 into 1.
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
    /// Yields the game's save index, or -1 when GameNetworkManager.Instance is null; Get turns -1
    /// into its fallback.
    /// </summary>
    private static int File => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : -1;

    /// <summary>
    /// Each array is created at type initialization with Files empty slots and filled by Bind's
    /// loop. If a per-save property is read before Bind while a save is open, entries[file] is null
    /// and the read throws.
    /// </summary>
    internal static readonly ConfigEntry<int>[] JoinerLevel = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] Ceiling = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] XpSpeed = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] Departments = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] Upgrades = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] DepartmentSlots = new ConfigEntry<int>[Files];
    internal static readonly ConfigEntry<int>[] BonusXpRule = new ConfigEntry<int>[Files];

    /// <summary>
    /// Clamped to 0–2, so a stored 5 acts as 2 (the crew average) and -1 acts as 0. With no save
    /// open it gives 0.
    /// </summary>
    internal static int JoinerRule => Get(JoinerLevel, 0, 0, 2);
    /// <summary>
    /// A stored 20000 becomes 9999, and a negative value becomes 0, which means no ceiling.
    /// </summary>
    internal static int LevelCeiling => Get(Ceiling, 0, 0, MaxCeiling);
    /// <summary>
    /// Fallback 100 is normal speed. A stored 0 is raised to 10, so XP never stops entirely, and
    /// 50000 is capped at 10000.
    /// </summary>
    internal static int Speed => Get(XpSpeed, 100, 10, MaxSpeed);
    /// <summary>
    /// A Host.RunMode of 0 or more overrides this machine's configuration; only a negative RunMode
    /// falls back to ChosenMode. The result is true for modes 1 and 2.
    /// </summary>
    internal static bool Draft => IsCards(Host.RunMode >= 0 ? Host.RunMode : ChosenMode);

    /// <summary>The combination the configuration chooses:
    /// 0 pick a department and points, 1 random department and cards, 2 pick and cards, 3 random and points.</summary>
    internal static int ChosenMode => Get(Departments, 0, 0, 1) == 1
        ? (Get(Upgrades, 0, 0, 1) == 0 ? 1 : 3)
        : (Get(Upgrades, 0, 0, 1) == 0 ? 2 : 0);

    /// <summary>
    /// Codes outside 0–3, including a negative, give false from both IsCards and IsRandom. Example:
    /// Departments 1 with Upgrades 1 makes ChosenMode 3, so IsCards is false and IsRandom is true.
    /// </summary>
    internal static bool IsCards(int mode) => mode == 1 || mode == 2;
    internal static bool IsRandom(int mode) => mode == 1 || mode == 3;

    /// <summary>
    /// Uses the same precedence as Draft: a non-negative Host.RunMode is checked before the local
    /// ChosenMode.
    /// </summary>
    internal static bool RandomDepartments => IsRandom(Host.RunMode >= 0 ? Host.RunMode : ChosenMode);

    /// <summary>
    /// Reads the Department slots rule for the current save, clamped to 0–2.
    /// </summary>
    internal static int SlotLimit
    {
        get
        {
            int limit = Get(DepartmentSlots, 0, 0, 2);
            // Zero becomes int.MaxValue so a comparison like count < SlotLimit never reaches a
            // cap. With no save open, the fallback 0 also means unlimited; a stored 7 clamps to 2
            // per department.
            return limit <= 0 ? int.MaxValue : limit;
        }
    }

    /// <summary>
    /// With no save open the fallback of 1 turns bonus XP on. A stored 5 clamps to 1 (on), and -3
    /// clamps to 0 (off).
    /// </summary>
    internal static bool BonusXp => Get(BonusXpRule, 1, 0, 1) == 1;

    /// <summary>
    /// Shared read path for every per-save rule. Fallback is returned untouched and unclamped, so
    /// callers choose a fallback that is already legal.
    /// </summary>
    private static int Get(ConfigEntry<int>[] entries, int fallback, int min, int max)
    {
        int file = File;
        // Both bounds are checked before indexing. An index of -1 (no save) or 3 and above skips
        // the array and returns fallback, so a save index outside the configured slots can't throw
        // here. Example: save index 2 with XpSpeed stored as 5 returns 10.
        return file >= 0 && file < Files ? Mathf.Clamp(entries[file].Value, min, max) : fallback;
    }
}
