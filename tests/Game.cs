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
        // The day's clip reel holds the after-day steps while it plays: only the reel's own test
        // turns it on.
        Settings.ClipReel.Value = false;
        Lobby.Host("Ada", "Bo", "Cy");
        // The first shift's prompt opens the career screen once; the player closes it.
        Frames.Run(240);
        CloseScreens();
    }

    /// <summary>The player closes whatever screen the mod opened over the quick menu.</summary>
    internal static void CloseScreens()
    {
        if (CareerScreen.IsOpen) CareerScreen.Close();
        Frames.Run(30);
        Players[0].quickMenuManager.isMenuOpen = false;
    }

    internal static GameNetcodeStuff.PlayerControllerB[] Players => Lobby.Players;

    /// <summary>Back in orbit with the whole crew alive and aboard, as most tests begin.</summary>
    internal static void InOrbit()
    {
        Start();
        Lobby.Round.ReviveDeadPlayers();
        foreach (var player in Players)
        {
            player.isPlayerControlled = true;
            player.health = 100;
            player.isInHangarShipRoom = true;
        }
        Lobby.Round.inShipPhase = true;
        Lobby.Round.shipHasLanded = false;
        // A file left with no department would prompt the upgrades screen open by itself.
        var me = Host.Find(Host.IdOf(Players[0]));
        if (me != null && me.Department == "") { me.Department = "Scout"; Host.Broadcast(); }
        CloseScreens();
    }

    /// <summary>
    /// Gives Lategame Upgrades back every level the files' nodes ranked, in the grants a reset
    /// sends, so a clean-up that clears or restores the files leaves no drafted upgrade behind.
    /// </summary>
    internal static void GiveBackUpgrades()
    {
        foreach (var record in Host.Players)
        {
            var list = new GrantList();
            foreach (var level in record.Nodes)
                if (Tree.Get(level.Node) is { IsLgu: true } node && level.Levels > 0)
                    list.Grants.Add(new Grant { Upgrade = node.Upgrade, Levels = -level.Levels });
            if (list.Grants.Count > 0) Net.Grants(record.ClientId, list);
        }
    }

    /// <summary>An ask from another client's machine, written as the mod writes one.</summary>
    internal static void AskFrom(ulong client, Ask ask) => Unity.Netcode.NetworkManager.Singleton.CustomMessagingManager
        .ReceiveFrom(client, Net.AskMessage, Net.TestPack(JsonUtility.ToJson(ask)));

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
