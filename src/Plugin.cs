/*
 * Sets up the mod when BepInEx loads it: logging, key bindings, bound settings and stored career
 * data come first, then each Harmony patch class is applied in turn, and last come the links to
 * optional plugins. The statics that patched code reads (Log, Keys, the bound settings) are all
 * filled before any patch is applied, so no patched method can run while they are still unset.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BrariDex
{
    /// <summary>
    /// Hard dependencies stop BepInEx from loading this plugin when they are absent; soft ones only
    /// make it load after them when they are present.
    /// </summary>
    [BepInPlugin(Guid, "BrariDex", Version)]
    [BepInDependency(Lgu.Guid, DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", DependencyFlags.HardDependency)]
    [BepInDependency(GameRulesLink.Guid, DependencyFlags.SoftDependency)]
    [BepInDependency(LobbyLinks.CompatibilityGuid, DependencyFlags.SoftDependency)]
    [BepInDependency(LobbyLinks.ImprovementsGuid, DependencyFlags.SoftDependency)]
    [BepInDependency("FlipMods.HotbarPlus", DependencyFlags.SoftDependency)]
    [BepInDependency("FlipMods.ReservedItemSlotCore", DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id below.
        /// </summary>
        internal const string Guid = "braridex";
        internal const string Version = "1.9.5";
        internal static ManualLogSource Log;
        internal static Keybinds Keys;

        void Awake()
        {
            // Log is set first because the patch loop below reports its failures through it.
            Log = Logger;
            Keys = new Keybinds();
            Settings.Bind(Config);
            KeyRebind.Bind(Config);
            Career.Load();
            PhotoShare.CleanSessionTemp();
            var harmony = new Harmony(Guid);
            Type[] patches = {
                typeof(Host), typeof(Client), typeof(Tracker), typeof(Lgu), typeof(ReadyCheck),
                typeof(LobbyLinks), typeof(Passives), typeof(Perks), typeof(Specialties),
                typeof(Hud), typeof(FieldSkills), typeof(CrewSkills), typeof(WorldPerks),
                typeof(FatePerks), typeof(Awards), typeof(Records), typeof(ShipLog),
                typeof(Photo), typeof(DeathCam), typeof(ClipMoments), typeof(SkillPresence),
                typeof(PackNotice), typeof(TabletPose), typeof(HackerSkills), typeof(ScanSkills),
                typeof(SavePay), typeof(MenuLogo), typeof(ExtraSlots)
            };
            // Each class is patched on its own, so one that fails to apply is logged by name and
            // the others still load.
            foreach (var type in patches)
            {
                try { harmony.PatchAll(type); }
                catch (Exception e) { Log.LogWarning($"{type.Name} failed: {e}"); }
            }
            ExtraSlots.PatchMods(harmony);
            ClipAudio.RegisterMicHook(harmony);
            // The link is made only when that plugin is actually loaded; a failure there logs just
            // the message and loading carries on.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(GameRulesLink.Guid))
            {
                try { GameRulesLink.Register(); }
                catch (Exception e) { Log.LogWarning($"BaconGameRules link failed: {e.Message}"); }
            }
            LobbyLinks.Register();
            Log.LogInfo($"BrariDex {Version} loaded");
        }
    }
}
