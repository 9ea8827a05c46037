using System;
using System.IO;
using BrariDex.Example;
using UnityEngine;
using Xunit;

// The mod's state is static, so tests run one at a time on one shared start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariDex.Tests;

/// <summary>Starts the mod once per test run, as the example does: loaded, then a hosted lobby.</summary>
internal static class Game
{
    private static bool _started;

    internal static void Start()
    {
        if (_started) return;
        _started = true;
        StandIn.DataRoot = Path.Combine(Path.GetTempPath(), "braridex-tests-" + Guid.NewGuid().ToString("N"));
        Lobby.LoadMod();
        Lobby.Host("Ada", "Bo", "Cy");
    }

    internal static GameNetcodeStuff.PlayerControllerB[] Players => Lobby.Players;

    /// <summary>Back in orbit with the whole crew alive and aboard, as most tests begin.</summary>
    internal static void InOrbit()
    {
        Start();
        foreach (var player in Players)
        {
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            player.isInHangarShipRoom = true;
        }
        Lobby.Round.inShipPhase = true;
        Lobby.Round.shipHasLanded = false;
        Frames.Run(2);
    }

    /// <summary>Presses a key for one frame.</summary>
    internal static void Press(UnityEngine.InputSystem.Key key)
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        keyboard.Press(key);
        Frames.Step();
        keyboard.Release(key);
        Frames.Step();
    }
}
