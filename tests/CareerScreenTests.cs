/*
 * Drives the career screen the way a player would. Each test first calls Setup, which puts the
 * game in orbit with the screen shut and saves every host player record and the run mode. The test
 * then opens the screen with a key press and moves between tabs by calling the click handler of
 * the HoverTile whose label matches. Shown gathers the visible text under the screen's root so
 * asserts check what a player would read, and frames run between inputs so the host, client and
 * screen can respond. Every test calls Setup's undo delegate in finally, so the next test starts
 * from the same records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using DradeBex;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

/// <summary>The career screen, tab by tab, opened by its key and pressed as a click would.</summary>
public class CareerScreenTests
{
    /// <summary>
    /// Looked up by name on each use, so every call sees the screen object as it is now;
    /// GameObject.Find returns only active objects.
    /// </summary>
    static GameObject Root => GameObject.Find("BrariDex Career Screen");

    /// <summary>Every shown text under the screen's root, one string.</summary>
    static string Shown() => string.Join(" | ", Root.GetComponentsInChildren<TextMeshProUGUI>()
        .Where(text => text.gameObject.activeInHierarchy && text.text != "").Select(text => text.text));

    /// <summary>
    /// The failure message carries the whole shown string, so a missing label reports what the
    /// screen showed instead.
    /// </summary>
    static void Sees(string part) { string shown = Shown(); Assert.True(shown.Contains(part), part + " not in: " + shown); }

    /// <summary>The tile whose own label reads `label`.</summary>
    static HoverTile Tile(string label) => Root.GetComponentsInChildren<HoverTile>()
        .First(tile => tile.GetComponentsInChildren<TextMeshProUGUI>().Any(text => text.text == label));

    /// <summary>
    /// Calls the tile's click handler with an empty event instead of moving the mouse, then runs 40
    /// frames so the screen can rebuild before the next lookup; Tile uses First, so a label that
    /// isn't shown throws instead of clicking nothing.
    /// </summary>
    static void Click(string label) { Tile(label).OnPointerClick(new UnityEngine.EventSystems.PointerEventData()); Frames.Run(40); }

    /// <summary>K, then the tab (the screen opens on the tab it was left on).</summary>
    static void Open(string tab) { Key(Plugin.Keys.CareerScreen); Click(tab); }

    /// <summary>
    /// The single step between press and release lets the action read as pressed for a frame; the
    /// 40 frames afterwards give the screen time to open, close or switch tabs.
    /// </summary>
    static void Key(UnityEngine.InputSystem.InputAction action) { action.Press(); Frames.Step(); action.Release(); Frames.Run(40); }

    /// <summary>Holds the left button down on a tile long enough to charge it, then lets go.</summary>
    static void Hold(HoverTile tile)
    {
        var rect = (RectTransform)tile.transform;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        // The pointer goes to the tile's centre in world space before the left button goes down,
        // so the hold happens over the tile.
        mouse.SetPosition(rect.TransformPoint(rect.rect.center));
        mouse.Press(mouse.leftButton);
        // The press is fed to the virtual mouse and also to the tile's own pointer-down handler.
        tile.OnPointerDown(new UnityEngine.EventSystems.PointerEventData());
        // Sixty frames of holding is what this helper counts as long enough to charge; tests that
        // need the hold's outcome on the host run more frames afterwards.
        Frames.Run(60);
        mouse.Release(mouse.leftButton);
        Frames.Run(40);
    }

    static PlayerRecord Me => Client.Me;
    /// <summary>
    /// Mine is the host's copy of the local player's record, found by id, while Me is the client's
    /// view; tests write to Mine and call Host.Broadcast so the client and the screen catch up.
    /// </summary>
    static PlayerRecord Mine => Host.Find(Client.Me.Id);
    static GameNetcodeStuff.PlayerControllerB Ada => Game.Players[0];
    /// <summary>
    /// Only log lines after index `from` are searched, so a test takes ManualLogSource.Lines.Count
    /// before acting and matches only what that action wrote.
    /// </summary>
    static bool Logged(int from, string part) => ManualLogSource.Lines.Skip(from).Any(line => line.Contains(part));

    /// <summary>In orbit with a quick menu to hold, the screen shut, the crew's files and the run mode kept; undo puts all back.</summary>
    static Action Setup(int mode = -1)
    {
        Game.InOrbit();
        // CloseImmediate shuts a screen an earlier test left open before the first input.
        if (CareerScreen.IsOpen) CareerScreen.CloseImmediate();
        // Each host record is saved as JSON and later written back over the same object with
        // FromJsonOverwrite, so references held elsewhere stay valid while their fields return to
        // these values.
        var files = Host.Players.Select(record => (record, json: JsonUtility.ToJson(record))).ToList();
        int was = Host.Run.Mode;
        // Offers, waiting picks and perk picks are cleared for every player, so no draft or ready
        // perk carries into the test.
        foreach (var record in Host.Players) { record.Offer.Clear(); record.Waiting = record.PerkPicks = 0; }
        if (Mine.Department == "") Mine.Department = "Scout";   // else the upgrades screen prompts itself open after a day
        // The default of -1 leaves the run mode unchanged; tests pass 0 or 2 to pick one.
        if (mode >= 0) Host.Run.Mode = mode;
        Host.Broadcast();
        return () =>
        {
            CareerScreen.CloseImmediate();
            Game.CloseScreens();
            Host.Run.Mode = was;
            Game.GiveBackUpgrades();
            // Records are restored only after the screens close and the upgrades are given back;
            // then a broadcast brings the client to the values from before the test.
            foreach (var (record, json) in files) JsonUtility.FromJsonOverwrite(json, record);
            Host.Broadcast();
            Game.InOrbit();
        };
    }

    [Fact]
    public void KeyOpensHeaderAndFooterAndCloseGivesControlsBack()
    {
        var undo = Setup();
        try
        {
            Key(Plugin.Keys.CareerScreen);
            Assert.True(CareerScreen.IsOpen);
            Assert.True(Ada.quickMenuManager.isMenuOpen);
            string shown = Shown();
            Assert.Contains($"{Me.Xp} / {Levels.Need(Me.Level)} XP to level {Me.Level + 1}", shown);
            Assert.Contains(Levels.Title(Me.Level), shown);
            // Me.Level - Me.Level % 3 + 3 is the next multiple of 3 above the level: level 4 gives
            // 4 - 1 + 3 = 6, and level 6 gives 6 - 0 + 3 = 9.
            Assert.Contains($"NEXT PERK  LV {Me.Level - Me.Level % 3 + 3}", shown);   // a perk at every 3rd level
            // Setup cleared PerkPicks, so the ready count starts at zero.
            Assert.Contains("0 / 3 READY", shown);
            Click("[ CLOSE ]");
            Assert.False(CareerScreen.IsOpen);
            // Opening also sets the game's quick menu open, so the test checks that closing clears
            // it.
            Assert.False(Ada.quickMenuManager.isMenuOpen);

            Key(Plugin.Keys.Menu);                                  // M: straight onto Settings
            Sees("YOUR PLAYER SETTINGS");
            // A second M press closes the screen, as a second K does.
            Key(Plugin.Keys.Menu);
            Assert.False(CareerScreen.IsOpen);

            Key(Plugin.Keys.CareerScreen);
            Key(Plugin.Keys.CareerScreen);                          // K again closes
            Assert.False(CareerScreen.IsOpen);
            Key(Plugin.Keys.CareerScreen);
            Ada.quickMenuManager.CloseQuickMenu();                  // Escape: the game shuts its menu
            // Five frames let the screen notice that the quick menu shut under it and close too.
            Frames.Run(5);
            Assert.False(CareerScreen.IsOpen);
        }
        finally { undo(); }
    }

    [Fact]
    public void RefusedAtTheTerminalInChatInTheMenuOrUnderTheReel()
    {
        var undo = Setup();
        try
        {
            // Each pair sets one blocking state on the player and clears it afterwards. While it
            // is set, both the career key and the menu key must be refused and logged, which gives
            // two "not opened" lines per state.
            foreach (var (set, clear) in new (Action, Action)[] {
                (() => Ada.inTerminalMenu = true, () => Ada.inTerminalMenu = false),
                (() => Ada.isTypingChat = true, () => Ada.isTypingChat = false),
                (() => Ada.quickMenuManager.isMenuOpen = true, () => Ada.quickMenuManager.isMenuOpen = false) })
            {
                set();
                int from = ManualLogSource.Lines.Count;
                Key(Plugin.Keys.CareerScreen);
                Key(Plugin.Keys.Menu);
                // The state is cleared before the asserts so a failing assert can't leave the
                // player stuck in it.
                clear();
                Assert.False(CareerScreen.IsOpen);
                Assert.Equal(2, ManualLogSource.Lines.Skip(from).Count(line => line.Contains("CareerScreen: not opened")));
            }
            // Opening the reel over one photo puts the player under the reel; only the shut screen
            // is checked here, and SceneGone in finally closes the reel before undo.
            ClipReel.OpenSingle(new PhotoFile { File = "none.jpg" }, null);
            Key(Plugin.Keys.CareerScreen);
            Assert.False(CareerScreen.IsOpen);
        }
        finally { ClipReel.SceneGone(); undo(); }
    }

    [Fact]
    public void DeadOffTheShipGetsOnlyTheClips()
    {
        var undo = Setup();
        // The photo list is copied so finally can put it back exactly after the removal below.
        var photos = Career.Data.Photos.ToList();
        int today = Lobby.Round.gameStats.daysSpent + 1;
        // Today is taken as daysSpent + 1: with 3 days spent, photos of the current run stamped
        // day 4 are removed.
        Career.Data.Photos.RemoveAll(photo => photo.Run == Career.Data.RunsPlayed && photo.Day == today);   // a photo from today would open on itself
        try
        {
            Ada.isPlayerDead = true;
            // Dead and off the ship, the key opens the clips view alone, with no UPGRADES tab.
            Lobby.Round.inShipPhase = false;
            Key(Plugin.Keys.CareerScreen);
            Assert.True(CareerScreen.IsOpen);
            string shown = Shown();
            Assert.Contains("LAST CLIPS", shown);
            Assert.DoesNotContain("UPGRADES", shown);
            Lobby.Round.inShipPhase = true;                         // back in orbit: the clips opener shuts
            Frames.Run(5);
            Assert.False(CareerScreen.IsOpen);
        }
        finally { Career.Data.Photos.Clear(); Career.Data.Photos.AddRange(photos); undo(); }
    }

    [Fact]
    public void DraftPicksADepartmentTakesACardAndRerolls()
    {
        var undo = Setup(mode: 2);
        try
        {
            // An empty department with 3 waiting picks makes the upgrades tab open onto the
            // department choice.
            Mine.Department = ""; Mine.Waiting = 3; Host.Broadcast();
            Open("UPGRADES");
            Sees("PICK A DEPARTMENT");
            Click("SCOUT");                                         // a click shows it
            Sees("LOCK IN SCOUT");
            Assert.Equal("", Mine.Department);
            Hold(Tile("SCOUT"));                                    // a hold locks it in
            // The host record is read only after 200 more frames, giving the lock-in time to reach
            // the host.
            Frames.Run(200);
            Assert.Equal("Scout", Mine.Department);
            Sees("3 PICKS WAITING");

            int from = ManualLogSource.Lines.Count;
            Hold(Tile("[ HOLD TO TAKE ]"));
            Frames.Run(200);
            Assert.True(Logged(from, "Run: Ada took the card"));
            // Taking the card spends one of the 3 waiting picks, leaving 2.
            Assert.Equal(2, Mine.Waiting);
            Sees("2 PICKS WAITING");

            // One reroll is granted on the host and broadcast; the first REROLL spends it, so the
            // log reports 0 left.
            Mine.Rerolls = 1; Host.Broadcast(); Frames.Run(40);
            Click("REROLL");
            Frames.Run(60);
            Assert.True(Logged(from, "Run: Ada rerolled their cards, 0 rerolls left"));
            Click("REROLL");                                        // none left: the button says why
            // The quote and angle brackets around the words tie the match to text sitting directly
            // between markup tags.
            Sees("\">NO REROLLS LEFT<");
        }
        finally { undo(); }
    }

    [Fact]
    public void TreeBuysOnHoldShowsTheHostsRefusalAndResets()
    {
        var undo = Setup(mode: 0);
        try
        {
            // A department and 5 points let a tree node be bought.
            Mine.Department = "Scout"; Mine.Points = 5; Host.Broadcast();
            Open("UPGRADES");
            string node = "pathfinder";
            string label = Tree.Get(node).Label;
            // A click selects the node; the hold that follows buys one level of it.
            Click(label);
            Hold(Tile(label));
            Assert.Equal(1, Mine.LevelOf(node));
            Assert.True(Mine.Points < 5);
            Frames.Run(40);
            Sees("RESET POINTS");

            // The points left after the purchase are kept, so the reset below starts from the true
            // value.
            int left = Mine.Points;
            Mine.Points = 0;                                        // the host knows better than the screen
            int from = ManualLogSource.Lines.Count;
            Hold(Tile(label));
            Sees("\">NEEDS 2 POINTS<");                            // DENIED, with the host's reason

            Mine.Points = left;
            Click("RESET POINTS");
            // Reset takes two clicks, the second on the relabelled tile; it takes the node back to
            // level 0 and returns all 5 points.
            Click("CLICK AGAIN TO RESET");
            Assert.Equal(0, Mine.LevelOf(node));
            Assert.Equal(5, Mine.Points);
        }
        finally { undo(); }
    }

    /// <summary>A day on the moon and back, so the crew has worked and the reports came.</summary>
    static void PlayADay(bool debrief = false)
    {
        // The open-after-day setting is saved and restored, so `debrief` governs only this one
        // day.
        bool after = Settings.OpenAfterDay.Value;
        Settings.OpenAfterDay.Value = debrief;
        TimeOfDay.Instance.timeUntilDeadline = 1000f;   // not the firing day
        Lobby.Land();
        // A 30-point bonus named "Test bonus" goes onto the local player's host record before the
        // day ends; the reports test finds it on the receipt.
        Host.Bonus(Mine, "Test bonus", 30);
        Lobby.EndDay();
        Frames.Run(300, 0.05f);
        Settings.OpenAfterDay.Value = after;
    }

    [Fact]
    public void CrewRowsProfileHallAndACommendation()
    {
        var undo = Setup();
        try
        {
            PlayADay();
            // An Eotd for Cy on day 1 goes to the front of the host's hall; finally removes it by
            // name and day.
            Host.Run.Hall.Insert(0, new Eotd { Day = 1, Name = "Cy" });
            Host.Broadcast();
            Key(Plugin.Keys.CareerScreen);
            Frames.Run(200);                                        // the day's debrief plays out (3 s at most) and hands over to the upgrades
            Click("CREW");
            Sees("Bo"); Sees("Cy");
            Sees("DAY 1 CY");                                       // the hall
            // Bo's position among online players sorted by level, highest first, picks which
            // Profile click button to invoke: with Bo at level 5 between players at 7 and 3, Bo is
            // index 1.
            int boRow = Client.Latest.Players.Where(record => record.Online).OrderByDescending(record => record.Level).ToList().FindIndex(record => record.Name == "Bo");
            Root.GetComponentsInChildren<UnityEngine.UI.Button>().Where(button => button.name == "Profile click")
                .ElementAt(boRow).onClick.Invoke();                 // Bo's row (highest level first)
            Frames.Run(40);
            Sees("PROFILE  ·  BO");
            Click("BO");
            // Holding the first stamp's tile commends Bo; the host's record for Game.Players[1]
            // must then list Ada among its commends.
            Hold(Tile(Awards.StampNames[0]));
            var bo = Host.Find(Host.IdOf(Game.Players[1]));
            Assert.Contains(bo.Commends, stamp => stamp.Name == "Ada");
            Sees("YOU COMMENDED BO");
        }
        finally { Host.Run.Hall.RemoveAll(eotd => eotd.Name == "Cy" && eotd.Day == 1); undo(); }
    }

    [Fact]
    public void ReportsAfterADayDebriefReceiptReviewAndLog()
    {
        var undo = Setup();
        try
        {
            int from = ManualLogSource.Lines.Count;
            // With debrief on, the day's end opens the screen by itself.
            PlayADay(debrief: true);
            Assert.True(CareerScreen.IsOpen);
            Assert.True(Logged(from, "Career screen: debrief from level"));
            Click("REPORTS");
            Click("TODAY");
            Sees("CREW RECEIPT"); Sees("Back on the ship");
            Sees("BONUS"); Sees("Test bonus");
            Click("REVIEW");
            string review = Shown();
            // Either text passes, since a review may or may not exist yet at this point.
            Assert.True(review.Contains("No review yet.") || review.Contains("QUARTERLY PERFORMANCE REVIEW"), review);
            Click("LOG");
            // The LOG tab's count must equal every ship log line, and MINE's count only the lines
            // whose Who is the local player's id.
            int all = ShipLog.Lines.Count;
            Sees($"{all} LINE");
            Click("MINE");
            Sees($"{ShipLog.Lines.Count(entry => entry.Who == Me.Id)} LINE");
        }
        finally { undo(); }
    }

    // On the firing day the debrief is skipped, and the notice, not a stale report or review, opens.
    [Fact]
    public void AFiredPlayerSeesTheNoticeNotADebrief()
    {
        var undo = Setup();
        bool after = Settings.OpenAfterDay.Value;
        try
        {
            int from = ManualLogSource.Lines.Count;
            // Filling the quota and then calling SetNewProfitQuota leaves a review pending, which
            // must not open on the firing day.
            TimeOfDay.Instance.quotaFulfilled = TimeOfDay.Instance.profitQuota;
            TimeOfDay.Instance.SetNewProfitQuota();                 // its review waits for the screen
            Frames.Run(5);
            Settings.OpenAfterDay.Value = true;
            TimeOfDay.Instance.timeUntilDeadline = 0f;              // the deadline, quota not met
            Lobby.Land();
            Lobby.EndDay();
            Frames.Run(300, 0.05f);
            // The screen stays shut right after the day; the notice opens only after ResetShip and
            // 200 frames.
            Assert.False(CareerScreen.IsOpen);
            Lobby.Round.ResetShip();
            Frames.Run(200);
            Assert.True(CareerScreen.OnNotice);
            Sees("TERMINATION NOTICE");
            // No debrief or review-card line is logged from the test's start, so the notice took
            // their place.
            Assert.False(Logged(from, "Career screen: debrief from level"));
            Assert.False(Logged(from, "Career screen: review card"));
        }
        finally { Settings.OpenAfterDay.Value = after; TimeOfDay.Instance.timeUntilDeadline = 3000f; undo(); }
    }

    // The game state shuts the screen as a close does: the controls come back and it opens again.
    [Fact]
    public void AScreenShutByTheLandingGivesTheControlsBack()
    {
        var undo = Setup();
        bool after = Settings.OpenAfterDay.Value;
        try
        {
            Settings.OpenAfterDay.Value = false;
            TimeOfDay.Instance.timeUntilDeadline = 1000f;
            Key(Plugin.Keys.CareerScreen);
            Assert.True(CareerScreen.IsOpen);
            // Landing shuts the open screen with no frames run, and must clear the quick menu and
            // relock the cursor as a close does.
            Lobby.Land();
            Assert.False(CareerScreen.IsOpen);
            Assert.False(Ada.quickMenuManager.isMenuOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Lobby.EndDay();
            Frames.Run(300, 0.05f);
            // After the day the key opens the screen again, proving the landing's shut left
            // nothing stuck open.
            Key(Plugin.Keys.CareerScreen);
            Assert.True(CareerScreen.IsOpen);
        }
        finally { Settings.OpenAfterDay.Value = after; TimeOfDay.Instance.timeUntilDeadline = 3000f; undo(); }
    }

    [Fact]
    public void CareerFileBadgesAndNewAchievementsSeen()
    {
        var undo = Setup();
        var data = Career.Data;
        // The revived count, the highest level and whether first_promotion was done are saved so
        // finally restores the career data.
        int revived = data.Revived, highest = data.HighestLevel;
        bool done = data.Done.Contains("first_promotion");
        try
        {
            data.Revived = 3; data.HighestLevel = 2;
            if (!done) data.Done.Add("first_promotion");
            // Removing the seen mark makes the achievement show NEW; showing the list marks it
            // seen again.
            data.Seen.Remove("ach:first_promotion");
            Open("CAREER");
            Click("FILE");
            Sees("PERSONNEL FILE"); Sees("DAYS WORKED");
            Click("ACHIEVEMENTS");
            Sees("First Promotion | NEW |");
            Assert.True(Career.IsSeen("ach:first_promotion"));
            Click("BADGES");
            Click("LAZARUS");
            Assert.Equal("lazarus", Mine.Badge);
            Sees("WORN");
            Click("LAZARUS");                                       // too soon to change again
            Sees("\">WAIT ");
            Assert.Equal("lazarus", Mine.Badge);
            // The 200 frames let the wait after a badge change run out before the badge is taken
            // off.
            Frames.Run(200, 0.1f);
            Click("LAZARUS");                                       // take it off
            Assert.Equal("", Mine.Badge);
        }
        finally
        {
            data.Revived = revived; data.HighestLevel = highest;
            if (!done) data.Done.Remove("first_promotion");
            undo();
        }
    }

    /// <summary>The n-th button of the settings row labelled `label`.</summary>
    static HoverTile RowButton(string label, int n = 0)
    {
        var text = Root.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == label);
        // The row is the label's parent, and the row's controls are the siblings after the label.
        var row = text.transform.parent;
        int at = text.transform.GetSiblingIndex();
        // Only siblings after the label are scanned, skipping any without a HoverTile: with
        // children label, <, value, >, the tiles are < and >, so n = 1 picks >.
        return Enumerable.Range(at + 1, row.childCount - at - 1).Select(i => row.GetChild(i).GetComponent<HoverTile>())
            .Where(tile => tile != null).ElementAt(n);
    }

    static TMP_InputField RowField(string label)
    {
        var text = Root.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == label);
        var row = text.transform.parent;
        int at = text.transform.GetSiblingIndex();
        // Same walk as RowButton but for the first input field; First throws if the row has none.
        return Enumerable.Range(at + 1, row.childCount - at - 1).Select(i => row.GetChild(i).GetComponent<TMP_InputField>())
            .First(input => input != null);
    }

    /// <summary>
    /// Like Click, but for a tile found by position instead of by its label.
    /// </summary>
    static void Press(HoverTile tile) { tile.OnPointerClick(new UnityEngine.EventSystems.PointerEventData()); Frames.Run(40); }

    /// <summary>The career screen key's second slot, the tile after its first (K).</summary>
    static HoverTile SecondKey()
    {
        var tiles = Root.GetComponentsInChildren<HoverTile>().ToList();
        // The second slot is taken as the tile directly after the K tile in hierarchy order.
        return tiles[tiles.IndexOf(Tile("K")) + 1];
    }

    // The press that binds a second key is the rebind's alone: it doesn't also close the screen.
    [Fact]
    public void BindingASecondKeyDoesNotActOnItsOwnPress()
    {
        var undo = Setup();
        try
        {
            Open("SETTINGS");
            Click("KEYBINDS");
            // Clicking the second slot starts listening for a key, and J is the press that binds.
            Press(SecondKey());
            Game.Press(UnityEngine.InputSystem.Key.J);
            Assert.Equal("J", KeyRebind.KeyName(Plugin.Keys.CareerScreen, 1));
            Assert.True(CareerScreen.IsOpen);
            Game.Press(UnityEngine.InputSystem.Key.J);              // the next press is the key's
            Assert.False(CareerScreen.IsOpen);
            Key(Plugin.Keys.CareerScreen);                          // back where it was left: DEL clears the slot
            Press(SecondKey());
            // Delete clears the slot, leaving an empty key name.
            Game.Press(UnityEngine.InputSystem.Key.Delete);
            Assert.Equal("", KeyRebind.KeyName(Plugin.Keys.CareerScreen, 1));
        }
        finally { undo(); }
    }

    [Fact]
    public void SettingsRowsWriteTheirEntriesAndHostRulesGoToTheCrew()
    {
        var undo = Setup();
        bool hover = Settings.HoverSounds.Value;
        // Every setting the test changes is saved first and restored in finally.
        int volume = Settings.SoundVolume.Value, perPlayer = Settings.DayClipsPerPlayer.Value;
        try
        {
            Open("SETTINGS");
            Press(RowButton("Hover sounds"));                       // a toggle
            Assert.Equal(!hover, Settings.HoverSounds.Value);
            // The toggle's label after the press is the opposite of the old value.
            Sees(hover ? "OFF" : "ON");
            Press(RowButton("UI sound volume", 1));                 // a stepper's >
            Assert.True(Settings.SoundVolume.Value > volume);
            Sees(Settings.SoundVolume.Value.ToString());

            Click("HOST SETTINGS");
            // Messages are counted before the edit so only the ones it sends are searched.
            int sent = CustomMessagingManager.Sent.Count;
            var field = RowField("Reel clips shown / player");        // a typed number
            // Invoking onEndEdit with "7" acts as if the player typed 7 and left the field.
            field.onEndEdit.Invoke("7");
            Frames.Run(40);
            Assert.Equal(7, Settings.DayClipsPerPlayer.Value);
            Assert.Equal("7", RowField("Reel clips shown / player").text);
            // A state message sent after the edit must target client 1, so the new rule reached a
            // crew member.
            Assert.Contains(CustomMessagingManager.Sent.Skip(sent), message => message.Name == Net.StateMessage && message.Targets.Contains(1ul));
            Assert.Equal(7, Client.Latest.ReelPerPlayer);           // the rule the crew reads
        }
        finally { Settings.HoverSounds.Value = hover; Settings.SoundVolume.Value = volume; Settings.DayClipsPerPlayer.Value = perPlayer; undo(); }
    }

    [Fact]
    public void ClipsGalleryViewerControlsShareAndDelete()
    {
        ClipTests.Landed();
        // A clip is taken on the moon before Setup, so the gallery has one; Settle waits for its
        // files before the screen opens.
        Plugin.Keys.QuickClip.Press(); Frames.Step(); Plugin.Keys.QuickClip.Release(); Frames.Run(3);
        var clip = Career.Data.Photos.Last();
        ClipTests.Settle(clip);
        var undo = Setup();
        try
        {
            Open("CLIPS");
            // The first button that isn't a Profile click is invoked to open a clip in the viewer.
            Root.GetComponentsInChildren<UnityEngine.UI.Button>().First(button => button.name != "Profile click").onClick.Invoke();
            Frames.Run(40);
            Sees("< BACK TO CLIPS");
            Click("PAUSE"); Sees("PLAY");
            Click("LOOP: ON"); Sees("LOOP: OFF");
            Click("SPEED 1x"); Sees("SPEED 1.5x");
            Click("SPEED 1.5x"); Click("SPEED 0.5x"); Click("LOOP: OFF");   // back as they were
            int volume = Settings.ClipAudioVolume.Value;
            // Each - press lowers the clip volume by 10, and + puts it back before sharing.
            Click("-");
            Assert.Equal(volume - 10, Settings.ClipAudioVolume.Value);
            Click("+");
            int sent = CustomMessagingManager.Sent.Count;
            Click("SHARE WITH CREW");
            Sees("SENT TO YOUR CREW");
            Frames.Run(60);
            // Sharing must send a PhotoBinMessage to client 1 within the 60 frames.
            Assert.Contains(CustomMessagingManager.Sent.Skip(sent), message => message.Name == Net.PhotoBinMessage && message.Targets.Contains(1ul));
            Click("WATCH FULLSCREEN  [F]");
            Assert.True(ClipReel.IsOpen);
            Game.Press(UnityEngine.InputSystem.Key.Escape);         // back from fullscreen onto the viewer
            Frames.Run(40);
            Assert.True(CareerScreen.IsOpen);
            Click("DELETE CLIP");
            // Deleting needs a confirm click, after which the clip's record is gone from the
            // career photos.
            Click("CONFIRM DELETE");
            Assert.DoesNotContain(clip, Career.Data.Photos);
        }
        finally { ClipReel.SceneGone(); undo(); }
    }
}
