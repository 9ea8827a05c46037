/*
 * Connects the game's lobby menus to two optional lobby mods and gives lobbies a default tag. Tag
 * is derived from the major version, so "1.9.5" gives "careers1". The Harmony postfixes put it
 * into the host and search Tag fields only when they are blank. Hosting also triggers a one-time,
 * reflection-based switch of a LobbyImprovements setting. Whether that switch has happened is kept
 * in Career.Data and saved.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LobbyCompatibility.Enums;
using LobbyCompatibility.Features;
using TMPro;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// Links to the lobby mods LobbyCompatibility and LobbyImprovements, and the lobby tag the mod fills in.
/// </summary>
internal static class LobbyLinks
{
    /// <summary>
    /// Plugin ids checked in the Chainloader before either mod is touched.
    /// </summary>
    internal const string CompatibilityGuid = "BMX.LobbyCompatibility";
    internal const string ImprovementsGuid = "uk.1a3.lobbyimprovements";

    /// <summary>
    /// The lobby tag filled in for the player: "careers" and the mod's major version.
    /// </summary>
    internal static string Tag => "careers" + Plugin.Version.Split('.')[0];

    /// <summary>Registers with LobbyCompatibility when it's installed.</summary>
    internal static void Register()
    {
        // Registration is attempted only when LobbyCompatibility is loaded, and a failure is
        // logged rather than thrown.
        if (!Chainloader.PluginInfos.ContainsKey(CompatibilityGuid)) return;
        try { CompatibilityLink.Register(); }
        catch (Exception e) { Plugin.Log.LogWarning("LobbyCompatibility link failed: " + e.Message); }
    }

    /// <summary>Fill the hosting lobby's Tag field when the player left it blank.</summary>
    [HarmonyPatch(typeof(MenuManager), "ClickHostButton")]
    [HarmonyPostfix]
    private static void FillHostTag(MenuManager __instance)
    {
        var field = __instance.lobbyTagInputField;
        // A tag the player typed is kept.
        if (field != null && string.IsNullOrWhiteSpace(field.text)) field.text = Tag;
        // Runs on every host click but returns at once after its first success.
        SecureLobbyOnce();
    }

    /// <summary>
    /// Fill the Tag field on the lobby list when the player left it blank.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobbyManager), "OnEnable")]
    [HarmonyPostfix]
    private static void FillSearchTag(SteamLobbyManager __instance)
    {
        var field = __instance.serverTagInputField;
        if (field != null && string.IsNullOrEmpty(field.text)) field.text = Tag;
    }

    /// <summary>
    /// When LobbyImprovements is present, its Validate Steam Sessions setting is switched on once
    /// and saved. After that the player's toggle in LobbyImprovements' config decides.
    /// </summary>
    private static void SecureLobbyOnce()
    {
        // The saved flag is what limits this to once; after it is set, the player's own setting is
        // never touched again.
        if (Career.Data.SecureLobbySet) return;
        if (!Chainloader.PluginInfos.TryGetValue(ImprovementsGuid, out var info)) return;
        if (info.Instance == null) return;
        try
        {
            var asm = info.Instance.GetType().Assembly;
            var loader = asm.GetType("LobbyImprovements.PluginLoader");
            var save = asm.GetType("LobbyImprovements.SaveLoadHandler");
            var secure = loader?.GetProperty("steamSecureLobby", BindingFlags.Public | BindingFlags.Static);
            var method = save?.GetMethod("Save", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // If the property or a generic Save isn't found, this returns without setting the
            // flag, so the next host click tries again.
            if (secure == null || method == null || !method.IsGenericMethodDefinition) return;
            secure.SetValue(null, true);
            // Calls Save<bool>("steamSecureLobby", true) after setting the static property.
            method.MakeGenericMethod(typeof(bool)).Invoke(null, new object[] { "steamSecureLobby", true });
            // The flag is set and saved only after both calls succeed.
            Career.Data.SecureLobbySet = true;
            Career.Save();
            Plugin.Log.LogInfo("LobbyImprovements' Validate Steam Sessions is now on");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't turn on Validate Steam Sessions: " + e.Message);
        }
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
        PluginHelper.RegisterPlugin(Plugin.Guid, new Version(Plugin.Version), CompatibilityLevel.Everyone,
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
