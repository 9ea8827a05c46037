// Stand-in for the lobby-compatibility mod (LobbyCompatibility.*): PluginHelper keeps every plugin
// registered with the version and how strictly lobbies must match it (PluginHelper.Registered).
using System;
using System.Collections.Generic;
using LobbyCompatibility.Enums;

namespace LobbyCompatibility.Enums
{
    public enum CompatibilityLevel
    {
        ClientOnly,
        ServerOnly,
        Everyone,
        ClientOptional,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }
}

namespace LobbyCompatibility.Features
{
    public static class PluginHelper
    {
        // Stand-in: one registered plugin.
        public sealed class Plugin
        {
            public string Guid;
            public Version Version;
            public CompatibilityLevel CompatibilityLevel;
            public VersionStrictness VersionStrictness;
        }

        public static readonly List<Plugin> Registered = new List<Plugin>();

        public static void RegisterPlugin(string guid, Version version, CompatibilityLevel compatibilityLevel, VersionStrictness versionStrictness)
        {
            Registered.RemoveAll(p => p.Guid == guid);
            Registered.Add(new Plugin { Guid = guid, Version = version, CompatibilityLevel = compatibilityLevel, VersionStrictness = versionStrictness });
        }
    }
}
