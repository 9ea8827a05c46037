/*
 * Drives whole days through Lobby.Land and Lobby.EndDay, and quota meetings through
 * TimeOfDay.SetNewProfitQuota, then reads the results back from player records, Client.Reports,
 * Tracker, Career, Records and Host.Run.Log. Every test begins with Game.InOrbit, and most also
 * end with it, so each day starts from the ship phase. The tests share static state (players,
 * settings, logs, the deadline), so a test puts back what it changed, such as perks, the level
 * ceiling, ComebackOwed or the whole log. Helpers build monsters and items and sum a report's XP
 * lines by player and label.
 */
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

// A day on the stand-ins: XP and the report, credit for deeds, promotions, reviews, records and
// the ship log, each read back from what the mod changed.
public class DayTests
{
    /// <summary>
    /// Reuses TreeTests.File, so both test classes read the same record for index i.
    /// </summary>
    private static PlayerRecord File(int i) => TreeTests.File(i);
    /// <summary>
    /// Player controller at index 0; its deaths and hauls show up on File(0).
    /// </summary>
    private static PlayerControllerB Ada => Game.Players[0];
    /// <summary>
    /// Per-save settings such as Settings.Ceiling are indexed by this number.
    /// </summary>
    private static int Save => GameNetworkManager.Instance.saveFileNum;
    /// <summary>
    /// First throws when no report is titled "TODAY", so this is only read after Lobby.EndDay has
    /// run.
    /// </summary>
    private static DayReport Today => Client.Reports.First(report => report.Title == "TODAY");
    /// <summary>
    /// Sums every line matching the player's id and label, so several lines under one label add up;
    /// gives 0 when nothing matches.
    /// </summary>
    private static int XpOf(DayReport report, int i, string label)
        => report.Lines.Where(line => line.Id == File(i).Id && line.Label == label).Sum(line => line.Xp);

    /// <summary>
    /// The NetworkObject is spawned before the item component is added, and each item gets its own
    /// Item asset. isScrap is true only for a value above 0, so the default 0 makes a non-scrap
    /// item such as the apparatus.
    /// </summary>
    internal static T Spawn<T>(string name, int value = 0) where T : GrabbableObject
    {
        var body = new GameObject(name);
        body.AddComponent<NetworkObject>().Spawn();
        var item = body.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        item.itemProperties.isScrap = value > 0;
        item.scrapValue = value;
        return item;
    }

    /// <summary>
    /// The hp sets how many hits it takes to die: at 2 it survives one hit and dies on the second.
    /// </summary>
    private static EnemyAI Monster(int hp)
    {
        var monster = new GameObject("Hoarding bug").AddComponent<HoarderBugAI>();
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.enemyName = "Hoarding bug";
        monster.enemyHP = hp;
        return monster;
    }

