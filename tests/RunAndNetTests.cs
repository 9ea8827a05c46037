/*
 * Tests for loading and saving the run, late joiners, BrariDex's custom network messages and the
 * RpgApi hooks used by other mods. ShipLoads writes a run as JSON into the save with ES3, then
 * calls StartOfRound's non-public Start through reflection so the ship loads that run. Tests store
 * Host.Run first and reload it in finally. Outgoing messages are read from
 * CustomMessagingManager.Sent, counted from a baseline and filtered by name. Incoming ones are
 * injected with ReceiveFrom under a client id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using BrariDex.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

public class RunAndNetTests
{
    private static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    /// <summary>
    /// Messages recorded after the first count entries, keeping only those with the given name.
    /// </summary>
    private static List<CustomMessagingManager.SentMessage> SentSince(int count, string name) =>
        CustomMessagingManager.Sent.Skip(count).Where(message => message.Name == name).ToList();

    // The ship loads again: the game's StartOfRound.Start, with the run as the save holds it.
    private static void ShipLoads(string runJson)
    {
        ES3.Save("BrariDex", runJson, GameNetworkManager.Instance.currentSaveFileName);
        // Start is not public, so it is found by reflection and invoked on the live StartOfRound.
        typeof(StartOfRound).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Lobby.Round, null);
        // A few frames let the load finish before the tests read the records.
        Frames.Run(5);
    }

    [Fact]
    public void ShipLoadMatchesFilesMigratesSavesAndPings()
    {
        Game.InOrbit();
        string kept = JsonUtility.ToJson(Host.Run);
        var old = new RunState { Version = 1, Mode = 0 };
        var ada = new PlayerRecord { Id = "lan0", Name = "Ada", Level = 6, TotalXp = 900, Points = 1 };
        // A node with 2 points spent, in a version-1 save.
        ada.Nodes.Add(new NodeLevel { Node = "hustle", Levels = 1, Spent = 2 });
        old.Players.Add(ada);
        try
        {
            ShipLoads(JsonUtility.ToJson(old));
            var file = Host.Find("lan0");
            // The file's id matches a player in the lobby, so it is marked online.
            Assert.True(file.Online);
            Assert.Equal(6, file.Level);
            Assert.Equal(3, file.Points); // the removed node's 2 points back
            Assert.Equal(6, Client.Me.Level);

            GameNetworkManager.Instance.SaveGame();
            var saved = JsonUtility.FromJson<RunState>(ES3.Load<string>("BrariDex", GameNetworkManager.Instance.currentSaveFileName));
            Assert.Equal(2, saved.Version);
            // The lobby has three players, and the loaded file is matched to one of them rather
            // than added beside them.
            Assert.Equal(3, saved.Players.Count);

            int sent = CustomMessagingManager.Sent.Count;
            Frames.Run(200);
            // After 200 frames, at least one ping has gone to client 1 alone.
            Assert.Contains(SentSince(sent, "BrariDex.Ping"), message => message.Targets.SequenceEqual(new ulong[] { 1 }));
        }
        finally { ShipLoads(kept); }
    }

    [Fact]
    public void ALateJoinerStartsByTheJoinerRule()
    {
        Game.InOrbit();
        string kept = JsonUtility.ToJson(Host.Run);
        var run = new RunState { Mode = 0 };
        run.Players.Add(new PlayerRecord { Id = "lan0", Name = "Ada", Level = 8, TotalXp = 2000 });
        run.Players.Add(new PlayerRecord { Id = "lan1", Name = "Bo", Level = 3, TotalXp = 300 });
        run.Players.Add(new PlayerRecord { Id = "lan2", Name = "Cy", Level = 4, TotalXp = 400 });
        GameNetcodeStuff.PlayerControllerB dee = null;
        try
        {
            // The run's levels are 8, 3 and 4. Rule 1 expects 3, the lowest of them, and rule 2
            // expects 5, their mean.
            foreach (var (rule, level) in new[] { (0, 1), (1, 3), (2, 5) })
            {
                Settings.JoinerLevel[0].Value = rule;
                // The run is reloaded on each pass, so every join starts from the same three
                // files.
                ShipLoads(JsonUtility.ToJson(run));
                dee = Lobby.Join("Dee");                              // joins the lobby under way
                Assert.Equal(level, Host.Find(Host.IdOf(dee)).Level);
                // Points are 3 + level − 1, so levels 1, 3 and 5 give 3, 5 and 7.
                Assert.Equal(3 + level - 1, Host.Find(Host.IdOf(dee)).Points);
                Lobby.Leave(dee);
                dee = null;
            }
        }
        finally
        {
            if (dee != null) Lobby.Leave(dee);
            Settings.JoinerLevel[0].Value = 0;
            ShipLoads(kept);
        }
    }

    [Fact]
    public void AnOlderRunWithCardsGetsCardsBack()
    {
        Game.InOrbit();
        string kept = JsonUtility.ToJson(Host.Run);
        var old = new RunState { Version = 1, Mode = 2 }; // pick a department, random cards
        var ada = new PlayerRecord { Id = "lan0", Name = "Ada", Level = 2, TotalXp = 200, Department = "Hauler" };
        ada.Nodes.Add(new NodeLevel { Node = "hustle", Levels = 1, Spent = 0 });
        ada.Perks.Add("tough_skin");
        old.Players.Add(ada);
        try
        {
            ShipLoads(JsonUtility.ToJson(old));
            var file = Host.Find("lan0");
            // The old node had 0 points spent, so no points come back. Instead, at least one card
            // pick is waiting.
            Assert.Equal(0, file.Points);
            Assert.True(file.Waiting >= 1);
            // tough_skin does not survive the load; rally is there in its place.
            Assert.Equal(new[] { "rally" }, file.Perks);
            Assert.Null(file.Node("hustle"));
        }
        finally { ShipLoads(kept); }
    }

    [Fact]
    public void MessagesRoundTripThroughNetsEncodeAndDecode()
    {
        Game.InOrbit();
        var bo = Host.Find("lan1");
        bo.Ready = false;
        // The pack is what client 1 would send, so the host treats it as player 1's ready.
        Messages.ReceiveFrom(1, Net.AskMessage, Net.TestPack(JsonUtility.ToJson(new Ask { Kind = "ready", Flag = true })));
        Assert.True(bo.Ready);
        Assert.True(Client.Latest.Players.Single(record => record.Id == "lan1").Ready);
        bo.Ready = false;

        int sent = CustomMessagingManager.Sent.Count;
        // A −1 sentinel shows that the echo below is what sets the ping.
        bo.Ping = -1;
        Net.PingPlayers();
        var ping = SentSince(sent, Net.PingMessage).Single(message => message.Targets[0] == 1);
        // Three frames pass so the measured round trip is above zero.
        Frames.Run(3);
        Messages.ReceiveFrom(1, Net.PingMessage, ping.Bytes); // Bo's client echoes the stamp
        Assert.InRange(bo.Ping, 1, 100);

    }

    [Fact]
    public void AHostOnlyMessageFromAClientIsRefused()
    {
        Game.InOrbit();
        var forged = new Snapshot { Speed = 9999 };
        Net.TestForged(); // resets the warning's limiter
        Frames.Run(400);
        var latest = Client.Latest;
        // State is host-only, so the same message arriving from client 2 must be dropped.
        Messages.ReceiveFrom(2, Net.StateMessage, Net.TestPack(JsonUtility.ToJson(forged)));
        // The snapshot object is unchanged, not just equal.
        Assert.Same(latest, Client.Latest);
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("ignored a BrariDex.State message from client 2"));
    }

    [Fact]
    public void APhotoTooBigForOneMessageGoesInChunksAndIsPutBackTogether()
    {
        Game.InOrbit();
        // Two 40 KB bodies make the 80 KB total in the log line, too large for one message.
        byte[] jpg = new byte[40 * 1024], clip = new byte[40 * 1024];
        new System.Random(7).NextBytes(jpg);
        new System.Random(8).NextBytes(clip);
        // Both arrays start with FF D8, the JPEG start-of-image bytes.
        jpg[0] = clip[0] = 255; jpg[1] = clip[1] = 216;
        var serialize = typeof(PhotoShare).GetMethod("SerializeBin", BindingFlags.Static | BindingFlags.NonPublic);
        var photo = new SharedPhoto { Moon = "Vow", Clock = "9:00", Why = "close call", Name = "", Frames = 8, Columns = 4, Fps = 12 };
        var payload = (byte[])serialize.Invoke(null, new object[] { photo, jpg, clip, null });

        int sent = CustomMessagingManager.Sent.Count;
        Net.PassPhotoBin(payload, 1); // the host relays a share: out in chunks to client 2
        Frames.Run(60);
        var chunks = SentSince(sent, Net.PhotoBinMessage);
        // The 80 KB payload goes out as three chunks.
        Assert.Equal(3, chunks.Count);

        // The same chunks as they would come in from client 1, last first.
        sent = CustomMessagingManager.Sent.Count;
        // Feeding the chunks last-first shows they are reassembled by their own ordering, not by
        // arrival.
        foreach (var chunk in Enumerable.Reverse(chunks)) Messages.ReceiveFrom(1, Net.PhotoBinMessage, chunk.Bytes);
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("PhotoShare: Bo shared binary clip (80 KB total, 8f@12fps)"));
        Frames.Run(60);
        // The host relays all three chunks to client 2 alone.
        Assert.Equal(3, SentSince(sent, Net.PhotoBinMessage).Count(message => message.Targets.SequenceEqual(new ulong[] { 2 })));
    }

    // With "Receive crew clips" off the host still relays a crewmate's share, but keeps none.
    [Fact]
    public void WithCrewPhotosOffTheHostRelaysAShareAndKeepsNone()
    {
        Game.InOrbit();
        PhotoShare.Clear();
        var serialize = typeof(PhotoShare).GetMethod("SerializeBin", BindingFlags.Static | BindingFlags.NonPublic);
        var payload = (byte[])serialize.Invoke(null, new object[] { new SharedPhoto { Moon = "Vow", Clock = "9:00", Why = "", Name = "" }, new byte[] { 255, 216, 1, 2 }, null, null });
        int sent = CustomMessagingManager.Sent.Count;
        Net.PassPhotoBin(payload, 2);
        Frames.Run(60);
        var chunks = SentSince(sent, Net.PhotoBinMessage);
        // The setting is turned off only after the chunks are made, so it affects receiving only.
        Settings.CrewPhotos.Value = false;
        try
        {
            int logged = ManualLogSource.Lines.Count;
            foreach (var chunk in chunks) Messages.ReceiveFrom(2, Net.PhotoBinMessage, chunk.Bytes);
            Frames.Run(60);
            Assert.Contains(ManualLogSource.Lines.Skip(logged), line => line.Contains("PhotoShare: Cy shared binary clip"));
            // The share was still logged and relayed, but nothing was kept in the crew list.
            Assert.Empty(PhotoShare.Crew);
        }
        finally { Settings.CrewPhotos.Value = true; PhotoShare.Clear(); }
    }

    /// <summary>
    /// Read by callbacks registered with RpgApi. Each is reset to a neutral value in finally, so
    /// later calls of those callbacks change nothing.
    /// </summary>
    private static float _xpFactor = 1f, _waitFactor = 1f;
    private static bool _busy;

    [Fact]
    public void OtherModsActThroughRpgApi()
    {
        Game.InOrbit();
        RpgApi.AddBusyGate(() => _busy);
        _busy = true;
        try
        {
            Lobby.Round.PassTimeToNextDay();
            Frames.Run(300);
            Assert.False(CareerScreen.IsOpen); // the debrief waits
            _busy = false;
            // Once the gate reports not busy, the debrief screen opens within 30 frames.
            Frames.Run(30);
            Assert.True(CareerScreen.IsOpen);
        }
        finally
        {
            _busy = false;
            Game.CloseScreens();
        }

        RpgApi.AddXpFactor(() => _xpFactor);
        _xpFactor = 2f;
        try
        {
            int before = Host.Find("lan1").TotalXp;
            // The 10 XP is doubled by the factor, and the call returns 3.
            Assert.Equal(3, RpgApi.GiveXp(10, "Side job"));
            Assert.Equal(before + 20, Host.Find("lan1").TotalXp);
        }
        finally { _xpFactor = 1f; }

        RpgApi.Log("A note from another mod");
        Assert.Equal("A note from another mod", Host.Run.Log.Last().Text);

        int points = Host.Find("lan2").Points, rerolls = Host.Find("lan2").Rerolls;
        // Both gifts return 3; the test then puts player 2's points and rerolls back by hand.
        Assert.Equal(3, RpgApi.GivePoints(2, "Gift"));
        Assert.Equal(3, RpgApi.GiveRerolls(1, "Gift"));
        Assert.Equal(points + 2, Host.Find("lan2").Points);
        Assert.Equal(rerolls + 1, Host.Find("lan2").Rerolls);
        Host.Find("lan2").Points = points;
        Host.Find("lan2").Rerolls = rerolls;

        Host.Find("lan1").Pip = true;
        Assert.True(RpgApi.HasAnyPip());
        // Clearing returns 1, the one pip set just above.
        Assert.Equal(1, RpgApi.ClearPips("Amnesty"));
        Assert.False(RpgApi.HasAnyPip());

        var heal = Host.Find("lan0");
        float wait = Abilities.Wait(heal, "heal");
        RpgApi.AddCooldownFactor(() => _waitFactor);
        _waitFactor = 0.5f;
        // A factor of 0.5 halves the heal wait.
        try { Assert.Equal(wait / 2, Abilities.Wait(heal, "heal"), 3); }
        finally { _waitFactor = 1f; }
        // The wait must be above zero, or the halving check would pass as 0 = 0.
        Assert.True(wait > 0);
    }

    [Fact]
    public void ACallbackThatThrowsIsDroppedWithAWarning()
    {
        Game.InOrbit();
        int calls = 0;
        RpgApi.AddXpFactor(() => { calls++; throw new InvalidOperationException("broken mod"); });
        int before = Host.Find("lan0").TotalXp;
        RpgApi.GiveXp(10, "Side job");
        RpgApi.GiveXp(10, "Side job");
        // The throwing factor ran once: after the first throw it was dropped, so the second grant
        // never called it.
        Assert.Equal(1, calls);
        // Both grants arrive unscaled: 10 + 10 = 20.
        Assert.Equal(before + 20, Host.Find("lan0").TotalXp);
        Assert.Single(ManualLogSource.Lines, line => line.Contains("An XP factor from another mod threw, so it was removed: broken mod"));
    }
}
