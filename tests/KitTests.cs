using System.Linq;
using BrariDex.Example;
using DradeBex;
using TMPro;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

/// <summary>The kit's effects as the mod's own screens use them: the promotion banner types its new title.</summary>
public class KitTests
{
    // Promotes Ada from level 4 to 5 at the day's end and watches the banner's new title (no
    // debrief, which would take the banner over).
    private static (bool partial, bool whole) Promote(FxMode mode)
    {
        Game.InOrbit();
        Settings.Animations.Value = mode;
        Settings.OpenAfterDay.Value = false;
        // An earlier day's promotions still held would join this day's batch and set where the roll
        // starts from: they come out now, and their banner runs out.
        Frames.Step(40f);
        Frames.Run(200, 0.02f);
        Game.InOrbit();
        var ada = Host.Find(Host.IdOf(Game.Players[0]));
        int level = ada.Level, xp = ada.Xp;
        string department = ada.Department;
        ada.Department = "Scout";   // else the upgrades prompt may open the screen, which drops the banner
        ada.Level = 4;
        ada.Xp = Levels.Need(4) - 1;
        Host.Broadcast();
        Frames.Step();
        string title = Levels.Title(5).ToUpperInvariant();
        bool partial = false, whole = false;
        int from = BepInEx.Logging.ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Lobby.EndDay(0);
            for (int i = 0; i < 600 && !whole; i++)
            {
                Frames.Step(0.02f);
                // An earlier banner leaves its title behind whole: read only this promotion's banner.
                if (!BepInEx.Logging.ManualLogSource.Lines.Skip(from).Any(line => line.Contains("Ceremony: banner for level 5"))) continue;
                var label = Object.FindObjectsOfType<TextMeshProUGUI>()
                    .FirstOrDefault(text => text.text == title && text.transform.parent.name == "Banner");
                if (label == null) continue;
                if (label.maxVisibleCharacters > 0 && label.maxVisibleCharacters < title.Length) partial = true;
                whole = label.maxVisibleCharacters >= title.Length;
            }
        }
        finally
        {
            Settings.Animations.Value = FxMode.Full;
            Settings.OpenAfterDay.Value = true;
            ada.Level = level;
            ada.Xp = xp;
            ada.Department = department;
            Host.Broadcast();
            Game.InOrbit();
        }
        return (partial, whole);
    }

    [Fact]
    public void ThePromotionBannerTypesItsTitleAndShowsItWholeWithAnimationsOff()
    {
        Assert.Equal((true, true), Promote(FxMode.Full));
        Assert.Equal((false, true), Promote(FxMode.Off));
    }
}
