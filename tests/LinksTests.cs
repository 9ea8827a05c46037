/*
 * Checks the mod's links to other mods: drafting levels Lategame Upgrades' ship upgrades,
 * registration with LobbyCompatibility, rule rows in BaconGameRules, and the main menu with
 * LobbyImprovements present. Each test makes the other mod look loaded, with Chainloader.List or
 * by creating its objects. It then runs the mod's link code and reads the result back through the
 * other mod's own API. The finally blocks remove those listings and put settings back, because
 * later tests share the same loaded game.
 */
using System.IO;
using System.Linq;
using BaconGameRules;
using BrariDex.Example;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using LobbyCompatibility.Enums;
using LobbyCompatibility.Features;
using MoreShipUpgrades.API;
using MoreShipUpgrades.Misc.Upgrades;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BrariDex.Tests;

public class LinksTests
{
    [Fact]
    public void ADraftedUpgradeLevelsTheShipUpgradeQuietlyAndRetiredOnesGoBack()
    {
        Game.InOrbit();
        var shoes = Lgu.Find("Running Shoes");
        var locksmith = Lgu.Find("Locksmith");
        // Ranked up straight through the API, so the Locksmith upgrade is not backed by any
        // drafted node; the test expects it taken back.
        UpgradeApi.TriggerUpgradeRankup(locksmith);   // bought back when the tree still gave it
        var me = Host.Find(Client.Me.Id);
        string id = Tree.Nodes.First(node => node.Upgrade == "Running Shoes").Id;
        var (offer, waiting) = (me.Offer, me.Waiting);
        try
        {
            // A one-card offer and one pick waiting, so the host accepts the draft ask for exactly
            // this node.
            me.Offer = new() { new DraftCard { Kind = "upgrade", Id = id } };
            me.Waiting = 1;
            Net.ToHost(new Ask { Kind = "draft", Target = 0, Node = id });
            Frames.Run(2);
            Assert.True(shoes.Unlocked);
            // The log shows one level gained out of the upgrade's two.
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Lgu: Running Shoes +1, now level 1 of 2"));
            Assert.Equal(new[] { "+1 run speed", "+2 run speed" }, Lgu.LevelEffects(shoes, out _));
            // A stand-alone upgrade named Running Shoes asks to show its notification; the draft
            // must keep that notice from being added.
            var upgrade = new GameObject("Shoes").AddComponent<BaseUpgrade>();
            Traverse.Create(upgrade).Field("upgradeName").SetValue("Running Shoes");
            upgrade.ShowUpgradeNotification();
            Assert.DoesNotContain("Running Shoes", BaseUpgrade.Notifications);
            // With ranks coming from the draft, the store offers no upgrade nodes to buy.
            Assert.Empty(UpgradeApi.GetPurchaseableUpgradeNodes());
            Assert.False(locksmith.Unlocked);
        }
        finally
        {
            shoes.Unlocked = locksmith.Unlocked = false;
            // Drops the drafted node from the file so Running Shoes isn't ranked again by later
            // tests.
            me.Nodes.RemoveAll(level => level.Node == id);
            (me.Offer, me.Waiting) = (offer, waiting);
            Host.Broadcast();
        }
    }

    [Fact]
    public void TheLobbyCompatibilityModIsLinked()
    {
        Game.InOrbit();
        // Makes LobbyCompatibility look loaded so Register takes the linking path.
        Chainloader.List(LobbyLinks.CompatibilityGuid, "LobbyCompatibility", "1.0.0");
        try
        {
            LobbyLinks.Register();
            // Single also fails if the mod registered twice.
            var mine = PluginHelper.Registered.Single(plugin => plugin.Guid == Plugin.Guid);
            Assert.Equal(new System.Version(Plugin.Version), mine.Version);
            // Minor strictness means the lobby's mod versions are compared down to the minor
            // number.
            Assert.Equal(VersionStrictness.Minor, mine.VersionStrictness);
            Assert.DoesNotContain(ManualLogSource.Lines, line => line.Contains("LobbyCompatibility link failed"));
        }
        finally
        {
            Chainloader.PluginInfos.Remove(LobbyLinks.CompatibilityGuid);
        }
    }