    [Fact]
    public void DayEndPaysEachLineAndSendsTheReport()
    {
        Game.InOrbit();
        // The sent count is noted so the message check below only looks at what this day sent.
        int before = File(0).TotalXp, sent = CustomMessagingManager.Sent.Count;
        Lobby.Land();
        Lobby.EndDay();
        var report = Client.Reports[0];
        Assert.Equal("TODAY", report.Title);
        // A survivor is paid 15 for being back on the ship.
        Assert.Equal(15, XpOf(report, 0, "Back on the ship"));
        // No scrap was carried in, so the crew's haul line may pay nothing.
        Assert.True(XpOf(report, 0, "The crew's haul") >= 0);
        Assert.True(File(0).TotalXp > before);
        // The report must go out to client 1, not only stay on the host.
        Assert.Contains(CustomMessagingManager.Sent.Skip(sent), message => message.Name == Net.ReportMessage && message.Targets.Contains(1ul));
        // Three players are in the game, and each gets day XP.
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("Run: day XP for 3 players"));
        Game.InOrbit();
    }

    [Fact]
    public void DeathCostsXpAndComebackPaysItBack()
    {
        Game.InOrbit();
        var ada = File(0);
        ada.Perks.Add("comeback");
        // Starts from 80 XP with nothing owed, so the death's cost can be read exactly.
        ada.Xp = 80;
        ada.ComebackOwed = 0;
        Lobby.Land();
        // 200 damage kills outright.
        Ada.DamagePlayer(200, causeOfDeath: CauseOfDeath.Gravity);
        Lobby.EndDay();
        // The death costs 20, and with the comeback perk those 20 are owed back.
        Assert.Equal(-20, XpOf(Today, 0, "Died"));
        Assert.Equal(20, ada.ComebackOwed);
        // A dead player earns nothing for being back on the ship.
        Assert.Equal(0, XpOf(Today, 0, "Back on the ship"));

        Game.InOrbit();
        Lobby.Land();
        Lobby.EndDay();
        // On the next, survived day part of the debt is paid, so ComebackOwed drops below 20.
        Assert.True(XpOf(Today, 0, "Comeback") > 0);
        Assert.True(ada.ComebackOwed < 20);
        // The record outlives this test, so the perk and debt are taken off.
        ada.Perks.Remove("comeback");
        ada.ComebackOwed = 0;
        Game.InOrbit();
    }

    [Fact]
    public void LevelUpsGivePointsUpToTheCeiling()
    {
        Game.InOrbit();
        var ada = File(0);
        int level = ada.Level, points = ada.Points;
        // One XP short of the next level, so any XP from the day would promote.
        ada.Xp = Levels.Need(level) - 1;
        // A ceiling equal to the current level blocks the promotion.
        Settings.Ceiling[Save].Value = level;
        Lobby.Land();
        Lobby.EndDay();
        Assert.Equal(level, ada.Level);
        // XP stays at Need(level) - 1: the day's XP past the ceiling is not kept.
        Assert.Equal(Levels.Need(level) - 1, ada.Xp);

        // A ceiling of 0 lifts the limit, and the next day promotes.
        Settings.Ceiling[Save].Value = 0;
        Game.InOrbit();
        Lobby.Land();
        Lobby.EndDay();
        Assert.Equal(level + 1, ada.Level);
        // Each new level gives one point.
        Assert.Equal(points + 1, ada.Points);
        Assert.Contains(Today.Promotions, promotion => promotion.Id == ada.Id && promotion.Level == level + 1);
        Game.InOrbit();
    }

    [Fact]
    public void BonusXpStopsAtTheDailyCap()
    {
        Game.InOrbit();
        var ada = File(0);
        // The daily cap is 40: 30 asked gives 30, the next 30 gives the 10 left, then 0.
        Assert.Equal(30, Host.Bonus(ada, "Test bonus", 30));
        Assert.Equal(10, Host.Bonus(ada, "Test bonus", 30));
        Assert.Equal(0, Host.Bonus(ada, "Test bonus", 30));
        Lobby.Land();
        Lobby.EndDay();
        // Only lines flagged Bonus count, and together they hold the 40 granted.
        Assert.Equal(40, Today.Lines.Where(line => line.Id == ada.Id && line.Label == "Test bonus" && line.Bonus).Sum(line => line.Xp));
        Assert.Equal(30, Host.Bonus(ada, "Test bonus", 30));   // a new day, a new cap
        Game.InOrbit();
    }

    [Fact]
    public void DeedsPayTheirDoers()
    {
        Game.InOrbit();
        Lobby.Land();
        // Bo hits, Ada lands the killing blow: the kill is Ada's, Bo gets the assist.
        var monster = Monster(2);
        monster.HitEnemyServerRpc(1, 1, true);
        monster.HitEnemyServerRpc(1, 0, true);
        // Cy carries in the apparatus; Bo finds scrap that Cy carries in.
        var lung = Spawn<LungProp>("Apparatus");
        Game.Players[2].SetItemInElevator(true, true, lung);
        var bell = Spawn<GrabbableObject>("Brass bell", 100);
        // Player 1 picks up and drops the bell first, which makes them its finder.
        Game.Players[1].GrabObjectClientRpc(true, bell.GetComponent<NetworkObject>());
        Game.Players[1].DiscardHeldObject();
        Game.Players[2].GrabObjectClientRpc(true, bell.GetComponent<NetworkObject>());
        Game.Players[2].SetItemInElevator(true, true, bell);
        // Frames let the tracker settle the hits and carries before it is read.
        Frames.Run(60);
        Assert.True(Tracker.KillXp(File(0).Id) > 0);
        Assert.True(Tracker.AssistXp(File(1).Id) > 0);
        // The assist does not count as a kill for the one who only hit.
        Assert.Equal(0, Tracker.KillXp(File(1).Id));
        Assert.Equal(30, Tracker.ApparatusXp(File(2).Id));
        // Of the bell's 100, the finder is credited 30 as assist value and the carrier 30 as
        // handed value, each to 3 decimals.
        Assert.Equal(30f, Tracker.AssistValue(File(1).Id), 3);
        Assert.Equal(30f, Tracker.HandedValue(File(2).Id), 3);
        Lobby.EndDay();
        Assert.True(XpOf(Today, 0, "Monsters killed") > 0);
        Assert.True(XpOf(Today, 1, "Kill assists") > 0);
        Assert.True(XpOf(Today, 2, "The apparatus") > 0);
        Game.InOrbit();
    }

    [Fact]
    public void AKillPastTheWindowPaysNobody()
    {
        Game.InOrbit();
        Lobby.Land();
        // At 5 HP one hit does not kill, so the kill comes later with KillEnemy.
        var monster = Monster(5);
        monster.HitEnemyServerRpc(1, 0, true);
        Frames.Run(12, 1f);            // twelve seconds pass
        monster.KillEnemy();
        Frames.Run(60);
        // The only hit is twelve seconds old when the monster dies, so no kill XP goes to its
        // hitter.
        Assert.Equal(0, Tracker.KillXp(File(0).Id));
        Lobby.EndDay();
        Game.InOrbit();
    }

    [Fact]
    public void BodiesCarriedHomePayOnce()
    {
        Game.InOrbit();
        Lobby.Land();
        // Kills player 2, which leaves a body to carry.
        Game.Players[2].DamagePlayer(200, causeOfDeath: CauseOfDeath.Mauling);
        var body = Game.Players[2].deadBody;
        // The body is moved 40 units from the origin before it is picked up.
        body.transform.position = new Vector3(40f, 0f, 0f);
        // Frames let the body's grabbable object exist before it is read.
        Frames.Run(30);
        var bag = body.grabBodyObject;
        Game.Players[1].GrabObjectClientRpc(true, bag.NetworkObject);
        Game.Players[1].SetItemInElevator(true, true, bag);
        // The bag is put back outside the ship so a second carry-in by player 0 can be tried; it
        // pays nothing, so a body pays once.
        bag.isInShipRoom = false;
        Game.Players[0].SetItemInElevator(true, true, bag);
        Assert.Equal(Tracker.BodyXpEach, Tracker.BodyXp(File(1).Id));
        Assert.Equal(0, Tracker.BodyXp(File(0).Id));
        // Log names are upper case.
        Assert.Contains(Host.Run.Log, entry => entry.Text == "BO brought CY's body home");
        Lobby.EndDay();
        Assert.True(XpOf(Today, 1, "Bodies brought back") > 0);
        // The dead player gets a line of its own for having its body brought back.
        Assert.Contains(Today.Lines, line => line.Id == File(2).Id && line.Label == "Died, body brought back");
        Assert.False(Game.Players[2].isPlayerDead);                 // back the next day
        Game.InOrbit();
    }

    [Fact]
    public void CodesOnLiveTrapsCountForTheCareer()
    {
        Game.InOrbit();
        var trap = new GameObject("Turret");
        var turret = trap.AddComponent<Turret>();
        var code = trap.AddComponent<TerminalAccessibleObject>();
        int coded = Career.Data.TrapsCoded;
        // A fresh Turret counts as live, so coding it adds one to TrapsCoded.
        code.CallFunctionFromTerminal();
        Assert.Equal(coded + 1, Career.Data.TrapsCoded);
        turret.turretActive = false;
        var other = new GameObject("Dead turret");
        other.AddComponent<Turret>().turretActive = false;
        // A turret with turretActive false leaves TrapsCoded unchanged.
        other.AddComponent<TerminalAccessibleObject>().CallFunctionFromTerminal();
        Assert.Equal(coded + 1, Career.Data.TrapsCoded);
    }

    // A deadline not yet due (the firing day skips the debrief); put back after.
    private static float _deadline;
    /// <summary>
    /// Calls go in pairs, true then false: _deadline holds only one saved value, and the false call
    /// also closes open screens.
    /// </summary>
    private static void DeadlineAhead(bool on)
    {
        if (!on) { TimeOfDay.Instance.timeUntilDeadline = _deadline; Game.CloseScreens(); return; }
        _deadline = TimeOfDay.Instance.timeUntilDeadline;
        TimeOfDay.Instance.timeUntilDeadline = 1000f;
    }

    [Fact]
    public void PromotionsShowThenTheDebriefOpens()
    {
        Game.InOrbit();
        Settings.OpenAfterDay.Value = true;
        DeadlineAhead(true);
        var ada = File(0);
        // One XP short of the next level, so the day queues a promotion.
        ada.Xp = Levels.Need(ada.Level) - 1;
        Lobby.Land();
        Lobby.EndDay();
        // 300 frames of 0.05 s: fifteen seconds for the promotions to show and the screen to open.
        Frames.Run(300, 0.05f);
        Assert.Contains(ManualLogSource.Lines, line => line.Contains(" promotion(s) queued, one of them yours"));
        Assert.True(CareerScreen.IsOpen);
        CareerScreen.Close();
        DeadlineAhead(false);
        Game.InOrbit();
    }

    [Fact]
    public void AfterDayWaitsForTheQuotaScreenThenGivesUp()
    {
        Game.InOrbit();
        Settings.OpenAfterDay.Value = true;
        DeadlineAhead(true);
        // The quota screen is up, which holds back the career screen.
        HUDManager.Instance.displayingNewQuota = true;
        Lobby.Land();
        Lobby.EndDay();
        Frames.Run(200, 0.05f);     // ten seconds: still waiting
        Assert.False(CareerScreen.IsOpen);
        // Another 25 s, 35 s in all: the wait gives up somewhere between 10 s and 35 s.
        Frames.Run(500, 0.05f);     // past the give-up time
        Assert.True(CareerScreen.IsOpen);
        CareerScreen.Close();
        DeadlineAhead(false);
        HUDManager.Instance.displayingNewQuota = false;
        Game.InOrbit();
    }

    // Meets the quota, as the game does when the deadline passes with enough sold.
    private static DayReport MeetQuota()
    {
        // quotaFulfilled equal to profitQuota is enough; SetNewProfitQuota then files the "QUOTA
        // MET" report that First returns, and First throws if none was filed.
        var time = TimeOfDay.Instance;
        time.quotaFulfilled = time.profitQuota;
        time.SetNewProfitQuota();
        return Client.Reports.First(report => report.Title == "QUOTA MET");
    }

    /// <summary>
    /// Three days worked, teamwork 20 and kill XP 100 are fixed; callers vary scrap, days alive and
    /// write-ups.
    /// </summary>
    private static QuotaStats Stats(float scrap, int alive, int writeUps = 0)
        => new QuotaStats { DaysWorked = 3, DaysAlive = alive, Scrap = scrap, Teamwork = 20, KillXp = 100, WriteUps = writeUps };

    [Fact]
    public void QuotaReviewsGradeAndPayByGrade()
    {
        Game.InOrbit();
        var ada = File(0);
        // No PIP open, so no "PIP completed" line joins the report.
        ada.Pip = false;
        ada.Quota = Stats(2f, 3);
        var report = MeetQuota();
        var review = report.Reviews.Single(entry => entry.Id == ada.Id);
        // Scrap 2 with all 3 days alive scores 100, grade S.
        Assert.Equal("S", review.Grade);
        Assert.Equal(100, review.Score);
        Assert.Equal(Reviews.XpFor("S"), XpOf(report, 0, "Review grade S"));
        // Meeting the quota pays 40 on top of the review.
        Assert.Equal(40, XpOf(report, 0, "Quota met"));
        Assert.Contains(Host.Run.Log, entry => entry.Text.StartsWith(ada.Name + "'s review: S (100)"));
        Game.InOrbit();
    }

    [Fact]
    public void WriteUpsCapTheGradeAndAnFStartsAPip()
    {
        Game.InOrbit();
        var ada = File(0);
        // Reviews.Score grades without meeting a quota: three write-ups on otherwise perfect stats
        // bring 100 down to 85 and the grade to C.
        Assert.Equal("C", Reviews.Score(ada, Stats(2f, 3, writeUps: 3)).Grade);
        Assert.Equal(85, Reviews.Score(ada, Stats(2f, 3, writeUps: 3)).Score);

        // Only days worked, nothing else, grades F and opens a PIP.
        ada.Quota = new QuotaStats { DaysWorked = 3 };
        Assert.Equal("F", MeetQuota().Reviews.Single(entry => entry.Id == ada.Id).Grade);
        Assert.True(ada.Pip);
        // A good next quota closes the PIP and pays 20 for it.
        ada.Quota = Stats(2f, 3);
        var done = MeetQuota();
        Assert.Equal(20, XpOf(done, 0, "PIP completed"));
        Assert.False(ada.Pip);
        Game.InOrbit();
    }

    [Fact]
    public void RecordsKeepTheDayFactsAndBeatRecordsFromDayFour()
    {
        Game.InOrbit();
        // Three days already worked make this the fourth day, and a best item of 50 gives a record
        // to beat.
        Career.Add(data => { data.DaysWorked = 3; data.BestItemValue = 50; data.BestItem = "Cup"; });
        // Days on EXPERIMENTATION before landing, or 0 when the moon has no entry yet.
        int days = Career.Data.Moons.Find(moon => moon.Name == "EXPERIMENTATION")?.Days ?? 0;
        Lobby.Land();
        Frames.Run(60);
        // The briefing log shows the landing is on EXPERIMENTATION.
        Assert.Contains(ManualLogSource.Lines, line => line.StartsWith("[Info: BrariDex] Records: site briefing: EXPERIMENTATION"));
        var bell = Spawn<GrabbableObject>("Gold bar", 210);
        Ada.SetItemInElevator(true, true, bell);
        // The same player carries in the 210 gold bar and then dies, so the day's facts hold both
        // the item and the cause.
        Ada.DamagePlayer(200, causeOfDeath: CauseOfDeath.Blast);
        Lobby.EndDay();
        var facts = Today.Facts.Single(entry => entry.Id == File(0).Id);
        Assert.Equal("Gold bar", facts.BestItem);
        Assert.Equal("Blast", facts.Cause);
        Assert.Equal("Gold bar", Career.Data.BestItem);
        Assert.Equal(days + 1, Career.Data.Moons.Find(moon => moon.Name == "EXPERIMENTATION").Days);
        Assert.Contains(Career.Data.Deaths, tally => tally.Key == "Blast");
        // The failure message lists every beat, to show what was recorded instead.
        Assert.True(Records.Beats.Exists(beat => beat.Label == "BEST ITEM GOLD BAR" && beat.Old == 50 && beat.New == 210),
            string.Join(", ", Records.Beats.Select(beat => beat.Label + " " + beat.Old + " " + beat.New)));
        Game.InOrbit();
    }

    [Fact]
    public void BadgesAreWornOnceEarned()
    {
        Game.InOrbit();
        // Cleared so the reply checked is the one to this ask.
        Client.LastReply = null;
        Client.Ask("badge", "no_such_badge");
        Assert.Equal("UNKNOWN BADGE", Client.LastReply?.Reason);
        // 100 kills earns the exterminator badge.
        Career.Add(data => data.Kills = 100);
        Assert.True(Records.Earned(Records.Badge("exterminator")));
        Records.Wear("exterminator");
        Assert.Equal("exterminator", File(0).Badge);
        // The client's own copy shows the badge, not only the host record.
        Assert.Equal("exterminator", Client.Me.Badge);
        Client.LastReply = null;
        Records.Wear("");
        // A second change right after is refused with a reason starting "WAIT ".
        Assert.StartsWith("WAIT ", Client.LastReply?.Reason);
    }

    [Fact]
    public void ShipLogWritesTheDayAndAnswersTheLogAsk()
    {
        Game.InOrbit();
        // Id of the newest entry, or 0 for an empty log, so only this test's entries are checked.
        int last = Host.Run.Log.Count > 0 ? Host.Run.Log[^1].Id : 0;
        Lobby.Land();
        Game.Players[1].DamagePlayer(200, causeOfDeath: CauseOfDeath.Mauling);
        Frames.Run(60);
        // Setting the flags back brings player 1 back, and the frames after let the log note it.
        Game.Players[1].isPlayerDead = false;
        Game.Players[1].isPlayerControlled = true;
        Frames.Run(60);
        Lobby.EndDay();
        MeetQuota();
        var lines = Host.Run.Log.Where(entry => entry.Id > last).Select(entry => entry.Text).ToList();
        Assert.Contains(lines, text => text.Contains(": landed on "));
        Assert.Contains("BO died (MAULING)", lines);
        Assert.Contains("BO is back on their feet", lines);
        Assert.Contains(lines, text => text.StartsWith("Quota ") && text.Contains(" met: $"));

        // The client copy is emptied so Request has to fill it again from the host.
        ShipLog.Lines.Clear();
        Frames.Run(120);
        ShipLog.Request();
        // After Request the client holds every host entry, in the same order.
        Assert.Equal(Host.Run.Log.Select(entry => entry.Id), ShipLog.Lines.Select(entry => entry.Id));
        Game.InOrbit();
    }

    [Fact]
    public void ShipLogFoldsBusyDaysAndKeeps400Lines()
    {
        Game.InOrbit();
        // The real log is set aside so the 400 test lines do not mix with it; it is put back at
        // the end.
        var saved = Host.Run.Log;
        Host.Run.Log = new System.Collections.Generic.List<LogEntry>();
        for (int n = 0; n < 400; n++) Host.AddLog("note", null, "line <b>" + n + "</b>" + new string('x', 200));
        Assert.Equal(400, Host.Run.Log.Count);
        // Each '<' is wrapped in noparse and the text is cut to 120 characters before escaping: 13
        // of "line <b>0</b>" plus 107 x's.
        Assert.Equal("line <noparse><</noparse>b>0<noparse><</noparse>/b>" + new string('x', 107), Host.Run.Log[0].Text);
        // The 401st line goes past the limit.
        Host.AddLog("death", null, "BO died (MAULING)");
        Assert.Single(Host.Run.Log);    // the busy day folds into one line
        // The summary counts all 401 lines, the one death and no awards.
        Assert.Matches(@"^Day \d+ on EXPERIMENTATION: 401 lines filed \(1 death, 0 awards\)$", Host.Run.Log[0].Text);

        // 401 entries, each on its own day, so no day can be folded.
        var log = Enumerable.Range(1, 401).Select(id => new LogEntry { Id = id, Day = id }).ToList();
        ShipLog.Fold(log, 400);
        Assert.Equal(400, log.Count);
        Assert.Equal(2, log[0].Id);     // every day a single line: the oldest goes
        Host.Run.Log = saved;
    }
}
