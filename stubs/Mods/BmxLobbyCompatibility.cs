// Stand-in for the lobby-compatibility mod under its assembly's BMX.LobbyCompatibility.* names,
// which Tracker.cs brings in with its usings (it names none of their types): the attribute form
// of registering, [LobbyCompatibility(level, strictness)], and its two enums.
using System;

namespace BMX.LobbyCompatibility.Enums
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

namespace BMX.LobbyCompatibility.Attributes
{
    using BMX.LobbyCompatibility.Enums;

    [AttributeUsage(AttributeTargets.Class)]
    public class LobbyCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }

        public LobbyCompatibilityAttribute(CompatibilityLevel compatibilityLevel, VersionStrictness versionStrictness)
        {
            CompatibilityLevel = compatibilityLevel;
            VersionStrictness = versionStrictness;
        }
    }
}
