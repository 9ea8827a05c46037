/*
 * Gives player 0 a perk or skill node through an Own, set up by a `using var` in every test, then
 * plays the field part of a day: the round's phase flags, frames, mouse and key input, or
 * Host.HandleAsk. Results are read back from log lines, the ship log, HUD texts, markers, player
 * health and record tallies. Refusals are read from the reason on the last "Run: refused" log
 * line. Tests that move players, flag them inside or open screens put that back in finally blocks
 * or at their end, since Game.Players is shared with other tests.
 */
using System.Linq;
using BrariDex.Example;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

public class FieldTests
{
    // ---- world perks ----

    [Fact]
    public void LuckyStepMakesTheFirstMineADud()
    {
        // Perk returns the Own, so calls chain.
        using var own = new Own().Perk(0, "lucky_step");
        var ada = Game.Players[0];
        // Mid-round and landed, so a mine can be stepped on.
        Lobby.Round.inShipPhase = false;
        Lobby.Round.shipHasLanded = true;
        var body = new GameObject("Landmine");
        body.AddComponent<Unity.Netcode.NetworkObject>().Spawn();
        var mine = body.AddComponent<Landmine>();
        mine.OnTriggerEnter(ada.thisController);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Lucky Step made a mine a dud"));
        Assert.Contains(Host.Run.Log, entry => entry.Text.Contains("a mine turned out to be a dud"));
        mine.ToggleMine(true);
        // mineActivated is private, so it is read through Harmony's Traverse.
        Assert.False(Traverse.Create(mine).Field<bool>("mineActivated").Value);   // stays off all day
        Object.Destroy(body);
    }

    /// <summary>
    /// Unlike DayTests.Spawn, it adds no NetworkObject and sets no name.
    /// </summary>
    private static GrabbableObject Scrap(int value)
    {
        var item = new GameObject("scrap").AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.isScrap = true;
        item.scrapValue = value;
        return item;
    }

    [Fact]
    public void GraveyardShiftPaysNightScrapWhenItReachesTheShip()
    {
        using var own = new Own().Perk(0, "graveyard_shift");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        Lobby.Round.shipHasLanded = true;
        Frames.Step();                                                 // the new day
        // 0.7 of the day counts as night: the perk pays 30% here, 80 × 0.3 = 24.
        TimeOfDay.Instance.normalizedTimeOfDay = 0.7f;
        var scrap = Scrap(80);
        // Held and equipped by player 0 before it reaches the ship.
        scrap.playerHeldBy = ada;
        scrap.EquipItem();
        ada.SetItemInElevator(true, true, scrap);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Ada brought in night scrap $80, Graveyard Shift +$24"));
        Assert.Equal(24, WorldPerks.NightBonusOf(Own.File(0).Id));
        // The time is put back to 0 so later tests start by day.
        TimeOfDay.Instance.normalizedTimeOfDay = 0f;
        Object.Destroy(scrap.gameObject);
    }

    [Fact]
    public void GraveyardShiftCountsOnlyAFirstPickupAwayAfterDarkOnce()
    {
        using var own = new Own().Perk(0, "graveyard_shift");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        // A new day empties earlier night tallies.
        Frames.Step();
        string id = Own.File(0).Id;
        TimeOfDay.Instance.normalizedTimeOfDay = 0.5f;                 // daytime: nothing
        var day = Scrap(50);
        day.EquipItem();
        ada.SetItemInElevator(true, true, day);
        TimeOfDay.Instance.normalizedTimeOfDay = 0.95f;                // midnight, but picked up before
        var held = Scrap(50);
        // Marked as picked up before, so it pays nothing.
        held.hasBeenHeld = true;
        held.EquipItem();
        ada.SetItemInElevator(true, true, held);
        var late = Scrap(50);                                          // midnight: 60%, tallied once
        late.EquipItem();
        ada.SetItemInElevator(true, true, late);
        // Out and back in again; the second carry-in is not counted, leaving 50 × 0.6 = 30, not
        // 60.
        ada.SetItemInElevator(false, false, late);
        ada.SetItemInElevator(true, true, late);
        Assert.Equal(30, WorldPerks.NightBonusOf(id));
        var bo = Game.Players[1];                                      // Bo's night scrap is counted, without a bonus
        var his = Scrap(40);
        his.EquipItem();
        bo.SetItemInElevator(true, true, his);
        // Without the perk the 40 is still tallied as night value.
        Assert.Equal(40, WorldPerks.NightValueOf(Own.File(1).Id));
        Assert.Equal(0, WorldPerks.NightBonusOf(Own.File(1).Id));
        TimeOfDay.Instance.normalizedTimeOfDay = 0f;
        foreach (var item in new[] { day, held, late, his }) Object.Destroy(item.gameObject);
    }

