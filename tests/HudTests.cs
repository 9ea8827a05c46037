/*
 * Drives the mod's HUD pieces through the shared game and checks what a player would read: the
 * danger line and kill feed on a landing, the event feed and terminal-colour theming, the held-key
 * crew list, the spectator panel for the dead, the once-per-department first-shift guide and the
 * extra hotbar slots. Each test starts from Game.InOrbit, changes a setting, grant or player flag,
 * and steps frames with Frames.Run so the mod's per-frame code can react. It then reads texts off
 * the mod's named canvases under Runner.Root, or the log lines. Changes are put back in finally
 * blocks because the mod's state is static and shared by the tests that follow.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BrariDex.Tests;

public class HudTests
{
    // Every text the mod's canvas of that name shows, hidden ones too, one per line.
    internal static string Texts(string canvas)
    {
        // A canvas that was never built gives an empty string, so a DoesNotContain check also
        // passes when the canvas is absent.
        var root = Runner.Root.Find(canvas);
        // Passing true takes inactive children too, so hidden texts count.
        return root == null ? "" : string.Join("\n", root.GetComponentsInChildren<TextMeshProUGUI>(true).Select(text => text.text));
    }

    // Any text anywhere that starts so (the HUD lines ride the tablet's readouts).
    internal static string Line(string start) =>
        Object.FindObjectsOfType<TextMeshProUGUI>(true).Select(text => text.text).FirstOrDefault(text => text.StartsWith(start));

    /// <summary>
    /// Builds a bare enemy outside any spawn path: a new object with an EnemyAI and a fresh
    /// EnemyType named Crawler, placed at the given point and set to move towards the given player.
    /// </summary>
    private static EnemyAI Monster(Vector3 at, GameNetcodeStuff.PlayerControllerB after)
    {
        var monster = new GameObject("Crawler").AddComponent<EnemyAI>();
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.enemyName = "Crawler";
        monster.transform.position = at;
        monster.SetMovingTowardsTargetPlayer(after);
        return monster;
    }

    [Fact]
    public void DangerLineAndKillFeedShowOnALanding()
    {
        Game.InOrbit();
        var ada = Game.Players[0];
        Host.TestGrant("danger_sense", 1);
        // Six metres from Ada along z, which is why the danger line below must read exactly 6 m.
        var monster = Monster(ada.transform.position + new Vector3(0, 0, 6), ada);
        try
        {
            Lobby.Land();
            Assert.Equal("DANGER  ·  6 m", Line("DANGER  ·"));
            // This hit is expected to end in a kill; the 40 frames give the event feed time to log
            // it.
            monster.HitEnemyServerRpc(5, 0, false);
            Frames.Run(40);
            Assert.Contains("LOGGED  ·  KILL", Texts("BrariDex HUD Events"));
        }
        finally
        {
            // The monster, the grant and the landing are all undone here so later tests start with
            // no danger sense and no stray enemy.
            Object.Destroy(monster.gameObject);
            Host.TestGrant("danger_sense", 0);
            Game.InOrbit();
        }
    }
}

public class HudRuleTests
{
    [Fact]
    public void HudEventsOffKeepsTheFeedQuiet()
    {
        Game.InOrbit();
        // With the feed off, a note sent straight to the client must leave no text behind.
        Settings.HudEvents.Value = false;
        try
        {
            Client.OnNote(new Note { Label = "QUIET", Xp = 7 });
            Frames.Run(2);
            Assert.DoesNotContain("QUIET", HudTests.Texts("BrariDex HUD Events"));
        }
        finally { Settings.HudEvents.Value = true; }
    }

    [Fact]
    public void ANewTerminalColourRebuildsTheHud()
    {
        Game.InOrbit();
        // The colour before the test, to check that the HUD follows the terminal back to it.
        Color was = Ui.Main;
        var terminal = Object.FindObjectOfType<Terminal>();
        try
        {
            // The 70-frame waits around each change give the mod time to notice the terminal's new
            // text colour before the log line and Ui.Main are checked.
            Frames.Run(70);
            terminal.screenText.textComponent.color = new Color(0.2f, 0.6f, 1f);
            Frames.Run(70);
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("the terminal's theme changed"));
            Assert.Equal(new Color(0.2f, 0.6f, 1f), Ui.Main);
            // Setting the old colour back must rebuild the HUD a second time, to the first colour.
            terminal.screenText.textComponent.color = was;
            Frames.Run(70);
            Assert.Equal(was, Ui.Main);
        }
        finally { terminal.screenText.textComponent.color = was; }
    }
}

public class CrewListTests
{
    // The game gives the local player the quick menu when it joins. With a department, the
    // career screen doesn't open by itself to ask for one; one that did is closed.
    internal static QuickMenuManager QuickMenu()
    {
        // Returns the local player's quick menu, closed, with no career screen or clip reel over
        // it.
        var local = Game.Players[0];
        var me = Host.Find(Client.Me.Id);
        // Only an empty department is filled in, so an existing choice is kept.
        if (me.Department == "") { me.Department = "Medic"; Host.Broadcast(); }
        if (CareerScreen.IsOpen) CareerScreen.CloseImmediate();
        if (ClipReel.IsOpen) ClipReel.HideLocal();
        // The crew list stays hidden while this menu is open, so it has to start closed.
        local.quickMenuManager.isMenuOpen = false;
        return local.quickMenuManager;
    }

    /// <summary>
    /// Checks activeSelf on the list object itself; a canvas that doesn't exist counts as not
    /// shown.
    /// </summary>
    private static bool Shown() => Runner.Root.Find("BrariDex Crew List") is { } list && list.gameObject.activeSelf;

    [Fact]
    public void HeldKeyShowsTheCrewByLevel()
    {
        Game.InOrbit();
        QuickMenu();
        var bo = Host.Find(Host.IdOf(Game.Players[1]));
        int level = bo.Level;
        // Level 9 puts Bo at the top of the list, ahead of Ada and Cy.
        bo.Level = 9;
        Host.Broadcast();
        // The key stays held through the checks and is released in the finally block.
        Plugin.Keys.CrewList.Press();
        try
        {
            Frames.Run(3);
            Assert.True(Shown());
            // Rows are ordered by height, highest first, so index 0 is the top row on screen.
            var rows = Runner.Root.Find("BrariDex Crew List").GetComponentsInChildren<RectTransform>()
                .Where(rect => rect.name == "Row").OrderByDescending(rect => rect.anchoredPosition.y)
                .Select(rect => string.Join(" ", rect.GetComponentsInChildren<TextMeshProUGUI>().Select(text => text.text))).ToList();
            Assert.Equal(3, rows.Count);
            Assert.Contains("Bo", rows[0]);
            Assert.Contains("LV 9", rows[0]);
            Assert.Contains("Ada", rows[1]);
            Assert.Contains("Cy", rows[2]);
            Assert.Contains("CREW  ·  3 ONLINE", HudTests.Texts("BrariDex Crew List"));
        }
        finally
        {
            Plugin.Keys.CrewList.Release();
            bo.Level = level;
            Host.Broadcast();
            Frames.Run(2);
        }
        // Checked only after the try block passes: releasing the key must hide the list again.
        Assert.False(Shown());
    }

    [Fact]
    public void CrewListStandsAsideWhileChattingAtTheTerminalOrInTheQuickMenu()
    {
        Game.InOrbit();
        var local = Game.Players[0];
        var menu = QuickMenu();
        Plugin.Keys.CrewList.Press();
        try
        {
            // Chatting, the terminal and the quick menu are each turned on alone while the key is
            // held; each must hide the list by itself.
            local.isTypingChat = true;
            Frames.Run(2);
            Assert.False(Shown());
            local.isTypingChat = false;
            local.inTerminalMenu = true;
            Frames.Run(2);
            Assert.False(Shown());
            local.inTerminalMenu = false;
            menu.isMenuOpen = true;
            Frames.Run(2);
            Assert.False(Shown());
            menu.isMenuOpen = false;
            Frames.Run(2);
            // With all three cleared and the key still held, the list comes back.
            Assert.True(Shown());
        }
        finally
        {
            local.isTypingChat = local.inTerminalMenu = menu.isMenuOpen = false;
            Plugin.Keys.CrewList.Release();
            Frames.Run(2);
        }
    }
}

public class SpectatorHudTests
{
    [Fact]
    public void ADeadPlayerSeesWhoTheyWatchAndTheCrewPanel()
    {
        Game.InOrbit();
        var (ada, bo, cy) = (Game.Players[0], Game.Players[1], Game.Players[2]);
        CrewListTests.QuickMenu();
        Lobby.Land();
        try
        {
            ada.KillPlayer(Vector3.zero);                           // watching Bo
            Frames.Run(5);
            bo.KillPlayer(Vector3.zero);                            // then the next one on, Cy
            // Client 1's ask to watch target 0 goes straight to the host.
            Host.HandleAsk(1, new Ask { Kind = "watch", Target = 0 });
            Frames.Run(60);
            string shown = HudTests.Texts("BrariDex Spectator");
            Assert.Contains("Cy", shown);
            // Replace widens single-spaced separators to the two-space form, so either spacing
            // matches.
            Assert.Contains("OUT THERE  ·  1", shown.Replace(" · ", "  ·  "));
            Assert.Contains("DEAD  ·  2", shown.Replace(" · ", "  ·  "));
            // Bo's row reads the host's map: Bo watches Ada.
            Assert.Contains("YOU", shown);
            Assert.Contains("CY", shown);
        }
        finally { Game.InOrbit(); }
    }

    [Fact]
    public void SpectatorHudOffBuildsNothingForTheDead()
    {
        Game.InOrbit();
        CrewListTests.QuickMenu();
        Lobby.Land();
        // Turned off after the landing but before the death, so the panel would be built only
        // after this point.
        Settings.SpectatorHud.Value = false;
        try
        {
            Game.Players[0].KillPlayer(Vector3.zero);
            Frames.Run(30);
            var canvas = Runner.Root.Find("BrariDex Spectator");
            // Either no spectator canvas exists or it holds no Card.
            Assert.True(canvas == null || !canvas.GetComponentsInChildren<RectTransform>().Any(rect => rect.name == "Card"));
        }
        finally
        {
            Settings.SpectatorHud.Value = true;
            Game.InOrbit();
        }
    }
}

public class GuideTests
{
    /// <summary>
    /// The guides file under the game's data folder; reading it throws if no guide has been
    /// recorded yet.
    /// </summary>
    private static string Seen => File.ReadAllText(Path.Combine(Application.persistentDataPath, "BrariDex", "guides.txt"));

    [Fact]
    public void AFirstShiftGuideShowsOncePerDepartment()
    {
        Game.InOrbit();
        var me = Host.Find(Client.Me.Id);
        string department = me.Department;
        try
        {
            // Engineer comes twice, so the second switch back to it must not show its guide again.
            foreach (var next in new[] { "Engineer", "Hacker", "Engineer" })
            {
                me.Department = next;
                Host.Broadcast();
                Frames.Run(70);
            }
            Assert.Contains("Engineer", Seen);
            Assert.Contains("Hacker", Seen);
            // Exactly one log line for Engineer proves the guide showed once across both switches.
            Assert.Single(ManualLogSource.Lines, line => line.EndsWith("the first shift's guide for Engineer"));
        }
        finally
        {
            me.Department = department;
            Host.Broadcast();
        }
    }
}

public class ExtraSlotsTests
{
    [Fact]
    public void CargoShortsAndHolsterAddSlotsFramesAndKeys()
    {
        Game.InOrbit();
        CrewListTests.QuickMenu();
        var ada = Game.Players[0];
        try
        {
            Host.TestGrant(ExtraSlots.CargoNode, 1);
            Host.TestGrant(ExtraSlots.HolsterNode, 1);
            Frames.Run(3);
            // The game's four slots plus one from each grant.
            Assert.Equal(6, ada.ItemSlots.Length);
            var names = HUDManager.Instance.itemSlotIconFrames.Select(frame => frame.name).ToList();
            // The two new frames follow the game's four, cargo first.
            Assert.Equal(new[] { "BrariDex Cargo Slot", "BrariDex Holster Slot" }, names.Skip(4));
            // The grants may open a screen over the game, so everything is closed again before the
            // key press.
            CrewListTests.QuickMenu();
            // Digit6 picks the sixth slot, which is index 5 counting from zero.
            Game.Press(UnityEngine.InputSystem.Key.Digit6);
            Assert.Equal(5, ada.currentItemSlot);
            // HotbarPlus resizing the bar keeps the slots on top of it.
            HotbarPlus.Patches.PlayerPatcher.ResizeInventory();
            Assert.Equal(6, ada.ItemSlots.Length);
        }
        finally
        {
            Host.TestGrant(ExtraSlots.CargoNode, 0);
            Host.TestGrant(ExtraSlots.HolsterNode, 0);
            Frames.Run(3);
        }
        // With both grants taken back, the hotbar and its frames return to four.
        Assert.Equal(4, ada.ItemSlots.Length);
        Assert.Equal(4, HUDManager.Instance.itemSlotIconFrames.Length);
    }
}
