/*
 * Checks sends and rebuilds that happen without anyone asking for them. These are the watching map
 * sent to a dead player, the tablet lowered for everyone when its holder dies, and the HUD lane
 * rebuilt after its canvas was destroyed. Messages are read back by skipping a count taken before
 * the action, then decoding each payload with FastBufferReader.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

/// <summary>Parts nothing started or handed on, and plain slips.</summary>
public class StartedAndHandedOnTests
{
    private static CustomMessagingManager.SentMessage[] SentSince(int from) =>
        CustomMessagingManager.Sent.Skip(from).ToArray();

    private static string Json(CustomMessagingManager.SentMessage message)
    {
        // Reads the payload as a string of two-byte characters (the false argument), in Temp
        // memory that the using releases.
        using var reader = new FastBufferReader(message.Bytes, Allocator.Temp);
        reader.ReadValueSafe(out string json, false);
        return json;
    }

    [Fact]
    public void HostSendsTheWatchingMapToTheDead()
    {
        Game.InOrbit();
        int before = CustomMessagingManager.Sent.Count;
        // Flags the round as out of the ship phase directly; the Game.InOrbit at the end puts it
        // back.
        Lobby.Round.inShipPhase = false;
        Game.Players[1].isPlayerDead = true;
        Frames.Run(40);
        // Client 1, the dead player, must be among the message's targets.
        Assert.Contains(SentSince(before), message => message.Name == "BrariDex.Skill" &&
            message.Targets.Contains(1ul) && Json(message).Contains("\"Kind\":\"watching\""));
        Game.InOrbit();
    }

    [Fact]
    public void TabletUpAtDeathIsLoweredForEveryone()
    {
        Game.InOrbit();
        Plugin.Keys.Skill.Press();
        Frames.Run(40);
        // Counted after the tablet is up, so its raise is not among the messages searched.
        int before = CustomMessagingManager.Sent.Count;
        Game.Players[0].isPlayerDead = true;
        Frames.Run(40);
        Plugin.Keys.Skill.Release();
        var lowered = SentSince(before).Where(message => message.Name == "BrariDex.Skill")
            .Select(message => JsonUtility.FromJson<Skill>(Json(message)))
            .Where(skill => skill.Kind == "tablet");
        // Back in orbit before the assert, so a failure still leaves the ship reset.
        Game.InOrbit();
        Assert.Contains(lowered, skill => skill.X == 0f);
    }

    [Fact]
    public void CalloutTapSaysWhyOnARebuiltHud()
    {
        Game.InOrbit();
        Frames.Run(200); // past any earlier ping's wait and the new employee's prompt
        CareerScreen.CloseImmediate();
        HudLane.Status("BEFORE");
        UnityEngine.Object.Destroy(GameObject.Find("BrariDex HUD Events")); // the scene went away
        Plugin.Keys.Skill.Press();
        Frames.Step();
        Plugin.Keys.Skill.Release();
        Frames.Step();
        var hud = GameObject.Find("BrariDex HUD Events");
        Assert.NotNull(hud);
        // The rebuilt HUD must show why the tap found nothing; inactive texts are included (the
        // true argument).
        Assert.Contains(hud.GetComponentsInChildren<TextMeshProUGUI>(true), text => text.text.StartsWith("PING") && text.text.Contains("NOTHING WITHIN"));
    }
}
