/*
 * Tests that each perk or department node changes play as intended, run against the game with the
 * BrariDex host and client in one process. Each test opens an Own in a `using` declaration. Own
 * returns the game to orbit, records the custom-message count and stores every player record as
 * JSON. It then grants perks or node levels by putting a single card in the player's offer and
 * sending a draft pick the same way a real pick arrives. The test builds the scene (monsters,
 * doors, items, health) and asserts on player fields, log lines, HUD text or sent message bytes.
 * Dispose destroys Own's monsters, overwrites the records in place from the stored JSON,
 * broadcasts them and returns to orbit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using BrariDex.Example;

namespace BrariDex.Tests;

/// <summary>Gives a player a perk or a node through the host's own draft pick, and puts every file back after.</summary>
internal sealed class Own : IDisposable
{
    /// <summary>
    /// Each record present at construction, mapped to its JSON. Dispose writes the JSON back into
    /// the same objects with FromJsonOverwrite, so code holding a record reference sees the
    /// restored values.
    /// </summary>
    private readonly Dictionary<PlayerRecord, string> _kept = new Dictionary<PlayerRecord, string>();

    /// <summary>
    /// Static, so it is shared by all Own instances: SentWith counts from whichever Own was
    /// constructed last.
    /// </summary>
    private static int _sentBefore;

    internal Own()
    {
        // Orbit comes first, so the message baseline and the record snapshot are both taken after
        // that step's own sends and changes.
        Game.InOrbit();
        _sentBefore = Unity.Netcode.CustomMessagingManager.Sent.Count;
        foreach (var record in Host.Players) _kept[record] = JsonUtility.ToJson(record);
    }

    /// <summary>
    /// Turns an index into Game.Players into that player's host record, going through the host's id
    /// for the player.
    /// </summary>
    internal static PlayerRecord File(int who) => Host.Find(Host.IdOf(Game.Players[who]));

    // The card screen's pick, from Ada herself, or as the host hears it from Bo and Cy.
    private static void Ask(int who, Ask ask)
    {
        // Index 0 goes through the client API as the local player's card screen would. Any other
        // index is handed straight to the host handler, using the index as the sending client id.
        if (who == 0) Client.Ask(ask.Kind, ask.Node, ask.Department, ask.Flag, ask.Target);
        else Host.HandleAsk((ulong)who, ask);
    }

    /// <summary>One pick (a perk pick, or a draft card) with the perk as the hand's only card, taken.</summary>
    internal Own Perk(int who, string id)
    {
        var record = File(who);
        // Both counters are set to 1 so the host sees a pending pick to spend. The offer is then
        // replaced by one card, so a pick with Target 0 can only take this perk.
        record.PerkPicks = record.Waiting = 1;
        record.Offer.Clear();
        record.Offer.Add(new DraftCard { Kind = "perk", Id = id });
        Ask(who, new Ask { Kind = "draft", Node = id, Target = 0 });
        // The record is looked up again rather than reusing the local one, so the check reads
        // whatever the host's handler left behind.
        Assert.Contains(id, File(who).Perks);
        return this;
    }

    /// <summary>A node drafted level by level, each level the hand's only card.</summary>
    internal Own Node(int who, string id, int levels = 1)
    {
        var record = File(who);
        var node = Tree.Get(id);
        // The level before drafting is kept so the final check also holds for nodes the player
        // already had. For example, had 1 plus levels 1 must give 2.
        int had = record.LevelOf(id);
        // A departmental node sets the player's department to its branch so the draft fits it. A
        // "Shared" node leaves the department as it was.
        if (node.Branch != "Shared") record.Department = node.Branch;
        for (int i = 0; i < levels; i++)
        {
            // Each level needs its own pending pick and a fresh one-card hand, because a pick
            // consumes both.
            record.Waiting = 1;
            record.Offer.Clear();
            // The card kind follows the node: "passive" for passive nodes, "upgrade" for the rest.
            record.Offer.Add(new DraftCard { Kind = node.IsPassive ? "passive" : "upgrade", Id = id });
            Ask(who, new Ask { Kind = "draft", Node = id, Target = 0 });
        }
        // On failure, the message is the latest "Run: refused" log line, or null if there is none,
        // so the host's reason appears in the test output.
        Assert.True(had + levels == File(who).LevelOf(id), BepInEx.Logging.ManualLogSource.Lines.LastOrDefault(text => text.Contains("Run: refused")));
        return this;
    }

    /// <summary>How many messages sent since this began hold the text (Net writes a 4-byte length, then UTF-16; packed ones UTF-8).</summary>
    internal static int SentWith(string text)
    {
        // Only messages sent after the last Own was constructed are searched.
        var sent = Unity.Netcode.CustomMessagingManager.Sent.Skip(_sentBefore);
        // Messages of 4 bytes or fewer are skipped. Each remaining payload is decoded twice: as
        // UTF-16 after the 4-byte length, and as UTF-8 from the start. A message counts once if
        // either decoding contains the text.
        return sent.Count(message => message.Bytes.Length > 4 && (System.Text.Encoding.Unicode.GetString(message.Bytes, 4, message.Bytes.Length - 4).Contains(text)
            || System.Text.Encoding.UTF8.GetString(message.Bytes).Contains(text)));
    }

    /// <summary>
    /// Monsters made through Monster, destroyed in Dispose so they do not leak into later tests.
    /// </summary>
    private readonly List<EnemyAI> _monsters = new List<EnemyAI>();

    /// <summary>A spawned monster, loose in the level until the test ends.</summary>
    internal EnemyAI Monster(string name, Vector3 at)
    {
        var monster = new GameObject(name).AddComponent<EnemyAI>();
        // A fresh EnemyType carries the name, so code that reads enemyType.enemyName (such as the
        // log and HUD lines the tests match) sees the given name.
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.enemyName = name;
        monster.transform.position = at;
        _monsters.Add(monster);
        return monster;
    }

    public void Dispose()
    {
        // Monsters go first, then upgrades are given back. Only after that are the records
        // overwritten, broadcast and the game sent to orbit.
        foreach (var monster in _monsters) UnityEngine.Object.Destroy(monster.gameObject);
        Game.GiveBackUpgrades();
        foreach (var pair in _kept) JsonUtility.FromJsonOverwrite(pair.Value, pair.Key);
        Host.Broadcast();
        Game.InOrbit();
    }
}

/// <summary>
/// Each test holds its Own in a `using` declaration, so records are restored when the method ends,
/// even after a failed assert. Scene objects made outside Own are cleaned up by the test itself.
/// </summary>
public class PerkTests
{
    // Martyr: falling on the moon stuns the monsters within reach of the body, on every machine.
    [Fact]
    public void MartyrStunsTheMonstersNearWhereTheyFall()
    {
        // The perk goes to player 1, so the pick travels through the host's handler rather than
        // the local client.
        using var own = new Own().Perk(1, "martyr");
        var bo = Game.Players[1];
        bo.transform.position = new Vector3(500f, 0f, 0f);         // away from other tests' monsters
        // The near monster is 5 m from the body and the far one is 30 m away. The test expects
        // only the near one to be stunned.
        var near = own.Monster("Thumper", new Vector3(505f, 0f, 0f));
        var far = own.Monster("Bracken", new Vector3(530f, 0f, 0f));
        // The log length is taken now so the assert only searches lines written after the death.
        int log = BepInEx.Logging.ManualLogSource.Lines.Count;
        Lobby.Land();
        bo.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        // A few frames pass so the stun has time to reach each machine before the timers are read.
        Frames.Run(3);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines.Skip(log), line => line.Contains("FatePerks: Bo's Martyr stuns 1 monster(s)"));
        Assert.True(near.stunNormalizedTimer > 0f);
        Assert.Equal(0f, far.stunNormalizedTimer);
        // Own restores records, not transforms, so the player's position is put back by hand.
        bo.transform.position = Vector3.zero;
    }

    // Barricade: a door its owner shut holds a monster back twice as long, and the owner is told
    // when it is forced.
    [Fact]
    public void ABarricadedDoorHoldsTwiceAsLongAndTellsWhoShutIt()
    {
        using var own = new Own().Perk(0, "barricade");
        // Monster and door share a position, and the monster's collider is what is fed to the lock
        // each step.
        var monster = own.Monster("Thumper", new Vector3(3f, 0f, 0f));
        var door = new GameObject("Door");
        door.transform.position = new Vector3(3f, 0f, 0f);
        var doorLock = door.AddComponent<DoorLock>();
        var touch = monster.GetComponentInChildren<Collider>();
        int log = BepInEx.Logging.ManualLogSource.Lines.Count;
        // Only log lines written after the test started count as the door being forced.
        bool Forced() => BepInEx.Logging.ManualLogSource.Lines.Skip(log).Any(line => line.Contains("WorldPerks: Thumper forced a barricaded door (Ada closed it)"));
        try
        {
            Lobby.Land();
            door.AddComponent<AnimatedObjectTrigger>().UpdateAnimServerRpc(false, false, 0);   // Ada shuts it
            for (int i = 0; i < 90; i++) { doorLock.OnTriggerStay(touch); Frames.Step(); }   // 1.5 s: through an unbarricaded door
            Assert.False(Forced());
            // This makes 130 steps in all, about 2.17 s at the 1/60 s step. The door must hold
            // through the first 90 steps and give way by step 130.
            for (int i = 0; i < 40; i++) { doorLock.OnTriggerStay(touch); Frames.Step(); }
            Assert.True(Forced());
            // The owner is told through the HUD events panel, not only through the log.
            Assert.Contains("DOOR FORCED", HudTests.Texts("BrariDex HUD Events"));
        }
        finally { UnityEngine.Object.Destroy(door); }
    }

    // Music Box: a jester winding near the owner winds slower, easing down to three quarters.
    [Fact]
    public void MusicBoxSlowsAJesterWindingNearItsOwner()
    {
        using var own = new Own().Perk(0, "music_box");
        var jester = new GameObject("Jester").AddComponent<JesterAI>();
        jester.transform.position = Game.Players[0].transform.position + new Vector3(5f, 0f, 0f);
        jester.currentBehaviourStateIndex = 1;                      // cranking
        // From 10, a full second of normal winding would leave 9.0.
        jester.popUpTimer = 10f;
        try
        {
            // 60 frames at the 1/60 s step make one second.
            Frames.Run(60);
            // The bounds allow between 0.5 and 0.95 of a second's wind. A rate easing toward three
            // quarters averages above 0.75 over the first second.
            Assert.InRange(jester.popUpTimer, 9.05f, 9.5f);         // less than the second's full wind
            Assert.True(jester.farAudio.pitch < 1f);                // the tune slows with it
        }
        finally { UnityEngine.Object.Destroy(jester.gameObject); }
    }

    // Radar Ping: with it on the crew, each loose monster gets a red copy of the radar dot while
    // the players' own dots keep their colour.
    [Fact]
    public void RadarPingPutsARedDotOnEachMonster()
    {
        // The node sits on player 1 while the dot is checked on a monster, so one crew member
        // owning it is enough.
        using var own = new Own().Node(1, "radar_ping");
        var monster = own.Monster("Thumper", new Vector3(8f, 0f, 0f));
        // Player 0's dot colour is read before landing so the test can prove it is unchanged
        // afterwards.
        var mine = Game.Players[0].mapRadarDotAnimator.GetComponent<Renderer>().sharedMaterial.color;
        Lobby.Land();
        Frames.Run(70);
        var dot = monster.transform.Find("BrariDex Radar Dot");
        Assert.NotNull(dot);
        Assert.Equal(new Color(1f, 0.15f, 0.1f, 1f), dot.GetComponent<Renderer>().sharedMaterial.color);
        // A change to a shared material shows on every renderer using it. An unchanged player
        // colour means the red dot has a material of its own.
        Assert.Equal(mine, Game.Players[0].mapRadarDotAnimator.GetComponent<Renderer>().sharedMaterial.color);
    }

    [Fact]
    public void DaredevilTakesMoreOfAHit()
    {
        using var own = new Own().Perk(0, "daredevil");
        var ada = Game.Players[0];
        ada.DamagePlayer(20, causeOfDeath: CauseOfDeath.Mauling);
        // From a full 100, the 20 damage becomes 20 × 1.15 = 23, leaving 77.
        Assert.Equal(77, ada.health);
    }

    [Fact]
    public void CloseCallSavesOneHitADayUntilOrbit()
    {
        using var own = new Own().Perk(0, "close_call");
        var ada = Game.Players[0];
        // Ship phase is turned off so the hits count as taken during a day.
        Lobby.Round.inShipPhase = false;
        ada.health = 30;
        // 60 damage would kill from 30; the save holds the player at 1.
        ada.DamagePlayer(60, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(1, ada.health);
        ada.health = 30;
        ada.DamagePlayer(40, causeOfDeath: CauseOfDeath.Mauling);   // ordinary: under 50, not badly hurt
        Assert.True(ada.isPlayerDead);
        Game.InOrbit();                                                // orbit gives the save back
        Lobby.Round.inShipPhase = false;
        ada.health = 30;
        ada.DamagePlayer(60, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(1, ada.health);
        ada.health = 30;
        ada.DamagePlayer(60, causeOfDeath: CauseOfDeath.Mauling);   // spent for today
        Assert.True(ada.isPlayerDead);
    }

    /// <summary>
    /// The three factors multiply, and a scaled hit is never allowed to fall to zero.
    /// </summary>
    [Fact]
    public void DamageFactorsStackAndKeepAHitAtOne()
    {
        using var own = new Own().Perk(0, "daredevil").Perk(0, "close_call").Perk(0, "neck_brace");
        var ada = Game.Players[0];
        ada.DamagePlayer(20, causeOfDeath: CauseOfDeath.Suffocation);
        // 12.65 rounds to 13, and 100 − 13 = 87.
        Assert.Equal(87, ada.health);                                  // 20 × 1.15 × 1.1 × 0.5 = 12.65
        // Only neck_brace is left, so the next hit is scaled by 0.5 alone.
        Own.File(0).Perks.RemoveAll(id => id != "neck_brace");
        // The record was edited directly, so it is broadcast before the next hit relies on the
        // shorter list.
        Host.Broadcast();
        ada.DamagePlayer(1, causeOfDeath: CauseOfDeath.Suffocation);
        // 1 × 0.5 = 0.5 would round away, but the hit is kept at 1: 87 − 1 = 86.
        Assert.Equal(86, ada.health);
    }

    [Fact]
    public void SecondWindHealsOnceADay()
    {
        using var own = new Own().Perk(0, "second_wind");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        ada.health = 30;
        // 30 − 15 = 15, then the once-a-day heal of 30 brings the player to 45.
        ada.DamagePlayer(15, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(45, ada.health);
        Assert.False(ada.criticallyInjured);                           // healed past the edge
        // The second hit goes 45 − 30 = 15 with no heal, because the day's heal is spent.
        ada.DamagePlayer(30, causeOfDeath: CauseOfDeath.Mauling);
        Assert.Equal(15, ada.health);
    }

    [Fact]
    public void RallyHealsBackMonsterHitsButNotFalls()
    {
        using var own = new Own().Perk(0, "rally");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        ada.DamagePlayer(25, causeOfDeath: CauseOfDeath.Mauling);
        // 120 frames at the 1/60 s step give two seconds for the heal-back.
        Frames.Run(120);
        // 100 − 25 = 75, then 10 back (40% of 25) makes 85.
        Assert.Equal(85, ada.health);                                  // 40% of 25 back
        // A fall marked with fallDamage gets nothing back: 85 − 25 = 60.
        ada.DamagePlayer(25, causeOfDeath: CauseOfDeath.Gravity, fallDamage: true);
        Frames.Run(120);
        Assert.Equal(60, ada.health);
    }

    [Fact]
    public void ButterfingersDropsWhatAHardHitCatches()
    {
        using var own = new Own().Perk(0, "butterfingers");
        var ada = Game.Players[0];
        var item = new GameObject("wrench").AddComponent<GrabbableObject>();
        bool dropped = false;
        // The loop repeats the hit up to 60 times until a drop happens, so the test does not hinge
        // on a single roll.
        for (int i = 0; i < 60 && !dropped; i++)
        {
            // Health and the held item are reset before each hit, so every attempt starts from the
            // same full-health, item-in-hand state.
            ada.health = 100;
            ada.ItemSlots[0] = ada.currentlyHeldObjectServer = item;
            ada.isHoldingObject = item.isHeld = true;
            item.playerHeldBy = ada;
            ada.DamagePlayer(10, causeOfDeath: CauseOfDeath.Mauling);
            dropped = ada.currentlyHeldObjectServer == null;
        }
        Assert.True(dropped);
        // Player objects are not part of Own's restore, so the slot and the holding flag are
        // cleared by hand.
        ada.ItemSlots[0] = null;
        ada.isHoldingObject = false;
    }

    [Fact]
    public void BookwormRunsOutOfBreathSooner()
    {
        using var own = new Own().Perk(0, "bookworm");
        var ada = Game.Players[0];
        ada.sprintMeter = 1f;
        ada.isSprinting = true;
        Frames.Run(60);
        ada.isSprinting = false;
        // Sprinting for one second drains 1/(11 × 0.85). The meter therefore lasts 9.35 s instead
        // of 11 s, and about 0.893 remains.
        Assert.Equal(1f - 1f / (11f * 0.85f), ada.sprintMeter, 3);
        // sprintTime itself stays at 11, so the perk speeds the drain without rewriting the game's
        // sprint time.
        Assert.Equal(11f, ada.sprintTime, 3);
        ada.sprintMeter = 1f;
    }

    [Fact]
    public void PainkillersTakeAwayTheLimp()
    {
        using var own = new Own().Perk(0, "painkillers");
        var ada = Game.Players[0];
        ada.criticallyInjured = true;
        ada.limpMultiplier = 0.2f;
        // One frame is enough for the limp multiplier to be reset to 1.
        Frames.Step();
        Assert.Equal(1f, ada.limpMultiplier);
        ada.criticallyInjured = false;
    }

    [Fact]
    public void SteadyNervesAndClaustrophobiaScaleLoneliness()
    {
        using var own = new Own().Perk(0, "steady_nerves").Perk(0, "claustrophobic");
        var ada = Game.Players[0];
        ada.isPlayerAlone = true;
        // A half-second step sets the time delta that SetPlayerSanityLevel scales by.
        Frames.Step(0.5f);
        ada.insanityLevel = 0f;
        // Insanity is zeroed before each call so the asserted value is one step's gain alone.
        ada.SetPlayerSanityLevel();
        Assert.Equal(0.3f, ada.insanityLevel, 3);                      // 0.5 × 0.6 outside
        ada.isInsideFactory = true;
        ada.insanityLevel = 0f;
        ada.SetPlayerSanityLevel();
        // 0.5 × 0.6 × 1.5 = 0.45.
        Assert.Equal(0.45f, ada.insanityLevel, 3);                     // × 1.5 inside
        ada.isPlayerAlone = ada.isInsideFactory = false;
        ada.insanityLevel = 0f;
    }

    [Fact]
    public void XpPerksRaiseTheHostsPayUpToDouble()
    {
        using var own = new Own().Perk(0, "quick_learner");
        Host.GiveAll(100, 0, "Test");
        var lines = Client.Reports[0].Lines;
        int ada = lines.First(line => line.Id == Host.IdOf(Game.Players[0])).Xp;
        int bo = lines.First(line => line.Id == Host.IdOf(Game.Players[1])).Xp;
        // Player 1 has no XP perk, so player 0's pay must be player 1's scaled by 1.1 and rounded.
        Assert.Equal(Mathf.RoundToInt(bo * 1.1f), ada);
        // A record holding every XP perk plus a streak of 9 is used to show that the factor stops
        // at 2.
        var capped = new PlayerRecord { Id = "x", Streak = 9 };
        capped.Perks.AddRange(Perks.XpPerks);
        Assert.Equal(2f, Perks.Xp(capped, new[] { capped }));
    }

    // ---- passives ----

    [Fact]
    public void FieldMedicHealsATeammateTheHostApproves()
    {
        // The node goes on player 1, the healer, while player 0 is the one healed.
        using var own = new Own().Node(1, "field_medic");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        Frames.Step(20f);                                              // past any earlier heal's wait
        ada.health = 40;
        Host.HandleAsk(1, new Ask { Kind = "heal", Target = 0 });
        // 40 + 30 = 70.
        Assert.Equal(70, ada.health);
    }

    [Fact]
    public void HostTurnsDownHealsItCannotAllow()
    {
        using var own = new Own().Node(1, "field_medic");
        Lobby.Round.inShipPhase = false;
        Game.Players[0].health = 40;
        // Client 2 has no Field Medic node, so the ask is refused before any other check.
        Host.HandleAsk(2, new Ask { Kind = "heal", Target = 0 });
        Assert.Equal("NEEDS FIELD MEDIC", LastRefusal());
        Host.HandleAsk(1, new Ask { Kind = "heal", Target = 0 });
        // The first heal goes through; the second comes inside the wait and is refused.
        Host.HandleAsk(1, new Ask { Kind = "heal", Target = 0 });
        Assert.Equal("NOT READY", LastRefusal());
        // Target 1 is the asker's own index.
        Host.HandleAsk(1, new Ask { Kind = "heal", Target = 1 });
        Assert.Equal("NO TARGET", LastRefusal());
    }

    [Fact]
    public void PathfinderShowsTheWayToTheNearestExit()
    {
        using var own = new Own().Node(0, "pathfinder");
        var ada = Game.Players[0];
        Lobby.Land();
        ada.isInsideFactory = true;
        ada.transform.position = new Vector3(0f, 0f, 21f);             // 20 m from the main entrance's way out
        // The exit-side teleport of entrance 0; its entrance point is moved and then restored in
        // the finally block.
        var main = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().First(door => door.entranceId == 0 && !door.isEntranceToBuilding).entrancePoint;
        try
        {
            Frames.Run(60);
            Assert.StartsWith("EXIT 20 m", HudTests.Line("EXIT "));
            main.position += Vector3.up * 10f;                         // its way out off the walkable floor
            ada.transform.position = new Vector3(0f, 0f, 25f);         // nearer to it than to the fire exit, 47 m away
            Frames.Run(60);
            Assert.StartsWith("EXIT 47 m", HudTests.Line("EXIT "));
        }
        finally { ada.isInsideFactory = false; ada.transform.position = Vector3.zero; main.localPosition = new Vector3(0f, 0f, 1f); }
    }

    /// <summary>
    /// Takes the latest "Run: refused" line and returns the text after its last ": ". For example,
    /// "…: NOT READY" gives "NOT READY". If no such line exists, Last throws.
    /// </summary>
    private static string LastRefusal()
    {
        string line = BepInEx.Logging.ManualLogSource.Lines.Last(text => text.Contains("Run: refused"));
        return line.Substring(line.LastIndexOf(": ") + 2);
    }

    [Fact]
    public void StunHitsStunWithAShovel()
    {
        using var own = new Own().Node(0, "stun_hits");
        var ada = Game.Players[0];
        var shovel = new GameObject("shovel").AddComponent<Shovel>();
        ada.currentlyHeldObjectServer = shovel;
        var monster = new GameObject("Crawler").AddComponent<EnemyAI>();
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        // The monster was made outside Own, so it is destroyed by hand at the end.
        monster.HitEnemyServerRpc(1, 0, true);
        // The shovel held by player 0 is what turns the hit into a stun.
        Assert.Equal(0.6f, monster.stunNormalizedTimer, 3);
        ada.currentlyHeldObjectServer = null;
        UnityEngine.Object.Destroy(monster.gameObject);
    }

    // ---- specialties ----

    [Fact]
    public void LifelineBeamsADyingPlayerToTheShipOnceADay()
    {
        using var own = new Own().Node(1, "lifeline");
        var ada = Game.Players[0];
        Lobby.Round.inShipPhase = false;
        Lobby.Round.shipHasLanded = true;
        ada.isInHangarShipRoom = false;
        // 150 damage would kill outright; instead, player 1's lifeline leaves player 0 at 10.
        ada.DamagePlayer(150, causeOfDeath: CauseOfDeath.Mauling);
        Assert.False(ada.isPlayerDead);
        Assert.Equal(10, ada.health);
        // The use is counted on the owner's record, not on the rescued player's.
        Assert.Equal(1, Own.File(1).LifelinesUsed);
        // Around two seconds pass for the beam to land the player on the ship.
        Frames.Run(130);
        Assert.True(ada.isInHangarShipRoom);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Lifeline landed Ada on the ship"));
        Game.InOrbit();
        // Going to orbit resets the daily count.
        Assert.Equal(0, Own.File(1).LifelinesUsed);
    }

    [Fact]
    public void ReviveBringsADeadTeammateBack()
    {
        using var own = new Own().Node(1, "revive");
        var ada = Game.Players[0];
        ada.KillPlayer(Vector3.zero, causeOfDeath: CauseOfDeath.Mauling);
        // The revive ask arrives from client 1, the node's owner.
        Host.HandleAsk(1, new Ask { Kind = "revive", Target = 0 });
        Assert.False(ada.isPlayerDead);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Passives: Bo revived Ada"));
    }

    [Fact]
    public void TauntSteersNearbyMonstersAndWaits()
    {
        using var own = new Own().Node(0, "taunt");
        Lobby.Round.inShipPhase = false;
        Frames.Step(100f);                                             // past any earlier taunt's wait
        // One monster at 5 m and one at 20 m, to test the taunt's reach.
        var near = own.Monster("Crawler", new Vector3(5f, 0f, 0f));
        var far = own.Monster("Thumper", new Vector3(20f, 0f, 0f));
        Client.Ask("taunt", target: 0);
        Frames.Step();
        Assert.Same(Game.Players[0], near.targetPlayer);
        Assert.Null(far.targetPlayer);                                 // level 1 reaches 8 m
        Client.Ask("taunt", target: 0);
        // A second taunt straight away falls inside the wait and is refused.
        Assert.Equal("NOT READY", LastRefusal());
    }

    [Fact]
    public void DangerSenseReachGrowsWithLevel()
    {
        using var own = new Own().Node(0, "danger_sense");
        Lobby.Round.inShipPhase = false;
        // At 18 m the monster is beyond the first level's reach and inside the second's.
        var monster = own.Monster("Bracken", new Vector3(18f, 0f, 0f));
        monster.targetPlayer = Game.Players[0];
        monster.movingTowardsTargetPlayer = true;
        Frames.Run(30);
        Assert.Equal(0, Own.SentWith("BRACKEN"));                     // level 1 reaches 14 m
        // The second level is drafted with ship phase on, and the day resumes afterwards.
        Lobby.Round.inShipPhase = true;
        own.Node(0, "danger_sense", 1);
        Lobby.Round.inShipPhase = false;
        Frames.Run(30);
        Assert.NotEqual(0, Own.SentWith("BRACKEN"));                  // level 2 reaches 20 m
        Frames.Step(10f);                                              // past the host's ping wait
    }
}
