/*
 * Drives the mod's skill features end to end through the game harness. Each test puts the ship in
 * orbit, grants skill nodes through Host.TestGrant, then presses the skill or mayday key and the
 * mouse frame by frame. It then checks the messages sent, the log lines or the mod's on-screen
 * text. Ada (player 0) acts and Bo (player 1) is the teammate. Sent, Logged and Texts read only
 * output that comes after a count taken earlier, or what one named canvas shows. Most tests undo
 * their grants, positions and spawned objects in a finally block, so the next test starts from the
 * same players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BrariDex.Tests;

/// <summary>The skill key and tablet, pings and mayday, skill presence, the ops console,
/// the hacker and scan skills.</summary>
public class SkillsTests
{
    /// <summary>
    /// Ada is player 0, whose keys and mouse the tests press; in skill messages she appears as
    /// client 0 ("By":0).
    /// </summary>
    static PlayerControllerB Ada => Game.Players[0];
    /// <summary>
    /// Bo is player 1, client 1 in skill messages and in note targets.
    /// </summary>
    static PlayerControllerB Bo => Game.Players[1];

    /// <summary>Stands the player at a spot and turns their camera to look at a point.</summary>
    static void Look(PlayerControllerB player, Vector3 at, Vector3 from = default)
    {
        // The whole player is moved, not only the camera; with `from` left at default the player
        // stands at the origin, which is why targets are placed out along +z.
        player.transform.position = from;
        player.gameplayCamera.transform.LookAt(at);
    }

    /// <summary>The text of the messages of this name sent since `from`.</summary>
    static List<string> Sent(string name, int from) =>
        CustomMessagingManager.Sent.Skip(from).Where(m => m.Name == name)
            .Select(m => Encoding.Unicode.GetString(m.Bytes, 4, m.Bytes.Length - 4)).ToList();

    /// <summary>In orbit with no screen up (a landing may leave the draft's career screen open).</summary>
    static void InOrbit()
    {
        Game.InOrbit();
        // After closing the screen, 30 frames run so the close has played out before the test's
        // own input begins.
        if (CareerScreen.IsOpen) { CareerScreen.Close(); Frames.Run(30); }
    }

    /// <summary>
    /// Level 0 takes the node away again, which is how each finally block undoes a grant.
    /// </summary>
    static void Grant(string node, int level = 1) => Host.TestGrant(node, level);

    [Fact]
    public void HeldSkillKeyAndLeftButtonHealAnAimedTeammate()
    {
        InOrbit();
        Grant("field_medic");
        // Bo is hurt to 40 so that a heal has something to restore.
        Bo.health = 40;
        Bo.transform.position = new Vector3(0, 0, 2);
        // Ada at the origin aims 1.2 m above Bo's feet, at his body 2 m away.
        Look(Ada, Bo.transform.position + Vector3.up * 1.2f);
        // Only messages sent after this count are read back by Sent.
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            // The key is held 30 frames first, the time the tablet test shows it takes to come up,
            // before the click.
            Plugin.Keys.Skill.Press();
            Frames.Run(30);
            // The left button is held 80 frames while the skill key stays down, which uses the
            // heal on the aimed teammate.
            Mouse.current.Press(Mouse.current.leftButton);
            Frames.Run(80);
            Mouse.current.Release(Mouse.current.leftButton);
            Plugin.Keys.Skill.Release();
            Frames.Run(20);
            // The host approved a heal of 30 on Bo (client 1) by Ada to everyone; Ada's wait started.
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Kind\":\"heal\",\"Target\":1,\"By\":0,\"X\":30"));
            // A ReadyAt more than 15 s past now shows that the heal's wait started on Ada's side.
            Assert.True(Abilities.Get("heal").ReadyAt > Time.time + 15f);
        }
        finally { Grant("field_medic", 0); Bo.health = 100; Bo.transform.position = Vector3.zero; }
    }

    /// <summary>Holds the skill key for some frames with the left button held from frame `click`.</summary>
    static void HoldSkill(int frames, int click = -1, int clickFor = 0)
    {
        Plugin.Keys.Skill.Press();
        // Frames are stepped one at a time, so the button goes down at frame `click` and up at
        // frame `click + clickFor`; with the default click of -1 neither index is reached and only
        // the key is held.
        for (var i = 0; i < frames; i++)
        {
            if (i == click) Mouse.current.Press(Mouse.current.leftButton);
            if (i == click + clickFor) Mouse.current.Release(Mouse.current.leftButton);
            Frames.Step();
        }
        // Released again after the loop because, when click + clickFor is not below `frames`
        // (HoldSkill(150, 30, 120): 30 + 120 = 150, but i stops at 149), the loop never lets go.
        Mouse.current.Release(Mouse.current.leftButton);
        Plugin.Keys.Skill.Release();
        // Twenty more frames let the release be handled before the caller asserts.
        Frames.Run(20);
    }

    [Fact]
    public void HoldingTheSkillKeyRaisesTheTabletForEveryone()
    {
        InOrbit();
        Look(Ada, new Vector3(0, 1.6f, 10));
        var from = CustomMessagingManager.Sent.Count;
        Plugin.Keys.Skill.Press();
        Frames.Run(30);
        Assert.True(Tablet.Up);
        Plugin.Keys.Skill.Release();
        Frames.Run(20);
        Assert.False(Tablet.Showing);
        // Exactly two tablet poses are expected, a raise (X 1) then a lower (X 0), in send order;
        // over 50 frames this shows the pose is sent once per change and not every frame.
        var poses = Sent(Net.SkillMessage, from).Where(text => text.Contains("\"Kind\":\"tablet\"")).ToList();
        Assert.Equal(2, poses.Count);
        Assert.Contains("\"X\":1", poses[0]);
        Assert.Contains("\"X\":0", poses[1]);
    }

    [Fact]
    public void TappingTheSkillKeyPingsTheAimedTeammate()
    {
        InOrbit();
        Bo.transform.position = new Vector3(0, 0, 5);
        // Ada aims 0.4 m above Bo's feet, 5 m ahead.
        Look(Ada, Bo.transform.position + Vector3.up * 0.4f);
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            Frames.Run(200);  // past any earlier ping's wait
            // A press of only 3 frames is the tap that pings, against the 30-frame hold that
            // raises the tablet.
            Plugin.Keys.Skill.Press();
            Frames.Run(3);
            Plugin.Keys.Skill.Release();
            Frames.Run(5);
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Kind\":\"callout\""));
        }
        finally { Bo.transform.position = Vector3.zero; }
    }

    [Fact]
    public void HoldingMaydayOnAMoonCallsForHelp()
    {
        InOrbit();
        Look(Ada, new Vector3(0, 1.6f, 10));
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            // Landing happens inside the try, so the finally's InOrbit brings the ship back even
            // when an assertion fails.
            Example.Lobby.Land();
            Example.Lobby.Round.mapScreen.SwitchRadarTargetAndSync(1);   // the radar on Bo
            Plugin.Keys.Mayday.Press();
            Frames.Run(150);
            Plugin.Keys.Mayday.Release();
            Frames.Run(5);
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Kind\":\"mayday\""));
            // The mayday is still live after the key is released, so the call outlives the hold.
            Assert.True(Comms.MaydayLive(Ada));
            Assert.Equal(Ada, Example.Lobby.Round.mapScreen.targetedPlayer);   // turned to the caller
        }
        finally { InOrbit(); }
    }

    [Fact]
    public void ACrewmatesApprovedSkillFloatsItsWordOverThem()
    {
        InOrbit();
        Look(Ada, new Vector3(0, 1.6f, 10));
        Bo.transform.position = new Vector3(0, 0, 3);
        try
        {
            // Sent straight to everyone as if the host had approved a crewmate's heal: By 1 is Bo,
            // standing 3 m inside Ada's view, and Target 2 is the third player.
            Net.SkillToAll(new Skill { Kind = "heal", Target = 2, By = 1, X = 30 });
            Frames.Run(3);
            // Any TextMeshProUGUI in the scene carrying PATCH UP passes; which canvas holds it is
            // not checked.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), text => text.text.Contains("PATCH UP"));
        }
        finally { Bo.transform.position = Vector3.zero; }
    }

    [Fact]
    public void ACrewmatesOverwatchPlaysTheTerminalsSound()
    {
        InOrbit();
        // The log count is taken first, so only lines from this overwatch are searched.
        int log = ManualLogSource.Lines.Count;
        Net.SkillToAll(new Skill { Kind = "overwatch", By = 1, Target = 2, X = 1 });
        Frames.Run(3);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(log), line => line.Contains("no clip for 'terminalenter'"));
        // GameObject.Find returns null when the presence object is missing, so its absence fails
        // here with an exception rather than through the assertion.
        Assert.NotNull(GameObject.Find("BrariDex Skill Presence").transform.Find("Terminal"));   // the voice it played on
    }

    [Fact]
    public void AnOperatorOpensTheOpsConsoleFromTheMapMonitor()
    {
        InOrbit();
        Grant("remote_override");
        var screen = Example.Lobby.Round.mapScreen;
        screen.SwitchRadarTargetAndSync(0);   // the radar on Ada
        Bo.transform.position = new Vector3(2, 0, 1);
        Look(Ada, screen.transform.position);
        try
        {
            // The key is held 120 frames, with the button down from frame 30 to frame 90, while
            // Ada looks at the map monitor.
            HoldSkill(120, 30, 60);
            Assert.True(OpsConsole.IsOpen);
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("OpsConsole: open"));
            Assert.Contains("(2 Teammate", OpsConsole.TestState());   // Bo and Cy, beside the radar's target
            // A click on Bo's marker puts the radar on him.
            var picture = (RectTransform)GameObject.Find("BrariDex Ops Console").transform.Find("Picture");
            // Bo's position in the map camera's own axes, in metres from its centre; x and y
            // become across and up on the picture.
            var metres = screen.mapCamera.transform.InverseTransformPoint(Bo.transform.position);
            // An orthographic camera spans 2 × orthographicSize metres top to bottom, which the
            // picture's height covers; a 400-unit-tall picture with a size of 20 gives 10 units a
            // metre.
            float perMetre = picture.rect.height / (2f * screen.mapCamera.orthographicSize);
            // Bo's offset in picture units is measured from the picture's local origin and turned
            // into a world point used as the mouse position.
            Mouse.current.SetPosition(picture.TransformPoint(new Vector2(metres.x, metres.y) * perMetre));
            // Moving, pressing and releasing each get their own step, so each input is read on a
            // separate frame.
            Frames.Step();
            Mouse.current.Press(Mouse.current.leftButton);
            Frames.Step();
            Mouse.current.Release(Mouse.current.leftButton);
            Frames.Step();
            Assert.Equal(Bo, screen.targetedPlayer);
        }
        finally { OpsConsole.Close(); Grant("remote_override", 0); Bo.transform.position = Vector3.zero; }
    }

    [Fact]
    public void SonarSweepFromTheTabletMarksMonstersAndClearsInOrbit()
    {
        InOrbit();
        Grant("sonar_sweep");
        Look(Ada, new Vector3(0, 1.6f, 10));
        // A bare EnemyAI object, not network-spawned, about 7 m from Ada (√(5² + 5²)).
        var monster = new GameObject("Sonar monster").AddComponent<EnemyAI>();
        monster.transform.position = new Vector3(5, 0, 5);
        try
        {
            Example.Lobby.Land();
            Plugin.Keys.Skill.Press();
            Frames.Run(30);
            // A single scroll notch down, reset to zero after one step so it is read once, comes
            // before the click that uses the sweep.
            Mouse.current.SetScroll(new Vector2(0, -1));
            Frames.Step();
            Mouse.current.SetScroll(Vector2.zero);
            Frames.Run(10);
            Mouse.current.Press(Mouse.current.leftButton);
            Frames.Run(10);
            Mouse.current.Release(Mouse.current.leftButton);
            Plugin.Keys.Skill.Release();
            Frames.Run(60);
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("used sonar"));
            Assert.True(Abilities.Get("sonar").ReadyAt > Time.time + 60f);
        }
        finally { UnityEngine.Object.Destroy(monster.gameObject); Game.InOrbit(); Grant("sonar_sweep", 0); }
        // Checked after the finally, once Game.InOrbit has run: no sweep is left pending in orbit.
        // Only the prefix is fixed, so the marked list itself is not compared. It runs only when
        // the try passed.
        Assert.StartsWith("sonar pending 0, marked: ", ScanSkills.TestState());
    }

    /// <summary>A spawned object with these components, at a spot.</summary>
    static GameObject Spawned(string name, Vector3 at, params Type[] parts)
    {
        var thing = new GameObject(name);
        thing.transform.position = at;
        // The NetworkObject is added and spawned before the listed components are added, in the
        // order they are given.
        thing.AddComponent<NetworkObject>().Spawn();
        foreach (var part in parts) thing.AddComponent(part);
        // Returns the GameObject; callers fetch whichever component they need from it.
        return thing;
    }

    [Fact]
    public void AHackersTabletLabelsABigDoorAndBackdoorOpensIt()
    {
        InOrbit();
        Grant("backdoor");
        Grant("trap_codes");  // carries the hacker's tablet, which marks the doors and traps near
        var door = Spawned("Big door", new Vector3(0, 1.6f, 6), typeof(TerminalAccessibleObject), typeof(BoxCollider)).GetComponent<TerminalAccessibleObject>();
        door.isBigDoor = true;
        // The code "b3" appears upper-cased in the tablet's label, as "B3  BIG DOOR  SHUT" below.
        door.objectCode = "b3";
        Look(Ada, door.transform.position);
        try
        {
            Plugin.Keys.Skill.Press();
            // Ninety held frames give the tablet time to rise and label the door before the label
            // is looked for.
            Frames.Run(90);
            Assert.Contains(Tablet.Overlay.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), text => text.text.StartsWith("B3  BIG DOOR  SHUT"));
            // Holding the button 60 frames with the key still down uses Backdoor on the door Ada
            // aims at.
            Mouse.current.Press(Mouse.current.leftButton);
            Frames.Run(60);
            Mouse.current.Release(Mouse.current.leftButton);
            Plugin.Keys.Skill.Release();
            Frames.Run(20);
            Assert.True(HackerSkills.DoorOpen(door));
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Ada opened a big door with Backdoor"));
        }
        finally { UnityEngine.Object.Destroy(door.gameObject); Grant("backdoor", 0); Grant("trap_codes", 0); }
    }

    [Fact]
    public void AReprogrammedTurretAimsAtTheMonsterInItsArc()
    {
        InOrbit();
        Grant("reprogram");
        Grant("turret_command");
        var trap = Spawned("Turret", new Vector3(0, 0, 3), typeof(Turret), typeof(TerminalAccessibleObject), typeof(BoxCollider));
        trap.GetComponent<Turret>().turretActive = false;
        // The monster stands 12 m out on the same line as the turret at 3 m, so it is beyond the
        // turret as seen from Ada at the origin.
        var monster = Monster("Crawler", new Vector3(0, 0, 12));
        Look(Ada, trap.transform.position);
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            Example.Lobby.Land();
            // The button is down from frame 30 to the end of the 150-frame hold; the release after
            // HoldSkill's loop lets it go.
            HoldSkill(150, 30, 120);
            Frames.Run(10);
            // The aim target is carried as the monster's NetworkObjectId in the Text field.
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Kind\":\"sentryaim\"") && text.Contains($"\"Text\":\"{monster.NetworkObjectId}\""));
        }
        finally { Gone(trap.transform); Gone(monster); Game.InOrbit(); Grant("reprogram", 0); Grant("turret_command", 0); }
    }

    /// <summary>The text on one of the mod's canvases, joined.</summary>
    static string Texts(string canvas) =>
        string.Join(" | ", GameObject.Find(canvas).GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(text => text.text));

    /// <summary>A living monster of this name, spawned and on the round's list.</summary>
    static EnemyAI Monster(string name, Vector3 at)
    {
        var monster = Spawned(name, at, typeof(EnemyAI)).GetComponent<EnemyAI>();
        // A fresh EnemyType carries the name that pings show upper-cased, as THUMPER for "Thumper"
        // below.
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.enemyName = name;
        // Twenty HP is the start of the mark test's 18, 14 and 11.
        monster.enemyHP = 20;
        return monster;
    }

    /// <summary>
    /// Destroys the whole GameObject, so passing any component of a spawned object removes all of
    /// it.
    /// </summary>
    static void Gone(Component thing) => UnityEngine.Object.Destroy(thing.gameObject);

    /// <summary>
    /// Only lines from index `from` on are searched, so earlier output cannot match.
    /// </summary>
    static bool Logged(int from, string part) => ManualLogSource.Lines.Skip(from).Any(line => line.Contains(part));

    [Fact]
    public void GhostSignalJamsAMonsterTheReticleShowsItsWaitAndRangeAndTheHostRefusesASecondAsk()
    {
        InOrbit();
        Grant("ghost_signal");
        var monster = Monster("Ghosted", new Vector3(0, 0, 8));
        Look(Ada, monster.transform.position + Vector3.up * 0.8f);
        var log = ManualLogSource.Lines.Count;
        try
        {
            // The same ask is sent twice with no frames between; the checks that follow run at
            // once, so both are answered within ToHost.
            var ask = new Ask { Kind = "ghostsignal", Id = (long)monster.NetworkObjectId };
            Net.ToHost(ask);
            Net.ToHost(ask);
            // The first ask was taken: the monster can no longer target Ada.
            Assert.False(monster.PlayerIsTargetable(Ada, false, true));
            // The second ask meets the wait the first one started and is refused.
            Assert.True(Logged(log, "refused Ada's ghostsignal: NOT READY"));
            Frames.Run(5);
            // After 5 frames the reticle on the aimed monster shows the effect and its wait
            // counting down.
            Assert.Contains("GHOST SIGNAL  ·  IT CAN'T SEE OR HURT YOU  ·  READY IN 4", Texts("BrariDex Reticle"));
            monster.transform.position = new Vector3(0, 0, 14);  // past its 12 m
            Look(Ada, monster.transform.position + Vector3.up * 0.8f);
            Frames.Run(30);
            Assert.DoesNotContain("GHOST SIGNAL", Texts("BrariDex Reticle"));
        }
        finally { Gone(monster); Grant("ghost_signal", 0); }
    }

    [Fact]
    public void TabletInterferenceAddsItsCausesAndTabletRefitCutsIt()
    {
        InOrbit();
        Look(Ada, new Vector3(0, 1.6f, 10));
        // At 2 m the monster is inside the 3 m that adds 0.5, and Ada's health of 20 adds 0.15 for
        // being badly hurt: 0.65.
        var monster = Monster("Close by", new Vector3(0, 0, 2));
        Ada.health = 20;
        try
        {
            Plugin.Keys.Skill.Press();
            Frames.Run(30);
            Assert.Equal(0.65f, Tablet.Interference, 2);  // a monster within 3 m 0.5, badly hurt 0.15
            // Level 2 cuts 20% a level, 40% in all: 0.65 × 0.6 = 0.39.
            Grant("tablet_refit", 2);
            Frames.Run(30);
            Assert.Equal(0.39f, Tablet.Interference, 2);  // 20% less a level
        }
        finally { Plugin.Keys.Skill.Release(); Frames.Run(20); Gone(monster); Grant("tablet_refit", 0); Ada.health = 100; }
    }

    /// <summary>
    /// Waits out the last ping, presses the skill key for 3 frames (a tap), then runs 5 more frames
    /// so the ping is sent and shown.
    /// </summary>
    static void Tap()
    {
        Frames.Run(200);  // past the last ping's wait
        Plugin.Keys.Skill.Press();
        Frames.Run(3);
        Plugin.Keys.Skill.Release();
        Frames.Run(5);
    }

    [Fact]
    public void PingReachGrowsWithTabletRefitAndWalkiesCarryACrewmatesPing()
    {
        InOrbit();
        // Bo stands 40 m out, past the 30 m a ping reaches without tablet_refit.
        Bo.transform.position = new Vector3(0, 0, 40);
        Look(Ada, Bo.transform.position + Vector3.up * 0.4f);
        // Each player's fourth item slot gets a new walkie; ToList forces the Select to run, since
        // the assignments live inside it and a lazy query would never make them.
        var radios = new[] { Ada, Bo }.Select(player => player.ItemSlots[3] = new GameObject("Walkie").AddComponent<WalkieTalkie>()).ToList();
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            Tap();
            Assert.Contains("PING  ·  NOTHING WITHIN 30 m", Texts("BrariDex HUD Events"));
            Grant("tablet_refit", 1);
            // One refit level carries the reach past Bo's 40 m, so this tap names him.
            Tap();
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Kind\":\"callout\"") && text.Contains("\"Text\":\"BO\""));
            radios.ForEach(radio => radio.isBeingUsed = true);
            // A callout from Bo (By 1) at 20 m with no target player (-1) arrives as if the host
            // had sent it.
            Net.SkillToAll(new Skill { Kind = "callout", By = 1, Target = -1, A = new Vector3(0, 0, 20), Text = "HERE" });
            // The live marker shows the sender's name, the callout text and WALKIE, since both
            // walkies are in use.
            Assert.Contains("BO  ·  HERE  ·  WALKIE", Markers.TestLive());
        }
        finally
        {
            Bo.transform.position = Vector3.zero; Grant("tablet_refit", 0);
            Ada.ItemSlots[3] = Bo.ItemSlots[3] = null;
        }
    }

    [Fact]
    public void APingAtScrapInReachNamesIt()
    {
        InOrbit();
        Grant("tablet_refit", 1);
        // A plain GrabbableObject flagged as scrap, 4 m ahead of Ada.
        var bell = new GameObject("Brass bell").AddComponent<GrabbableObject>();
        bell.itemProperties = ScriptableObject.CreateInstance<Item>();
        bell.itemProperties.itemName = "Brass bell";
        bell.itemProperties.isScrap = true;
        bell.transform.position = new Vector3(0, 0, 4);
        Look(Ada, bell.transform.position);
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            Tap();
            // The ping's text is the item name upper-cased.
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Text\":\"BRASS BELL\""));
        }
        finally { Gone(bell); Grant("tablet_refit", 0); }
    }

    [Fact]
    public void AScanFactorLetsAPingNameAMonsterBeyondItsScanRange()
    {
        InOrbit();
        Grant("tablet_refit", 1);
        var monster = Monster("Thumper", new Vector3(0, 0, 35));
        // The monster is 35 m away, but its scan node reaches only 20 m.
        monster.GetComponentInChildren<ScanNodeProperties>().maxRange = 20;
        Look(Ada, monster.transform.position);
        var wider = true;
        // The lambda reads `wider` each time it is called, so the finally can turn the factor back
        // to 1. While it is 2, the 20 m range becomes 40 m, which reaches 35 m.
        RpgApi.AddScanFactor(() => wider ? 2f : 1f);
        Frames.Step(30f);   // an earlier ping's wait runs out
        InOrbit();          // shuts the upgrades screen Ada, with no department, is prompted with meanwhile
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            Tap();
            Assert.Contains(Sent(Net.SkillMessage, from), text => text.Contains("\"Text\":\"THUMPER\""));
        }
        finally { wider = false; Gone(monster); Grant("tablet_refit", 0); }
    }

    [Fact]
    public void AnsweringAHurtCrewmatesMaydayPaysTheRescueBonus()
    {
        InOrbit();
        // Bo starts 30 m away from Ada.
        Bo.transform.position = new Vector3(0, 0, 30);
        var from = CustomMessagingManager.Sent.Count;
        try
        {
            Example.Lobby.Land();
            // Ada is hurt, since the bonus is for answering a hurt crewmate's mayday.
            Ada.health = 40;
            // Ada's own mayday goes to the host directly, with Target 0 being Ada.
            Net.ToHost(new Ask { Kind = "mayday", Target = 0 });
            // Bo then comes within 3 m, which over the next 60 frames counts as answering.
            Bo.transform.position = new Vector3(0, 0, 3);
            Frames.Run(60);
            // The note must go to Bo's client (1); its payload is decoded the same way Sent
            // decodes skill messages.
            Assert.Contains(CustomMessagingManager.Sent.Skip(from), message => message.Name == Net.NoteMessage && message.Targets.Contains(1UL)
                && Encoding.Unicode.GetString(message.Bytes, 4, message.Bytes.Length - 4).Contains("ANSWERED A MAYDAY"));
        }
        finally { Bo.transform.position = Vector3.zero; InOrbit(); }
    }

    [Fact]
    public void TheHostRechecksAnOpsConsoleClickAndRefusesOneInsideItsWait()
    {
        InOrbit();
        Grant("remote_override");
        Example.Lobby.Round.mapScreen.SwitchRadarTargetAndSync(1);   // the radar on Bo
        var trap = Spawned("Turret", new Vector3(2, 0, 0), typeof(Turret), typeof(TerminalAccessibleObject));
        var log = ManualLogSource.Lines.Count;
        try
        {
            var ask = new Ask { Kind = "override", Id = (long)trap.GetComponent<NetworkObject>().NetworkObjectId };
            Net.ToHost(ask);
            // The first ask is taken and switches the turret off, logged under Ada's name.
            Assert.True(Logged(log, "Ada switches off a turret from the ship"));
            // Switched back on so the second ask would have something to do; its refusal then
            // comes from the wait alone.
            trap.GetComponent<Turret>().turretActive = true;
            Net.ToHost(ask);  // a client past its own wait check, as a changed one could be
            Assert.True(Logged(log, "refused Ada's override: NOT READY"));
        }
        finally { Gone(trap.transform); Grant("remote_override", 0); }
    }

    [Fact]
    public void AMarkedMonsterTakesItsBonusAndOneCritUntilOrbitClearsTheMark()
    {
        InOrbit();
        Grant("mark_target");
        var monster = Monster("Marked", new Vector3(0, 0, 6));
        try
        {
            Example.Lobby.Land();
            Net.ToHost(new Ask { Kind = "marktarget", Id = (long)monster.NetworkObjectId });
            // One damage from Ada with the CRIT's extra 1 and a quarter owed: 20 → 18.
            monster.HitEnemyOnLocalClient(1, default, Ada);
            Assert.Equal(18, monster.enemyHP);  // 1, one more for the CRIT, a quarter owed
            Assert.Contains("CRIT  ·  +1", Markers.TestLive());
            // Three damage with no second CRIT; the three quarters it adds join the quarter
            // already owed to make one whole point: 18 − 3 − 1 = 14.
            monster.HitEnemyOnLocalClient(3, default, Ada);
            Assert.Equal(14, monster.enemyHP);  // 3, one from the quarters owed
            InOrbit();
            // Back in orbit the mark is gone, so 3 damage takes exactly 3: 14 → 11.
            monster.HitEnemyOnLocalClient(3, default, Ada);
            Assert.Equal(11, monster.enemyHP);
        }
        finally { Gone(monster); Grant("mark_target", 0); InOrbit(); }
    }
}
