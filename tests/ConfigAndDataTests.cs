/*
 * Exercises the plugin's settings, key bindings and career record end to end. Each test drives the
 * game through the Game and Frames helpers, changes a value, and then checks both the live effect
 * and the text written to braridex.cfg or career.json. Settings, key bindings and Career.Data are
 * static and outlive a single test, so every test that changes them puts them back in a finally
 * block.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using DradeBex;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BrariDex.Tests;

public class ConfigAndDataTests
{
    /// <summary>
    /// The file is read again on each access, so every assertion sees the text as written at that
    /// moment, after the latest setting change.
    /// </summary>
    private static string Cfg => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "braridex.cfg"));

    [Fact]
    public void SettingsAreInTheCfgAndApplyAtOnce()
    {
        Game.Start();
        Assert.Contains("[File 3]", Cfg);
        // The per-save sections and the default XP speed of 100 must already be in the cfg right
        // after start, before any value is touched.
        Assert.Contains("XP speed percent = 100", Cfg);
        Settings.Animations.Value = FxMode.Reduced;
        Settings.SoundVolume.Value = 30;
        try
        {
            // No frames run between the change and these checks, so Fx.Mode and Sfx.Volume must
            // follow the config at once; a volume of 30 reads back as 0.3, compared to three
            // decimals.
            Assert.Equal(FxMode.Reduced, Fx.Mode);
            Assert.Equal(0.3f, Sfx.Volume, 3);
            Assert.Contains("Animations = Reduced", Cfg);
        }
        finally
        {
            // These are the defaults the other tests expect, so they are restored even if an
            // assertion fails.
            Settings.Animations.Value = FxMode.Full;
            Settings.SoundVolume.Value = 70;
        }
    }

    [Fact]
    public void PerSaveRulesFollowTheSaveFileAndClamp()
    {
        Game.InOrbit();
        var game = GameNetworkManager.Instance;
        Settings.XpSpeed[1].Value = 250;
        try
        {
            game.saveFileNum = 1;
            // This runs long enough for the host to resend, so the client's latest state carries
            // the new speed of 250.
            Frames.Run(330); // the host resends its state every 5 s in orbit
            Assert.Equal(250, Client.Latest.Speed);
            Settings.XpSpeed[1].Value = 0;
            // Out-of-range speeds are clamped when read: 0 comes back as the floor of 10, and
            // 50000 comes back as Settings.MaxSpeed.
            Assert.Equal(10, Settings.Speed);
            Settings.XpSpeed[1].Value = 50000;
            Assert.Equal(Settings.MaxSpeed, Settings.Speed);
            Settings.JoinerLevel[1].Value = 5;
            Assert.Equal(2, Settings.JoinerRule);
            game.saveFileNum = 0;
            // Slot 0 still has its default of 100, and slot 7, which has no section, falls back to
            // the same 100 rather than failing.
            Assert.Equal(100, Settings.Speed);
            game.saveFileNum = 7; // no such slot: the fallback
            Assert.Equal(100, Settings.Speed);
            Settings.SoundVolume.Value = 150;
            // The volume setting itself caps at 100, so 150 is stored as 100.
            Assert.Equal(100, Settings.SoundVolume.Value);
        }
        finally
        {
            game.saveFileNum = 0;
            Settings.XpSpeed[1].Value = 100;
            Settings.JoinerLevel[1].Value = 0;
            Settings.SoundVolume.Value = 70;
            // The frames give the reset speed time to reach the client, so the next test does not
            // read the 250 from here.
            Frames.Run(330);
        }
    }

    [Fact]
    public void SevenKeysAndASecondKeyThatWorks()
    {
        Game.InOrbit();
        var keys = Plugin.Keys;
        // Slot 0 is the primary binding of each action, and these are the seven defaults.
        Assert.Equal(new[] { "K", "P", "Q", "X", "R", "M", "F7" },
            new[] { keys.CareerScreen, keys.CrewList, keys.Skill, keys.Mayday, keys.Ready, keys.Menu, keys.QuickClip }
                .Select(action => KeyRebind.KeyName(action, 0)));

        try
        {
            // Slot 1 is the second binding; the next key pressed becomes that binding and is
            // written to the cfg straight away.
            KeyRebind.Start(keys.CareerScreen, 1, null);
            Game.Press(Key.J);
            Assert.Contains("CareerScreen = <Keyboard>/j", Cfg);
            Frames.Run(30);
            // J toggles the screen as K does (the stand-in's action may already count the
            // binding press itself, so this reads the change, not the state).
            bool open = CareerScreen.IsOpen;
            Game.Press(Key.J);
            Frames.Run(30);
            // J must flip the screen once and then flip it back, just as the primary key does.
            Assert.NotEqual(open, CareerScreen.IsOpen);
            Game.Press(Key.J);
            Frames.Run(30);
            Assert.Equal(open, CareerScreen.IsOpen);
        }
        finally
        {
            Game.CloseScreens();
            // Pressing Delete on slot 1 clears the J binding, so it cannot open the screen in
            // later tests.
            KeyRebind.Start(keys.CareerScreen, 1, null);
            Game.Press(Key.Delete);
        }
    }

    [Fact]
    public void EscapeCancelsARebindAndDeleteClearsTheSecondKey()
    {
        Game.InOrbit();
        var ready = Plugin.Keys.Ready;
        KeyRebind.Start(ready, 1, null);
        Game.Press(Key.T);
        KeyRebind.Start(ready, 1, null);
        // Pressing Escape while a rebind waits keeps the earlier T binding and ends the wait, so
        // Waiting goes back to null.
        Game.Press(Key.Escape);
        Assert.Equal("T", KeyRebind.KeyName(ready, 1));
        Assert.Null(KeyRebind.Waiting);
        KeyRebind.Start(ready, 1, null);
        Game.Press(Key.Delete);
        Assert.Equal("", KeyRebind.KeyName(ready, 1));
        // Delete leaves an empty value in the cfg; carriage returns are stripped first so the
        // check also holds with Windows line endings.
        Assert.Contains("Ready = \n", Cfg.Replace("\r", ""));
        Frames.Run(30);
    }

    [Fact]
    public void CareerCountsSavesAndAnnouncesOnce()
    {
        Game.InOrbit();
        string file = Path.Combine(Application.persistentDataPath, "BrariDex", "career.json");
        var before = Career.Data;
        // Starting from 23, three reported days take the count to 26, and the Survivor achievement
        // must be logged exactly once during that climb.
        Career.Data = new CareerData { DaysSurvived = 23 };
        try
        {
            Career.Save();
            Career.Load(); // as at start
            for (int day = 0; day < 3; day++)
                Net.Report(new DayReport { Title = "DAY", Lines = { new XpLine { Id = "lan0", Label = "Back on the ship", Xp = 15 } } });
            Assert.Equal(26, Career.Data.DaysSurvived);
            Assert.Contains("\"DaysSurvived\": 26", File.ReadAllText(file));
            Assert.Single(ManualLogSource.Lines, line => line.Contains("Career: achievement Survivor"));

            // After reloading from disk, a fourth day makes 27 without a second announcement, so
            // the seen state has to survive the save and load.
            Career.Load(); // a restart
            Net.Report(new DayReport { Title = "DAY", Lines = { new XpLine { Id = "lan0", Label = "Back on the ship", Xp = 15 } } });
            Assert.Equal(27, Career.Data.DaysSurvived);
            Assert.Single(ManualLogSource.Lines, line => line.Contains("Career: achievement Survivor"));
        }
        finally
        {
            Career.Data = before;
            Career.Save();
        }
    }

    [Fact]
    public void AnOlderCareerFileMirrorsItsAwardsAsSeen()
    {
        Game.Start();
        string file = Path.Combine(Application.persistentDataPath, "BrariDex", "career.json");
        var before = Career.Data;
        try
        {
            // The file is in the old version 1 shape, with finished awards listed in Done. Loading
            // must keep QuotasMet, mark each listed award as seen under an ach: prefix, and raise
            // Version to 2.
            File.WriteAllText(file, "{\"Version\":1,\"QuotasMet\":10,\"Done\":[\"quota_crusher\"]}");
            Career.Load();
            Assert.Equal(10, Career.Data.QuotasMet);
            Assert.True(Career.IsSeen("ach:quota_crusher"));
            Assert.Equal(2, Career.Data.Version);
        }
        finally
        {
            Career.Data = before;
            Career.Save();
        }
    }
}