    [Fact]
    public void GameRuleRowsReadAndWriteTheSettings()
    {
        Game.InOrbit();
        Chainloader.List(GameRulesLink.Guid, "BaconGameRules", "1.0.0");
        // The first ceiling entry, so it can be restored after the rule writes to it.
        int was = Settings.Ceiling[0].Value;
        try
        {
            // The loader lists it before the mod wakes; Awake's own call does the rest.
            GameRulesLink.Register();
            var rows = RulesApi.Rules.Where(rule => rule.Heading == "CAREERS (BRARIDEX)").ToList();
            // Seven distinct row names under the mod's heading.
            Assert.Equal(7, rows.Select(rule => rule.Name).Distinct().Count());
            var ceiling = rows.First(rule => rule.Name == "Level ceiling");
            // A ceiling of 0 reads as None in the rules screen.
            Assert.Equal("None", ceiling.Format(0));
            // Writing through the rule's entry must change the mod's live setting.
            ceiling.Entry(0).Value = 12;
            Assert.Equal(12, Settings.LevelCeiling);
            // Departments can't be changed once the game has started.
            Assert.True(rows.First(rule => rule.Name == "Departments").LockedOnceStarted);
        }
        finally
        {
            Settings.Ceiling[0].Value = was;
            Chainloader.PluginInfos.Remove(GameRulesLink.Guid);
        }
    }

    // The dropped-mod notice shows at the process's first menu only, so one test loads the menu.
    [Fact]
    public void TheMainMenuShowsTheLogoNamesADroppedModAndFillsTheLobbyTags()
    {
        Game.InOrbit();
        bool was = Settings.MenuLogo.Value;
        Settings.MenuLogo.Value = true;
        // A removal list naming the old mod, plus that mod's folder with a dll, make it look still
        // installed, so the menu must name it.
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "SyroRa.removed.txt"), "# SyroRa\nOldAuthor-OldMod\n");
        string mod = Path.Combine(BepInEx.Paths.PluginPath, "OldAuthor-OldMod");
        Directory.CreateDirectory(mod);
        File.WriteAllText(Path.Combine(mod, "OldMod.dll"), "");
        // Creating the loader's object makes LobbyImprovements look present for the lobby tags and
        // secure-lobby choice.
        new GameObject("LobbyImprovements").AddComponent<LobbyImprovements.PluginLoader>();
        try
        {
            var menu = Lobby.Menu();
            // The logo replaces both the header image and the loading screen image.
            Assert.Equal("BrariDex MenuLogo", menu.transform.parent.Find("MenuContainer/MainButtons/HeaderImage").GetComponent<Image>().sprite?.name);
            Assert.Equal("BrariDex MenuLogo", menu.transform.parent.Find("MenuContainer/LoadingScreen/Image").GetComponent<Image>().sprite?.name);
            Assert.True(menu.menuNotification.activeSelf);
            Assert.StartsWith("SyroRa dropped OldMod. Remove it", menu.menuNotificationText.text);

            // The first host click fills in the mod's lobby tag and turns secure lobby on, saving
            // that choice.
            menu.ClickHostButton();
            Assert.Equal("careers1", menu.lobbyTagInputField.text);
            Assert.True(LobbyImprovements.PluginLoader.steamSecureLobby);
            Assert.Equal(true, LobbyImprovements.SaveLoadHandler.Saved["steamSecureLobby"]);
            // Once: the player's own choice afterwards is left alone.
            LobbyImprovements.PluginLoader.steamSecureLobby = false;
            menu.lobbyTagInputField.text = "friends";
            menu.ClickHostButton();
            Assert.False(LobbyImprovements.PluginLoader.steamSecureLobby);
            Assert.Equal("friends", menu.lobbyTagInputField.text);

            // The lobby list must filter by the same tag the host button filled in.
            var lobbies = menu.transform.parent.GetComponentInChildren<SteamLobbyManager>(true);
            lobbies.gameObject.SetActive(true);   // the player opens the lobby list
            Assert.Equal("careers1", lobbies.serverTagInputField.text);
        }
        finally
        {
            Settings.MenuLogo.Value = was;
            File.Delete(Path.Combine(BepInEx.Paths.ConfigPath, "SyroRa.removed.txt"));
            Directory.Delete(mod, true);
            Chainloader.PluginInfos.Remove(LobbyLinks.ImprovementsGuid);
            // Clears the once-only flag for the secure-lobby choice so the next menu load can set
            // it again.
            Career.Data.SecureLobbySet = false;
        }
    }
}
