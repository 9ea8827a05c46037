/*
 * Plays out whole crew scenarios with three players, Ada, Bo and Cy, at indexes 0 to 2: landing,
 * deaths, bets, lift-off and the end of the day. Afterwards the tests check host records, log
 * lines, sent network messages and text on screen. Other players' requests go through Game.AskFrom
 * with their client id, and Ada's own go through Client.Ask. Log and message checks count only
 * entries added after a count taken before the action, so output from earlier tests is ignored.
 * Each test calls Back at the start and again in finally to return to a clean orbit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using BrariDex.Example;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

/// <summary>Day awards, commendations, bets, ready check, save pay, joint ops.</summary>
public class CrewEventsTests
{
    /// <summary>
    /// Index 0 is the local player, which is why her requests go through Client.Ask rather than
    /// Game.AskFrom.
    /// </summary>
    static PlayerControllerB Ada => Game.Players[0];
    static PlayerControllerB Bo => Game.Players[1];
    static PlayerControllerB Cy => Game.Players[2];
    /// <summary>
    /// Looks up the host's record for a player by first turning the player into the id the host
    /// uses.
    /// </summary>
    static PlayerRecord Record(PlayerControllerB player) => Host.Find(Host.IdOf(player));

    /// <summary>The text of the messages of this name sent since `from`.</summary>
    static List<string> Sent(string name, int from) =>
        CustomMessagingManager.Sent.Skip(from).Where(m => m.Name == name)
            .Select(Text).ToList();

    /// <summary>A message's text as Net writes it: a length, then UTF-16.</summary>
    static string Text(CustomMessagingManager.SentMessage message) =>
        Encoding.Unicode.GetString(message.Bytes, 4, message.Bytes.Length - 4);

    /// <summary>
    /// Pass a count taken before the action to get only the log lines that action produced.
    /// </summary>
    static List<string> LogSince(int from) => ManualLogSource.Lines.Skip(from).ToList();

    /// <summary>The crew back in orbit, alive, unhurt, in no department, with none of the
    /// per-test flags left on.</summary>
    static void Back()
    {
        // Restarts the game first, and only then resets the per-player flags that earlier
        // scenarios may have left set.
        Game.Start();
        foreach (var player in Game.Players)
        {
            player.criticallyInjured = false;
            player.isInElevator = false;
            player.isInsideFactory = false;
            player.causeOfDeath = CauseOfDeath.Unknown;
            player.transform.position = Vector3.zero;
        }
        Lobby.Round.shipIsLeaving = false;
        // Removes every monster an earlier test left behind, such as those built by Monster.
        foreach (var monster in RoundManager.Instance.SpawnedEnemies.ToArray()) Object.Destroy(monster.gameObject);
        // The day's end opens the debrief and the reel; the player has closed them.
        if (Ada.quickMenuManager != null) Ada.quickMenuManager.isMenuOpen = false;
        Game.InOrbit();
        Frames.Run(6, 1f);   // the host's orbit state goes out every five seconds
    }

    /// <summary>
    /// Fires the elevator's fully running event, which marks lift-off; the award and bet payouts
    /// are checked after it.
    /// </summary>
    static void LiftOff() => Lobby.Round.GetComponent<ElevatorAnimationEvents>().ElevatorFullyRunning();

    // --- 1. Day awards --------------------------------------------------------------------------

    [Fact]
    public void DayAwardsLastStandSoleSurvivorWriteUpAndEmployeeOfTheDay()
    {
        Back();
        int log = ManualLogSource.Lines.Count;
        var round = Lobby.Round;
        try
        {
            Lobby.Land();
            // This is Bo's write-up count before the day, or zero if he has no quota record yet,
            // so the check below can expect exactly two more.
            int writeUps = Record(Bo).Quota?.WriteUps ?? 0;
            Cy.DamagePlayerFromOtherClientServerRpc(10, Vector3.zero, 1);   // Bo hits Cy
            Bo.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
            Cy.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            Frames.Run(60);
            Lobby.Round.ShipLeave();
            // Ada is the only one aboard at lift-off, which makes her both the last one standing
            // and the sole survivor.
            Ada.isInElevator = true;
            LiftOff();
            // The $120 profit set for player 0 is the figure the employee-of-the-day event shows.
            Lobby.Round.gameStats.allPlayerStats[0].profitable = 120;
            Lobby.EndDay();

            var lines = LogSince(log);
            Assert.Contains(lines, l => l.Contains("Awards: Ada is the last one standing"));
            Assert.Contains(lines, l => l.Contains("Awards: Ada Sole Survivor (+"));
            Assert.Contains(lines, l => l.Contains("Awards: write-up for Bo: WORKPLACE VIOLENCE"));
            Assert.Contains(lines, l => l.Contains("Awards: write-up for Bo: FAILURE TO OBSERVE GRAVITY"));
            // Bo gets one write-up for hitting Cy and one for his fall, so the count rises by
            // exactly two.
            Assert.Equal(writeUps + 2, Record(Bo).Quota.WriteUps);
            Assert.Contains(Host.Run.Log, e => e.Text == "Write-up for Bo: workplace violence");
            Assert.Equal("Ada", Host.Run.Eotd.Name);
            Assert.Equal("Ada", Host.Run.Hall[0].Name);
            Assert.Contains(Client.Reports[0].Events, e => e.Kind == "eotd" && e.Text == "$120 OF SCRAP");
            Assert.NotEqual("", Awards.Star(Record(Ada)));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Plaque: on the wall above the item charger"));
            // The plaque hangs under the elevator transform; it must be active and must show Ada's
            // name in capitals.
            var plaque = round.elevatorTransform.Find("BrariDex Plaque");
            Assert.True(plaque.gameObject.activeSelf);
            Assert.Contains(plaque.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text.StartsWith("ADA"));
        }
        finally
        {
            Lobby.Round.gameStats.allPlayerStats[0].profitable = 0;
            Back();
        }
    }

    // --- 2. Commendations -----------------------------------------------------------------------

    [Fact]
    public void CommendationsReachTheCardAndCareerAndASecondGiverPays()
    {
        Back();
        Lobby.Land();
        Lobby.EndDay();
        // These baselines let the test expect a single increment in the saved stamp and look only
        // at new log lines.
        int saved = Career.Data.StampSaved, log = ManualLogSource.Lines.Count;
        Game.AskFrom(Bo.actualClientId, new Ask { Kind = "commend", Node = "saved", Target = 0 });
        Game.AskFrom(Cy.actualClientId, new Ask { Kind = "commend", Node = "carried", Target = 0 });
        Frames.Run(5);

        // Both commendations reach Ada in the order they were given. Only the "saved" one raises
        // the career stamp, and the log counts two givers for the day.
        Assert.Equal(new[] { "Bo", "Cy" }, Record(Ada).Commends.Select(c => c.Name));
        Assert.Equal(saved + 1, Career.Data.StampSaved);
        var lines = LogSince(log);
        Assert.Contains(lines, l => l.Contains("Awards: Cy commended Ada (CARRIED THE TEAM), 2 giver(s) today"));
        Assert.Contains(Client.Reports[0].Events, e => e.Kind == "commend" && e.Id == Record(Ada).Id && e.Value > 0);
    }

    [Fact]
    public void CommendingIsOnceADayInOrbitAndNeverYourself()
    {
        Back();
        Lobby.Land();
        Game.AskFrom(Bo.actualClientId, new Ask { Kind = "commend", Node = "saved", Target = 2 });   // on the moon
        Lobby.EndDay();
        int log = ManualLogSource.Lines.Count;
        Client.Ask("commend", "saved", null, false, 0);          // herself
        Client.Ask("commend", "callout", null, false, 1);
        Client.Ask("commend", "death", null, false, 2);          // a second one today
        var lines = LogSince(log);
        Assert.Contains(lines, l => l.Contains("refused Ada's commend: NOT YOURSELF"));
        Assert.Contains(lines, l => l.Contains("refused Ada's commend: ONE A DAY"));
        // Only Ada's callout for Bo stands: her commendation of Cy was her second that day, and
        // Bo's commendation on the moon was refused, so Cy has none.
        Assert.Single(Record(Bo).Commends);
        Assert.Empty(Record(Cy).Commends);
        // This checks the whole log because Bo's refusal was logged before the count was taken.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("refused Bo's commend: IN ORBIT ONLY"));
    }

    // --- 3. Spectator bets ----------------------------------------------------------------------

    static void TapSkill()
    {
        // A press and a release, each followed by a frame step, make one tap.
        Plugin.Keys.Skill.Press();
        Frames.Step();
        Plugin.Keys.Skill.Release();
        Frames.Step();
    }

    [Fact]
    public void ADeadPlayersBetLocksReachesTheDeadAndPaysAtLiftOff()
    {
        Back();
        int won = Career.Data.BetsWon, from = CustomMessagingManager.Sent.Count, log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Ada.KillPlayer(Vector3.zero);
            Cy.KillPlayer(Vector3.zero);                  // another watcher, on another machine; Ada watches Bo
            Bo.isInsideFactory = true;
            // Ada is dead and watching Bo, so her skill tap is a bet that Bo makes it back.
            TapSkill();                                   // Bo makes it back
            Frames.Run(8, 1f);                            // quiet seconds: locked
            // After the lock, the betpool message must carry the list 0,1,1,1.
            Assert.Contains(Sent(Net.SkillMessage, from), m => m.Contains("betpool") && m.Contains("0,1,1,1"));
            Frames.Run(25, 1f);
            Lobby.Round.ShipLeave();
            // Bo is aboard at lift-off, so Ada's bet is logged as won and counted once in her
            // career.
            Bo.isInElevator = true;
            LiftOff();
            Frames.Run(5);
            Assert.Contains(LogSince(log), l => l.Contains("Bets: Ada's bet on Bo: won +"));
            Assert.Equal(won + 1, Career.Data.BetsWon);
        }
        finally { Back(); }
    }

    [Fact]
    public void BetsAreThreeADayAndVoidNearTheShipAndDoubtersProveItWrong()
    {
        Back();
        var round = Lobby.Round;
        // Dee and Eve join at indexes 3 and 4, giving the bettor enough targets to reach the daily
        // cap.
        var extra = new[] { Lobby.Join("Dee"), Lobby.Join("Eve") };
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Cy.KillPlayer(Vector3.zero);
            Bo.isInsideFactory = extra[0].isInsideFactory = extra[1].isInsideFactory = true;
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 0, Flag = true });    // Ada: by the ship
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 1, Flag = false });   // Bo doesn't
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 3, Flag = true });
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 4, Flag = true });    // a fourth
            // The fourth request from the same bettor is refused under the cap of three bets a
            // day.
            Assert.Contains(LogSince(log), l => l.Contains("refused Cy's bet: 3 BETS A DAY"));
            Frames.Run(8, 1f);
            // Once dead, Ada bets with flag false on target 1, Bo, and so joins Cy as a doubter.
            Ada.KillPlayer(Vector3.zero);
            Client.Ask("bet", null, null, false, 1);                           // a second doubter
            Frames.Run(30, 1f);
            extra[1].isInsideFactory = false;
            Frames.Run(2, 1f);
            round.ShipLeave();
            // Bo and Dee board. That wins Cy's bet on Dee, loses Cy's doubt on Bo, and proves both
            // doubters wrong about Bo.
            Bo.isInElevator = extra[0].isInElevator = true;
            LiftOff();
            var lines = LogSince(log);
            Assert.Contains(lines, l => l.Contains("Bets: Cy's bet on Ada: void"));
            Assert.Contains(lines, l => l.Contains("Bets: Cy's bet on Bo: lost"));
            Assert.Contains(lines, l => l.Contains("Bets: Cy's bet on Dee: won"));
            Assert.Contains(lines, l => l.Contains("Bets: Bo proved 2 doubters wrong (+"));
        }
        finally
        {
            // The two players who joined are removed so that later tests see the usual crew of
            // three.
            foreach (var player in extra) Lobby.Leave(player);
            Back();
        }
    }

    [Fact]
    public void ABetOnACrewmateFarFromTheShipStands()
    {
        Back();
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Cy.KillPlayer(Vector3.zero);
            Bo.transform.position = new Vector3(60f, 0f, 0f);                                    // far out on the moon
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 1, Flag = true });
            Frames.Run(8, 1f);
            // EndsWith makes sure "locked" is the last thing logged on that line, with no void or
            // refusal after it.
            Assert.Contains(LogSince(log), l => l.EndsWith("Bets: Cy bet Bo makes it back, locked"));
        }
        finally { Back(); }
    }

    [Fact]
    public void BetsLockedInsideTwentySecondsOfLiftOffOrDoubtingAVotedOutCrewAreVoid()
    {
        Back();
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Cy.KillPlayer(Vector3.zero);
            Ada.isInsideFactory = Bo.isInsideFactory = true;
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 1, Flag = false });   // Bo doesn't make it
            // The wait lets Bo's doubt lock long before lift-off, while Ada's bet is placed late
            // on purpose.
            Frames.Run(30, 1f);
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "bet", Target = 0, Flag = true });    // Ada does, late
            Frames.Run(8, 1f);
            TimeOfDay.Instance.SetShipLeaveEarlyClientRpc(0f, 2);              // the crew votes to go
            Lobby.Round.ShipLeave();
            Ada.isInElevator = true;
            LiftOff();
            var lines = LogSince(log);
            // Ada's bet locked within twenty seconds of lift-off, and the doubt on Bo came before
            // the crew voted to leave, so both are void.
            Assert.Contains(lines, l => l.Contains("Bets: Cy's bet on Ada: void"));
            Assert.Contains(lines, l => l.Contains("Bets: Cy's bet on Bo: void"));
        }
        finally { Back(); }
    }

    // --- 4. Ready check -------------------------------------------------------------------------

    static string Shown(string part) => Object.FindObjectsOfType<TMPro.TMP_Text>()
        .Select(text => text.text).FirstOrDefault(text => text != null && text.Contains(part));

    [Fact]
    public void ReadyKeyBadgesRosterAndTheLeverHeldUntilAllAreReady()
    {
        Back();
        var lever = Object.FindObjectOfType<StartMatchLever>();
        Ada.gameplayCamera.transform.position = new Vector3(0, 0, -5);
        int log = ManualLogSource.Lines.Count;
        try
        {
            Plugin.Keys.Ready.Press();
            Frames.Step();
            Plugin.Keys.Ready.Release();
            Frames.Run(3);
            Assert.True(Record(Ada).Ready);
            // One of three players is ready, and the roster still marks at least one player as not
            // ready.
            Assert.Contains("1 / 3", Shown("READY CHECK"));
            Assert.NotNull(Shown("NOT READY</mark>"));
            // While anyone is not ready, the lever needs a three-second hold instead of a plain
            // press.
            Assert.True(lever.triggerScript.holdInteraction);
            Assert.Equal(3f, lever.triggerScript.timeToHold);
            lever.LeverAnimation();                              // the host's hold
            Assert.Contains(LogSince(log), l => l.Contains("ReadyCheck: the host started without Bo, Cy"));
            Back();
            Client.Ask("ready", null, null, true);
            Game.AskFrom(Bo.actualClientId, new Ask { Kind = "ready", Flag = true });
            Game.AskFrom(Cy.actualClientId, new Ask { Kind = "ready", Flag = true });
            Frames.Run(3);
            // Once all three players are ready, the hold requirement is lifted.
            Assert.False(lever.triggerScript.holdInteraction);
            Assert.Contains("3 / 3", Shown("READY CHECK"));
        }
        finally
        {
            Ada.gameplayCamera.transform.localPosition = Vector3.zero;
            Back();
        }
    }

    [Fact]
    public void AlwaysReadyReReadiesUnlessUnreadiedByHandAndReadyHoldsOnlyInOrbit()
    {
        Back();
        try
        {
            Lobby.Land();
            Game.AskFrom(Bo.actualClientId, new Ask { Kind = "ready", Flag = true });
            // A ready request made on the moon is ignored.
            Assert.False(Record(Bo).Ready);
            Back();
            Settings.AlwaysReady.Value = true;
            // With AlwaysReady on, the frames give the setting time to mark Ada ready again.
            Frames.Run(180);
            Assert.True(Record(Ada).Ready);
            Plugin.Keys.Ready.Press();
            Frames.Step();
            Plugin.Keys.Ready.Release();
            Frames.Run(180);
            // A manual press unreadies her, and AlwaysReady must not undo that.
            Assert.False(Record(Ada).Ready);
        }
        finally
        {
            Settings.AlwaysReady.Value = false;
            // The ready check is reset as for a new lobby, so this test's readiness does not carry
            // into later tests.
            ReadyCheck.NewLobby();
            Back();
        }
    }

    // --- 5. Save pay ----------------------------------------------------------------------------

    static EnemyAI Monster(PlayerControllerB chasing)
    {
        // Builds a bare, stunnable monster five units away from the player it targets.
        var monster = new GameObject("Thumper").AddComponent<EnemyAI>();
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.canBeStunned = true;
        monster.targetPlayer = chasing;
        monster.transform.position = chasing.transform.position + new Vector3(5, 0, 0);
        Frames.Step();                                        // a frame on, past any stun's invincibility
        return monster;
    }

    [Fact]
    public void StunningAMonsterChasingATeammatePaysTheSaverWithANote()
    {
        Back();
        var notes = new List<Note>();
        System.Action<Note> noted = notes.Add;
        // Collects the notes the client raises; the handler is removed in finally so later tests
        // do not keep adding to this list.
        Client.Noted += noted;
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            // Ada stuns a monster that is chasing Bo, which pays her 30 XP and raises a STUN SAVE
            // note.
            Monster(Bo).SetEnemyStunned(true, 1f, Ada);
            Assert.Contains(LogSince(log), l => l.Contains("SavePay: Ada Stun save Bo: 30 XP"));
            Assert.Contains(notes, n => n.Label == "STUN SAVE" && n.Xp == 30);
        }
        finally
        {
            Client.Noted -= noted;
            Back();
        }
    }

    [Fact]
    public void SavesPayOncePerRoundPerSaverSavedAndKindAndTriageThreeADay()
    {
        Back();
        // Field medic is granted at level 1 for the heal requests below and removed again in
        // finally.
        Host.TestGrant("field_medic", 1);
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Monster(Bo).SetEnemyStunned(true, 1f, Ada);
            Monster(Bo).SetEnemyStunned(true, 1f, Ada);          // Bo again: paid already
            Monster(Cy).SetEnemyStunned(true, 1f, Ada);          // another teammate
            var tired = Monster(Cy);
            tired.postStunInvincibilityTimer = 1f;
            tired.SetEnemyStunned(true, 1f, Bo);                 // still shrugging off a stun
            // Bo is healed four times from a critical state. Only the first heal gives save pay,
            // and the triage count stops at 3/3.
            for (int i = 0; i < 4; i++)
            {
                Bo.criticallyInjured = true;
                Client.Ask("heal", null, null, false, 1);
                Frames.Run(25, 1f);
            }
            var lines = LogSince(log);
            Assert.Single(lines, l => l.Contains("SavePay: Ada Stun save Bo"));
            Assert.Single(lines, l => l.Contains("SavePay: Ada Stun save Cy"));
            // Bo's stun landed during the monster's post-stun invincibility, so it pays nothing.
            Assert.DoesNotContain(lines, l => l.Contains("SavePay: Bo"));
            Assert.Single(lines, l => l.Contains("SavePay: Ada Critical heal Bo"));
            Assert.Contains(lines, l => l.Contains("JointOps: Ada triaged Bo (3/3 today"));
            Assert.DoesNotContain(lines, l => l.Contains("(4/3 today"));
            // Index 2 of the day's tallies holds the triage count here.
            Assert.Equal(3, JointOps.Today[2]);
        }
        finally
        {
            Host.TestGrant("field_medic", 0);
            Back();
        }
    }

    // --- 6. Joint Ops ---------------------------------------------------------------------------

    [Fact]
    public void AScoutsDangerIsRelayedToOperatorsAndTalliedOnThePanel()
    {
        Back();
        Host.TestGrant("danger_sense", 1);
        string department = Record(Ada).Department, operatorWas = Record(Bo).Department;
        Record(Ada).Department = "Scout";
        Record(Bo).Department = "Operator";
        int from = CustomMessagingManager.Sent.Count;
        try
        {
            Lobby.Land();
            // Bo is the Operator and is in the ship room, which makes him the relay's one
            // recipient, client 1.
            Bo.isInHangarShipRoom = true;
            Frames.Run(600, 0.05f);                             // past the Scout's own wait
            JointOps.Danger(Ada, 12f);
            var relay = CustomMessagingManager.Sent.Skip(from)
                .Where(m => m.Name == Net.SkillMessage && Text(m).Contains("relay")).ToList();
            Assert.Single(relay);
            // The relay goes only to client 1, Bo, and exactly one relay is sent.
            Assert.Equal(new ulong[] { 1 }, relay[0].Targets);
            var panel = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
            // The panel reads today's tally, so the single relay shows as one.
            JointOps.Panel(panel, 0f, 600f);
            Assert.Contains(panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == "1 RELAY TODAY");
        }
        finally
        {
            Record(Ada).Department = department;
            Record(Bo).Department = operatorWas;
            Host.TestGrant("danger_sense", 0);
            Back();
        }
    }

    [Fact]
    public void ATrapHackedOnAnotherMachineShowsRedOnThisRadarUntilItsTimeRunsOut()
    {
        Back();
        // Bo gets the field_hacker node here, and it is removed again in finally.
        Record(Bo).Nodes.Add(new NodeLevel { Node = "field_hacker", Levels = 1 });
        var trap = new GameObject("Turret");
        trap.AddComponent<NetworkObject>().Spawn();
        trap.AddComponent<Turret>().turretActive = false;                  // Bo's hack switched it off
        var code = trap.AddComponent<TerminalAccessibleObject>();
        var text = code.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        var box = code.GetComponentInChildren<UnityEngine.UI.Image>();
        long id = (long)code.NetworkObjectId;
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            // Bo reports hacking this trap's network id. Its red mark must show on this machine
            // and must clear once the later frames have run past the time given in X.
            Game.AskFrom(Bo.actualClientId, new Ask { Kind = "hack", Id = id, X = 7f, Ids = { id } });
            Frames.Run(3, 0.5f);
            Assert.Equal(Color.red, text.color);
            Assert.Equal(Color.red, box.color);
            Assert.Contains(LogSince(log), l => l.Contains("JointOps: 1 trap(s) Bo switched off fed to every radar"));
            // Index 1 of the day's tallies counts hacked traps.
            Assert.Equal(1, JointOps.Today[1]);
            Frames.Run(8, 1f);
            Assert.NotEqual(Color.red, text.color);
        }
        finally
        {
            Record(Bo).Nodes.RemoveAll(level => level.Node == "field_hacker");
            Object.Destroy(trap);
            Back();
        }
    }

    [Fact]
    public void SecurityCloseToAHaulerIsPaidWhenTheHaulersScrapComesHome()
    {
        Back();
        string security = Record(Ada).Department, hauler = Record(Bo).Department;
        Record(Ada).Department = "Security";
        Record(Bo).Department = "Hauler";
        // A brass bell worth 100 serves as the scrap Bo carries home.
        var bell = DayTests.Spawn<GrabbableObject>("Brass bell", 100);
        int log = ManualLogSource.Lines.Count;
        try
        {
            Lobby.Land();
            Ada.transform.position = Bo.transform.position = new Vector3(50f, 0f, 0f);   // out together
            // Time spent together far from the ship lets Ada count as Bo's escort before the scrap
            // is carried in.
            Frames.Run(25, 1f);
            Bo.GrabObjectClientRpc(true, bell.GetComponent<NetworkObject>());
            // Putting the bell in the elevator triggers the escort pay that the log line reports.
            Bo.SetItemInElevator(true, true, bell);
            Assert.Contains(LogSince(log), l => l.Contains("JointOps: Ada escorted Bo's Brass bell in: "));
            Assert.True(JointOps.Today[3] > 0);
        }
        finally
        {
            // Bo drops the bell before it is destroyed, so no player is left holding a destroyed
            // object.
            Bo.DiscardHeldObject();
            Object.Destroy(bell.gameObject);
            Record(Ada).Department = security;
            Record(Bo).Department = hauler;
            Back();
        }
    }
}
