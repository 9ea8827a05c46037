using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LobbyCompatibility.Attributes;
using LobbyCompatibility.Enums;
using LobbyCompatibility.Features;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace BrariDex;

/// <summary>
/// Lobby tagging: the host and search tag fields start with this mod's tag, LobbyCompatibility is told
/// the mod's and the pack's versions, and LobbyImprovements' Validate Steam Sessions is switched on once.
/// </summary>
internal static class LobbyLinks
{
    internal const string CompatibilityGuid = "BMX.LobbyCompatibility";
    internal const string ImprovementsGuid = "uk.1a3.lobbyimprovements";

    /// <summary>
    /// The lobby tag: "careers" and the mod's major version.
    /// </summary>
    internal static string Tag
    {
        get
        {
            // "1.5.0" gives "careers1". Only a new major version changes the tag, so every 1.x
            // player shares one tag.
            string[] parts = "1.5.0".Split('.');
            return "careers" + parts[0];
        }
    }

    /// <summary>
    /// Called from Awake once the other mods are loaded: registers with LobbyCompatibility when it
    /// is installed.
    /// </summary>
    internal static void Register()
    {
        // Checked first so that CompatibilityLink, and with it LobbyCompatibility's types, is
        // touched only when that mod is installed.
        if (!Chainloader.PluginInfos.ContainsKey(CompatibilityGuid)) return;
        try { CompatibilityLink.Register(); }
        catch (Exception e) { Plugin.Log.LogWarning("LobbyCompatibility link failed: " + e.Message); }
    }

    /// <summary>
    /// Hosting fills an empty lobby tag field with this mod's tag.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "ClickHostButton"), HarmonyPostfix]
    private static void FillHostTag(MenuManager __instance)
    {
        TMP_InputField tagField = __instance.lobbyTagInputField;
        // Whitespace-only text is replaced too, while a tag the player typed stays.
        if (tagField != null && string.IsNullOrWhiteSpace(tagField.text)) tagField.text = Tag;
        // Runs on every host click. SecureLobbyOnce returns early once the career flag is set.
        SecureLobbyOnce();
    }

    /// <summary>
    /// The lobby search field starts with this mod's tag when it is empty.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobbyManager), "OnEnable"), HarmonyPostfix]
    private static void FillSearchTag(SteamLobbyManager __instance)
    {
        TMP_InputField tagField = __instance.serverTagInputField;
        // Only an empty field is filled, each time the lobby list is enabled.
        if (tagField != null && string.IsNullOrEmpty(tagField.text)) tagField.text = Tag;
    }

    /// <summary>
    /// Switches on LobbyImprovements' Validate Steam Sessions setting once per career, through its own
    /// settings property and save handler, found by reflection.
    /// </summary>
    private static void SecureLobbyOnce()
    {
        // The flag lives in the career data, so once it is set the setting isn't forced on again,
        // even if the player turns it off.
        if (Career.Data.SecureLobbySet ||
            !Chainloader.PluginInfos.TryGetValue(ImprovementsGuid, out var info) || info.Instance == null) return;
        try
        {
            Assembly asm = info.Instance.GetType().Assembly;
            Type pluginLoader = asm.GetType("LobbyImprovements.PluginLoader");
            Type saveHandler = asm.GetType("LobbyImprovements.SaveLoadHandler");
            PropertyInfo sv = pluginLoader?.GetProperty("steamSecureLobby", BindingFlags.Public | BindingFlags.Static);
            MethodInfo save = saveHandler?.GetMethod("Save", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // A missing member returns without setting the flag, so the next host click tries
            // again.
            if (sv == null || save == null || !save.IsGenericMethodDefinition) return;
            sv.SetValue(null, true);
            // Written both to the property and through LobbyImprovements' own generic Save<bool>.
            save.MakeGenericMethod(typeof(bool)).Invoke(null, new object[] { "steamSecureLobby", true });
            // Set only after both calls succeed; an exception leaves the flag unset.
            Career.Data.SecureLobbySet = true;
            Career.Save();
            Plugin.Log.LogInfo("LobbyImprovements' Validate Steam Sessions is now on");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't turn on Validate Steam Sessions: " + e.Message); }
    }
}

/// <summary>Kept apart and not inlined, so LobbyCompatibility's types are only loaded when that mod is installed.</summary>
internal static class CompatibilityLink
{
    /// <summary>
    /// The modpack whose version lobbies have to match when it is installed.
    /// </summary>
    internal const string Pack = "SyroRa";

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // Minor strictness: lobbies must match this mod's major and minor version.
        PluginHelper.RegisterPlugin("braridex", new Version("1.5.0"), CompatibilityLevel.Everyone,
                                    VersionStrictness.Minor);
        Version pack = PackVersion();
        // Without the pack, only this mod is registered.
        if (pack == null) return;
        // Patch strictness: the pack's version must match in full.
        PluginHelper.RegisterPlugin(Pack, pack, CompatibilityLevel.Everyone, VersionStrictness.Patch);
        Plugin.Log.LogInfo($"LobbyCompatibility: lobbies need {Pack} {pack}, the version installed here");
    }

    /// <summary>
    /// The installed pack's version, read from its manifest.json on disk (none when the pack isn't
    /// here).
    /// </summary>
    private static Version PackVersion()
    {
        // Plugin folders whose name ends in "-SyroRa". The first one with a readable version
        // wins.
        foreach (string dir in Directory.GetDirectories(Paths.PluginPath, $"*-{Pack}"))
        {
            string manifest = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifest)) continue;
            // Only a three-part numeric version_number matches, such as "2.3.1". Any other value
            // skips this folder.
            Match m = Regex.Match(File.ReadAllText(manifest), "\"version_number\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
            if (m.Success) return new Version(m.Groups[1].Value);
        }
        return null;
    }
}