    [Fact]
    public void YippeeHidesAnOwnerFromHoardingBugsUntilSheHitsOne()
    {
        using var own = new Own().Perk(0, "yippee");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        Frames.Step();                                                 // a new day: no grudges
        var bug = new GameObject("Hoarding bug").AddComponent<HoarderBugAI>();
        bug.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        bug.isOutside = true;                                          // on the crew's side of the walls
        bug.enemyHP = 9;
        // The owner is left out of what the bug sees, while player 1 is still seen.
        Assert.DoesNotContain(ada, bug.GetAllPlayersInLineOfSight());
        Assert.Contains(Game.Players[1], bug.GetAllPlayersInLineOfSight());
        var loot = Scrap(30);                                          // Ada takes loot from its nest
        loot.isHeld = true;
        loot.playerHeldBy = ada;
        var taken = new HoarderBugItem { itemGrabbableObject = loot, itemNestPosition = bug.nestPosition };
        HoarderBugAI.HoarderBugItems.Add(taken);
        Frames.Run(20);
        // After 20 frames the entry's status is still Owned while she holds its loot.
        Assert.Equal(HoarderBugItemStatus.Owned, taken.status);
        // HoarderBugItems is static, so the entry is taken out again.
        HoarderBugAI.HoarderBugItems.Remove(taken);
        Object.Destroy(loot.gameObject);
        // A hit from the owner ends the hiding, and the bug sees her again.
        bug.HitEnemy(1, ada);
        Assert.Contains(ada, bug.GetAllPlayersInLineOfSight());
        Object.Destroy(bug.gameObject);
    }

    [Fact]
    public void SpotterMarksTheMonstersAPingSeesOnItsSideOfTheWalls()
    {
        using var own = new Own().Perk(0, "spotter");
        Lobby.Land();
        // Ten units ahead of player 0.
        var near = own.Monster("Thumper", new Vector3(0f, 0f, 10f));
        near.isOutside = true;                                         // out here with Ada
        var mouse = UnityEngine.InputSystem.Mouse.current;
        mouse.Press(mouse.rightButton);                                // the game's ping
        // A frame with the button down lets the ping register before the release.
        Frames.Step();
        mouse.Release(mouse.rightButton);
        Frames.Run(5);
        Assert.Contains("spot:0:0 'ADA  ·  THUMPER'", Markers.TestLive());
    }

    [Fact]
    public void EarToTheVentsShowsTheMonsterAboutToComeOut()
    {
        using var own = new Own().Perk(0, "ear_to_the_vents");
        var ada = Game.Players[0];
        Lobby.Land();
        var vent = RoundManager.Instance.allEnemyVents[0];
        ada.isInsideFactory = true;
        // Ten units from the vent, which the HUD shows as 10 m.
        ada.transform.position = vent.transform.position + new Vector3(0f, 0f, -10f);
        vent.occupied = true;                                          // the game puts a monster in it, due in 30 s
        vent.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        vent.enemyType.enemyName = "Crawler";
        // Due 30 s from the current day time.
        vent.spawnTime = TimeOfDay.Instance.currentDayTime + 30f;
        try
        {
            // Frames let the HUD line appear.
            Frames.Run(30);
            Assert.StartsWith("VENT  ·  CRAWLER  ·  10 m", HudTests.Line("VENT "));
        }
        finally { vent.occupied = false; ada.isInsideFactory = false; ada.transform.position = Vector3.zero; }
    }

    // ---- fate perks ----

    [Fact]
    public void BloodthirstyFeastsToFullHealthOnAKill()
    {
        using var own = new Own().Perk(0, "bloodthirsty");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        ada.health = 40;
        var monster = own.Monster("Crawler", new Vector3(3f, 0f, 0f));
        // At 1 HP one hit kills.
        monster.enemyHP = 1;
        monster.HitEnemyClientRpc(1, 0, false, -1);
        Frames.Run(40);
        // From 40 back to 100 on the kill.
        Assert.Equal(100, ada.health);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Tracker: Ada killed Crawler"));
    }

