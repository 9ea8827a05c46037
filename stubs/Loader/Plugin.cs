// Stand-in for the mod loader's plugin side (BepInEx): BaseUnityPlugin with its Logger and Config,
// the plugin attributes, and Paths, which point under the engine stand-in's data folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }
    }

    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    // A plugin is made as the loader makes it: added to a GameObject, so the engine stand-in runs
    // its Awake. The constructor reads the plugin's attribute, names the log source after it, opens
    // its config file and lists the plugin in Chainloader.PluginInfos.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Info = Chainloader.List(metadata, this, GetType().Assembly.Location);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string GameRootPath => UnityEngine.StandIn.DataRoot;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } = new System.Collections.Generic.Dictionary<string, PluginInfo>();

        // Stand-in: lists a plugin as loaded, the way the loader does before it makes the plugin;
        // a plugin made later with the same GUID fills in Instance. Returns the entry.
        public static PluginInfo List(BepInPlugin metadata, BaseUnityPlugin instance = null, string location = null)
        {
            if (!PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            if (instance != null) info.Instance = instance;
            if (location != null) info.Location = location;
            return info;
        }

        // Stand-in: lists a plugin that has no instance here, by its GUID, name and version.
        public static PluginInfo List(string guid, string name, string version) => List(new BepInPlugin(guid, name, version));
    }
}
