/*
 * Starts the game once and checks the mod came up whole: its loaded line is logged, no line
 * mentions "failed", the runner root exists, three players are online and braridex.cfg was
 * written.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

public class StartTests
{
    [Fact]
    public void LoadsEveryPatchClassAndRunsTheShip()
    {
        Game.Start();
        Assert.Contains("[Info: BrariDex] BrariDex 1.9.5 loaded", ManualLogSource.Lines);
        Assert.DoesNotContain(ManualLogSource.Lines, line => line.Contains("failed"));
        Assert.NotNull(Runner.Root);
        Assert.Equal(3, Host.Players.Count(record => record.Online));
        Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "braridex.cfg")));
    }
}