    [Fact]
    public void GhostWarnsTheWatchedPlayerOnTheSpectatorCard()
    {
        using var own = new Own().Perk(0, "guardian_ghost");
        var (ada, bo) = (Game.Players[0], Game.Players[1]);
        Lobby.Land();
        try
        {
            ada.KillPlayer(Vector3.zero);                           // watching the next one on: Bo
            Frames.Run(60);
            // A ghost starts with three warnings.
            Assert.Contains("GHOST  ·  3 WARNINGS LEFT", HudTests.Texts("BrariDex Spectator"));
            var monster = own.Monster("Crawler", bo.transform.position + new Vector3(6f, 0f, 0f));
            // Player 0's ghost warns player 1 about this monster, named by its network id.
            Host.HandleAsk(0, new Ask { Kind = "ghost", Target = 1, Id = (long)monster.NetworkObjectId });
            Frames.Run(60);
            Assert.Contains("GHOST  ·  BO WARNED ABOUT THE CRAWLER", HudTests.Texts("BrariDex Spectator"));
        }
        finally { Game.CloseScreens(); }
    }

    [Fact]
    public void BurnoutTradesHealthForShorterWaits()
    {
        // Node gives the taunt skill, and Perk adds the burnout that changes its wait and health
        // cost.
        using var own = new Own().Node(0, "taunt").Perk(0, "burnout");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        Frames.Step(100f);                                             // past any earlier taunt's wait
        Assert.Equal(54f, Abilities.Wait(Own.File(0), "taunt"), 3);   // 90 s × 0.6
        Client.Ask("taunt", target: 0);
        Frames.Step();
        // A taunt costs 10 health: 100 down to 90.
        Assert.Equal(90, ada.health);
        ada.health = 8;                                                // never below 1
        // 55 s is past the 54 s wait.
        Frames.Step(55f);
        Client.Ask("taunt", target: 0);
        Frames.Step();
        Assert.Equal(1, ada.health);
        // At 1 health the taunt counts as too hurt to use.
        Assert.True(FatePerks.TooHurt(Abilities.Get("taunt"), ada));
    }

    // ---- field skills ----

    private static string Refusal() => BepInEx.Logging.ManualLogSource.Lines.Last(text => text.Contains("Run: refused")) is var line
        ? line.Substring(line.LastIndexOf(": ") + 2) : null;

