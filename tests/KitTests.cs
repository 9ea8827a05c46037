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
        var ada = Host.Find(Host.IdOf(Game.Players[0]));
        int level = ada.Level, xp = ada.Xp;
        ada.Level = 4;
        ada.Xp = Levels.Need(4) - 1;
        string title = Levels.Title(5).ToUpperInvariant();
        bool partial = false, whole = false;
        try
        {
            Lobby.Land();
            Lobby.EndDay(0);
            for (int i = 0; i < 600 && !whole; i++)
            {
                Frames.Step(0.02f);
                var label = Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(text => text.text == title);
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
