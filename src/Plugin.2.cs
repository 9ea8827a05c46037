/*
 * Entry point of the BepInEx plugin. Awake sets the log and key bindings first, then binds
 * settings and rebinds, and loads the career. It then applies the Harmony patches class by class,
 * sets up the BaconGameRules link only when that plugin is loaded, and registers the lobby links.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BrariDex {
    /// <summary>
    /// Guid serves both as the BepInEx plugin id and as the Harmony instance id.
    /// </summary>
    [BepInPlugin(Guid, "BrariDex", Version)]
    [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("bacongamerules", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BMX.LobbyCompatibility", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("uk.1a3.lobbyimprovements", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin {
        internal const string Guid = "braridex";
        internal const string Version = "1.5.0";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Keybinds Keys;

        void Awake() {
            // Set first so that the later steps, including the patch loop, can log.
            Log = Logger;
            Keys = new Keybinds();
            Settings.Bind(Config);
            KeyRebind.Bind(Config);
            Career.Load();
            var harmony = new Harmony(Guid);
            // all patched separately: one bad patch must not switch the rest off
            foreach (var type in new[] { typeof(Host), typeof(Client), typeof(Tracker), typeof(Lgu),
                                         typeof(ReadyCheck), typeof(LobbyLinks), typeof(Passives),
                                         typeof(Perks), typeof(Specialties), typeof(Hud),
                                         typeof(FieldSkills), typeof(CrewSkills), typeof(WorldPerks),
                                         typeof(FatePerks), typeof(Awards), typeof(Records),
                                         typeof(ShipLog), typeof(Photo), typeof(SkillPresence),
                                         typeof(PackNotice), typeof(TabletPose), typeof(HackerSkills),
                                         typeof(ScanSkills), typeof(SavePay) }) {
                // PatchAll(type) applies only the patch attributes declared in that one class.
                try { harmony.PatchAll(type); }
                catch (Exception ex) { Log.LogWarning($"{type.Name} failed: {ex}"); }
            }
            // A soft dependency only affects load order, so whether the plugin is present is
            // checked here before calling into it.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("bacongamerules")) {
                try { GameRulesLink.Register(); } catch (Exception ex) { Log.LogWarning("BaconGameRules link failed: " + ex.Message); }
            }
            LobbyLinks.Register();
            Log.LogInfo("BrariDex " + Version + " loaded");
        }
    }
}