    [Fact]
    public void LureSendsAWalkWhereTheOwnerAims()
    {
        using var own = new Own().Node(0, "lure");
        var ada = Game.Players[0];
        Lobby.Land();
        Frames.Step(100f);                                             // past any earlier lure's wait
        // Fifteen units straight ahead of player 0.
        Host.HandleAsk(0, new Ask { Kind = "lure", Point = ada.transform.position + new Vector3(0f, 0f, 15f) });
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("FieldSkills: Ada's Lure 15 m away"));
    }

    [Fact]
    public void LureReachAndWaitFollowTheLevel()
    {
        using var own = new Own().Node(0, "lure");
        var ada = Game.Players[0];
        Lobby.Land();
        Frames.Step(100f);
        Vector3 at(float metres) => ada.transform.position + new Vector3(0f, 1.6f, metres);
        Host.HandleAsk(0, new Ask { Kind = "lure", Point = at(4f) });
        // 4 m is under the lure's shortest reach.
        Assert.Equal("TOO CLOSE", Refusal());
        Host.HandleAsk(0, new Ask { Kind = "lure", Point = at(30f) });
        Assert.Equal("TOO FAR", Refusal());                           // level 1 reaches 25 m (+2)
        // Level 1 waits 60 s.
        Assert.Equal(60f, Abilities.Wait(Own.File(0), "lure"));
        // The node level is raised with the round in the ship phase, then the field phase is put
        // back.
        Lobby.Round.inShipPhase = true;
        own.Node(0, "lure", 1);
        Lobby.Round.inShipPhase = false;
        // Level 2 waits 55 s.
        Assert.Equal(55f, Abilities.Wait(Own.File(0), "lure"));
        Host.HandleAsk(0, new Ask { Kind = "lure", Point = at(30f) });  // level 2 reaches 32 m
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("FieldSkills: Ada's Lure 30 m away"));
    }

    // ---- crew skills ----

    [Fact]
    public void OverwatchWatchesThreeTimesADayFromTheShip()
    {
        using var own = new Own().Node(0, "overwatch");
        var ada = Game.Players[0];
        Lobby.Land();
        Lobby.Round.mapScreen.SwitchRadarTargetAndSync(1);            // the radar on Bo
        ada.isInHangarShipRoom = true;
        for (int i = 0; i < 3; i++)
        {
            // Two seconds between asks.
            Frames.Step(2f);
            Host.HandleAsk(0, new Ask { Kind = "overwatch", Target = 1 });
        }
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("CrewSkills: Ada watches over Bo for 45 s"));
        // UsedToday holds one entry per use.
        Assert.Equal(3, Own.File(0).UsedToday.Count(kind => kind == "overwatch"));
        Frames.Step(2f);
        Host.HandleAsk(0, new Ask { Kind = "overwatch", Target = 1 });
        // The fourth ask of the day is refused.
        Assert.Equal("NONE LEFT TODAY", Refusal());
        Game.InOrbit();
        Lobby.Land();                                              // a new day gives them back
        ada.isInHangarShipRoom = true;
        Assert.Empty(Own.File(0).UsedToday);
        Frames.Step(2f);
        // Player 2 is not the radar target, so the ask is refused.
        Host.HandleAsk(0, new Ask { Kind = "overwatch", Target = 2 });
        Assert.Equal("NOT ON THE RADAR", Refusal());
    }

    [Fact]
    public void HeaveThrowsTheHeldItemOntoTheGround()
    {
        using var own = new Own().Node(0, "heave");
        var ada = Game.Players[0];
        // Not scrap; only its name is set.
        var bell = new GameObject("Brass bell").AddComponent<GrabbableObject>();
        bell.itemProperties = ScriptableObject.CreateInstance<Item>();
        bell.itemProperties.itemName = "Brass bell";
        Lobby.Land();
        ada.transform.position = new Vector3(0f, 0f, 20f);             // out of the ship
        ada.gameplayCamera.transform.rotation = Quaternion.identity;   // looking on along the ground
        ada.GrabObjectClientRpc(true, bell.NetworkObject);
        try
        {
            Frames.Step(10f);                                          // past any earlier heave's wait
            // The skill key is held while the left button is pressed for 60 frames, then both are
            // let go.
            Plugin.Keys.Skill.Press();
            Frames.Run(40);
            UnityEngine.InputSystem.Mouse.current.Press(UnityEngine.InputSystem.Mouse.current.leftButton);
            Frames.Run(60);
            UnityEngine.InputSystem.Mouse.current.Release(UnityEngine.InputSystem.Mouse.current.leftButton);
            Plugin.Keys.Skill.Release();
            Frames.Run(120);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("CrewSkills: Ada heaves BRASS BELL 9.9 m"));
            Assert.Null(ada.currentlyHeldObjectServer);
            // From z 20, the 9.9 m throw ends between 29 and 30.
            Assert.InRange(bell.transform.position.z, 29f, 30f);          // about 10 m on
        }
        finally { ada.transform.position = Vector3.zero; Object.Destroy(bell.gameObject); }
    }

    [Fact]
    public void InsertionLocksTheInverseTeleporterOntoTheCrewmateOnTheRadarAndLandsThePresserBesideThem()
    {
        using var own = new Own().Node(0, "insertion");
        var (ada, bo) = (Game.Players[0], Game.Players[1]);
        // First throws if the scene has no inverse teleporter.
        var inverse = Object.FindObjectsOfType<ShipTeleporter>().First(teleporter => teleporter.isInverseTeleporter);
        Lobby.Land();
        Lobby.Round.mapScreen.SwitchRadarTargetAndSync(1);            // the radar on Bo, inside
        bo.isInsideFactory = true;
        // Far from the ship and inside the factory.
        bo.transform.position = new Vector3(-40f, 0f, 60f);
        ada.transform.position = inverse.transform.position;           // on the pad
        ada.isInHangarShipRoom = true;
        try
        {
            // The lock goes to player 1, the radar's target.
            Host.HandleAsk(0, new Ask { Kind = "insertion", Target = 1 });
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("CrewSkills: Ada locks the inverse teleporter onto Bo for 20 s"));
            Assert.Contains("insertion:pad", Markers.TestLive());       // the marker on the pad
            inverse.PressTeleportButtonOnLocalClient();
            Frames.Run(6, 1f);                                         // the beam out, 5 s on
            // The presser lands between 1.5 and 6.5 units from player 1: beside them, not on them.
            Assert.InRange(Vector3.Distance(ada.transform.position, bo.transform.position), 1.5f, 6.5f);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("CrewSkills: Insertion lands you"));
        }
        finally { ada.isInsideFactory = bo.isInsideFactory = false; ada.transform.position = bo.transform.position = Vector3.zero; }
    }
}
