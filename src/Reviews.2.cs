/*
 * Keeps each player's per-quota tallies and turns them into a graded performance review when a
 * quota is met. Day, Teamwork and WriteUp add to the QuotaStats on a PlayerRecord, creating it on
 * first use. Score turns those tallies into four capped sub-scores that sum to at most 100,
 * subtracts write-up penalties, and maps the total onto a letter. QuotaMet runs on the host: it
 * scores every online player, pays grade and PIP bonuses, attaches three indices into Lines, and
 * then resets every player's tallies. TestQuota runs the same scoring on preset tallies for the
 * local player and shows the sheet without paying or changing any record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrariDex;

internal static class Reviews
{
    /// <summary>
    /// The four maxima add up to 100, so a review score reads as a percentage before write-ups are
    /// subtracted.
    /// </summary>
    internal const int ScrapMax = 40;
    internal const int SurvivalMax = 30;
    internal const int TeamworkMax = 20;
    internal const int HazardMax = 10;
    internal const int WriteUpCost = 5;
    /// <summary>
    /// This value is used in two ways: as the write-up count that triggers a hearing, and in Score
    /// as the index into Grades (C) that caps the grade. Three or more write-ups therefore can
    /// never grade above C.
    /// </summary>
    internal const int HearingAt = 3;
    /// <summary>
    /// These caps limit how many teamwork points heals, taunts and commends may add per quota;
    /// Teamwork records what each has already added in QuotaStats.
    /// </summary>
    private const int HealCap = 12;
    private const int TauntCap = 6;
    private const int CommendCap = 8;
    private const int PipXp = 20;
    /// <summary>
    /// Lines is laid out as pools of eight: four best pools from index 0 and four worst pools from
    /// WorstPools (32), each set in the order scrap, survival, teamwork, hazard.
    /// </summary>
    private const int PoolSize = 8;
    private const int WorstPools = 32;
    private const int OneWriteUpLine = 64;

    /// <summary>
    /// Grades, GradeAt and GradeXp are parallel arrays ordered from best to worst. GradeAt holds
    /// the lowest score that earns each grade, and its final 0 makes F catch everything below 25.
    /// </summary>
    internal static readonly string[] Grades = ["S", "A", "B", "C", "D", "F"];
    private static readonly int[] GradeAt = [88, 72, 56, 40, 25, 0];
    private static readonly int[] GradeXp = [40, 25, 15, 5, 0, 0];
    private static readonly System.Random Dice = new();

    // The strings the players read go in this one table, never in logic;
    // Feedback picks them by index.
    internal static readonly string[] Lines = new[]
    {
        "Your haul kept the lights on. Literally.", // 0
        "Scrap retrieval exceeded expectations. Expectations raised.",
        "The Company thanks your back for its sacrifice.",
        "You carried this quota. Please continue.",
        "Remarkable acquisitiveness. HR has been notified, positively.",
        "Your scrap-to-salary ratio is the envy of management.",
        "Every item you sold made a shareholder smile.",
        "Outstanding hauling. A lumbar brace is not provided.",
        "You returned alive every time. Unusual. Noted.", // 8
        "Your continued existence saves us paperwork.",
        "Survival rate commendable. Replacement costs avoided.",
        "You came home. The Company appreciates the reduced hiring.",
        "Remarkably unkilled. Keep it up, if convenient.",
        "Zero body retrieval fees on your account.",
        "Your pulse has been consistent. Management approves.",
        "Still breathing. Your file stays thin.",
        "Coworkers report you as 'helpful'. We are investigating.", // 16
        "You kept others alive. Efficiency through redundancy.",
        "Exemplary teamwork. Do not unionize.",
        "Your crew depends on you. Do not let it go to your head.",
        "Morale improved in your vicinity. Cause unknown.",
        "Noted for lifting others up, sometimes off the floor.",
        "Your bedside manner exceeds Company standards.",
        "A true team player. The team is a Company asset.", // 23
        "Hostile fauna reduced. The ecosystem has filed a complaint.", // 24
        "You met danger and invoiced it.",
        "Apparatus recovery noted. The facility is in the dark now.",
        "Your aggression is an asset. Within limits.",
        "Wildlife management: excellent. Wildlife: less so.",
        "You treat danger as a line item. Correctly.",
        "Pest control performance above grade.",
        "Fearless. Possibly thoughtless. Either way, profitable.", // 31
        "Scrap retrieval below target. Pockets are for scrap.", // 32
        "Your haul could be carried in one hand. It was.",
        "The ship's floor saw little of your work.",
        "Please bring back more than a story.",
        "Retrieval numbers suggest sightseeing.",
        "Items left behind are items left unpaid.",
        "Your contribution to the quota was largely emotional.",
        "Consider picking things up. They are the job.", // 39
        "Frequent deaths noted. Please stop.", // 40
        "Your body was recovered more often than your scrap.",
        "Dying is not a valid shift outcome.",
        "Your replacement form is pre-filled for convenience.",
        "Mortality on your file exceeds the allowed margin.",
        "Life insurance claims under review. Again.",
        "Please return to the ship in one piece. Or at all.",
        "We have started a folder just for your deaths.", // 47
        "Teamwork score low. The team noticed.", // 48
        "Coworkers were unaware you were on the crew.",
        "Assisting others is part of the job description.",
        "Your crew rated you 'present'. Barely.",
        "Helping a teammate up is not optional.",
        "You work well alone. Unfortunately, so do they.",
        "Collaboration below expectations. Try waving.",
        "Others were saved this quota. Not by you.", // 55
        "Threats remain unaddressed. They are still out there.", // 56
        "No monsters were harmed. That is the problem.",
        "Hazard engagement minimal. Fauna emboldened.",
        "The apparatus remains where you left it.",
        "Your shovel shows no signs of use.",
        "Avoidance noted. Avoidance does not pay.",
        "Danger was present. You were not.",
        "Consider confronting a threat. On the Company's time.", // 63
        "One write-up on file. We are watching.", // 64
        "Several write-ups on file. Legal is aware.",
        "Your incident reports outnumber your receipts.",
        "DISCIPLINARY HEARING scheduled. Bring your own chair.", // 67
        "Grade capped by conduct. Behave.",
        "You are placed on a Performance Improvement Plan.", // 69
        "PIP issued. Improve, or be improved.",
        "PIP COMPLETED. Your file is clean. For now.", // 71
        "Improvement noted. The PIP is closed.",
        "Exceptional quarter. Do not expect a raise.", // 73
        "S grade awarded. Frame this report.", // 74
        "Solid quarter. The Company is cautiously satisfied.",
        "Adequate. Adequacy is the Company's foundation.",
        "Results mixed. The Company's patience is not.",
        "Short tenure this quota. Graded on days worked.", // 78
        "Clean conduct record. Unremarkable, as it should be.", // 79
    };

    // A day's record, whatever ended it. The haul counts as a share of the
    // quota scaled by crew size, and survival only counts the days the player
    // came back alive.
    internal static void Day(PlayerRecord record, bool died, float carried, int crew, int quota, int killXp, int apparatus)
    {
        if (record == null)
        {
            return;
        }
        var stats = record.Quota ?? (record.Quota = new QuotaStats());
        stats.DaysWorked++;
        if (!died)
        {
            stats.DaysAlive++;
        }
        // Example: carrying 200 with a crew of 4 against a quota of 800 adds 200 * 4 / 800 = 1.0,
        // one full share. Crew and quota are floored at 1 so a zero never divides.
        stats.Scrap += carried * Mathf.Max(1, crew) / Mathf.Max(1, quota);
        stats.KillXp += killXp;
        stats.Apparatus += apparatus;
    }

    // Teamwork by a player, counted toward the current quota. Heals, taunts
    // and commends are capped, so no grind reaches the grade.
    internal static void Teamwork(PlayerRecord record, string kind)
    {
        // Only the host counts teamwork. A null record, an empty kind, or an unknown kind (in the
        // switch) adds nothing and reports no save.
        if (!Host.IsHost || record == null || string.IsNullOrEmpty(kind))
        {
            return;
        }
        var stats = record.Quota ?? (record.Quota = new QuotaStats());
        int count;
        switch (kind)
        {
            case "body":
            case "revive":
            case "lifeline":
            case "pry":
                count = 4;
                break;
            case "heal":
                // Example: with 10 heals already counted, count is min(4, 2) = 2 and Heals becomes
                // 12. After that count is 0 or negative; Max keeps the tally from shrinking, and
                // nothing more is added below.
                count = Mathf.Min(4, HealCap - stats.Heals);
                stats.Heals += Mathf.Max(0, count);
                break;
            case "taunt":
                count = Mathf.Min(2, TauntCap - stats.Taunts);
                stats.Taunts += Mathf.Max(0, count);
                break;
            case "commend":
                count = Mathf.Min(4, CommendCap - stats.Commends);
                stats.Commends += Mathf.Max(0, count);
                break;
            case "cover":
            case "insertion":
                count = 2;
                break;
            default:
                return;
        }
        if (count > 0)
        {
            stats.Teamwork += count;
        }
        // These kinds report a save to Awards even when a capped heal added no points, because
        // this check runs after the cap.
        if (kind == "revive" || kind == "lifeline" || kind == "pry" || kind == "heal")
        {
            Awards.Saved(record);
        }
    }

    // A formal complaint on the player's file. Each one costs five points of
    // the score, and from the third on the grade is capped.
    internal static void WriteUp(PlayerRecord record)
    {
        if (record == null)
        {
            return;
        }
        var stats = record.Quota ?? (record.Quota = new QuotaStats());
        stats.WriteUps++;
    }

    internal static Review Score(PlayerRecord record, QuotaStats stats)
    {
        var review = new Review { Id = record.Id };
        // No worked days, including null stats, gives a '-' review with zero sub-scores, which
        // QuotaMet pays nothing for. record must be non-null, since its Id is read first.
        if (stats == null || stats.DaysWorked <= 0)
        {
            review.Grade = "-";
            return review;
        }
        // A haul of 1.25 quota shares earns the full 40. For example, 0.8 shares gives 40 * 0.64 =
        // 25.6, which rounds to 26.
        review.Scrap = Mathf.RoundToInt(ScrapMax * Mathf.Min(1f, stats.Scrap / 1.25f));
        review.Survival = Mathf.RoundToInt(SurvivalMax * stats.DaysAlive / (float)stats.DaysWorked);
        review.Teamwork = Mathf.Min(TeamworkMax, stats.Teamwork);
        // Kill XP counts in whole tens through integer division, and each apparatus is worth 3.
        // For example, 70 kill XP plus one apparatus gives 7 + 3 = 10, the cap.
        review.Hazard = Mathf.Min(HazardMax, stats.KillXp / 10 + 3 * stats.Apparatus);
        review.WriteUps = stats.WriteUps;
        // For the B test preset the total is 26 scrap + 20 survival (2 of 3 days) + 8 teamwork + 2
        // hazard = 56, exactly the B threshold. Write-ups can push the sum below 0, which clamps
        // to 0.
        review.Score = Mathf.Clamp(review.Scrap + review.Survival + review.Teamwork + review.Hazard - WriteUpCost * stats.WriteUps, 0, 100);
        var grade = 0;
        // The loop walks down from S until the score reaches a threshold. The length bound stops
        // it at F, whose threshold is 0.
        while (grade < GradeAt.Length - 1 && review.Score < GradeAt[grade])
        {
            grade++;
        }
        if (stats.WriteUps >= HearingAt)
        {
            // Max moves the index toward worse grades, so a hearing caps an S, A or B at C but
            // leaves C, D and F as they are.
            grade = Mathf.Max(grade, HearingAt);
        }
        review.Grade = Grades[grade];
        return review;
    }

    internal static int XpFor(string grade)
    {
        var index = Array.IndexOf(Grades, grade);
        if (index < 0)
        {
            // Any grade outside the list, such as '-', pays nothing.
            return 0;
        }
        return GradeXp[index];
    }

    internal static bool AtLeastB(string grade)
    {
        return grade == "S" || grade == "A" || grade == "B";
    }

    // The quota closed out: everybody who was aboard gets a review, scored
    // against their own tallies, and then the books clear for the next one.
    internal static void QuotaMet(DayReport report, int quota)
    {
        if (!Host.IsHost || report == null)
        {
            return;
        }
        // Offline players are neither reviewed nor reported, but their tallies are still cleared
        // at the bottom of the loop.
        foreach (var record in Host.Players)
        {
            // A missing tally is scored as an empty one without being stored on the record.
            var stats = record.Quota ?? new QuotaStats();
            if (record.Online)
            {
                var review = Score(record, stats);
                // A '-' review still goes into the report, but it pays nothing and leaves the PIP
                // flag and last grade unchanged.
                if (review.Grade != "-")
                {
                    // Clearing depends on the PIP carried over from the previous quota, so it must
                    // be read before record.Pip is overwritten below.
                    var clearing = record.Pip && AtLeastB(review.Grade);
                    review.Feedback = Feedback(review, stats, clearing);
                    var xp = XpFor(review.Grade);
                    if (xp > 0)
                    {
                        Host.Bonus(record, "Review grade " + review.Grade, xp, false);
                    }
                    if (clearing)
                    {
                        Host.Bonus(record, "PIP completed", PipXp, false);
                    }
                    // Any grade other than F takes the player off the PIP, but only B or better
                    // pays the PIP bonus; a C or D ends it without one.
                    record.Pip = review.Grade == "F";
                    record.LastGrade = review.Grade;
                    if (review.Grade == "S")
                    {
                        record.SGrades++;
                    }
                    // The suffix reads the new Pip value, so an F shows 'placed on a PIP' whether
                    // or not the player was already on one.
                    Host.AddLog("quota", record.Id, string.Format("{0}'s review: {1} ({2}){3}", record.Name, review.Grade, review.Score, clearing ? ", PIP completed" : record.Pip ? ", placed on a PIP" : ""));
                }
                report.Reviews.Add(review);
                Plugin.Log.LogInfo(string.Format("Review: {0} {1} {2} (scrap {3}, survival {4}, teamwork {5}, hazard {6}, write-ups {7}) over {8} day(s), quota ${9}", record.Name, review.Grade, review.Score, review.Scrap, review.Survival, review.Teamwork, review.Hazard, review.WriteUps, stats.DaysWorked, quota));
            }
            // Every player gets fresh tallies here, so the next quota starts from zero.
            record.Quota = new QuotaStats();
        }
    }

    // The crew was let go, or wiped: the quota and any PIP are gone with them.
    internal static void Fired()
    {
        foreach (var record in Host.Players)
        {
            record.Quota = new QuotaStats();
            record.Pip = false;
        }
    }

    // Each review gets three lines: one from the pool of the line where the
    // player scored best, one from the pool of the worst, and one about
    // conduct or the grade. Lines are compared as shares of their maximum;
    // when best and worst are the same, the worst is rolled among the others.
    internal static List<int> Feedback(Review review, QuotaStats stats, bool pipDone)
    {
        var shares = new[] { review.Scrap / (float)ScrapMax, review.Survival / (float)SurvivalMax, review.Teamwork / (float)TeamworkMax, review.Hazard / (float)HazardMax };
        var best = 0;
        var worst = 0;
        // Strict comparisons keep the earliest index on ties, so equal shares favour scrap, then
        // survival, then teamwork, then hazard.
        for (var i = 1; i < shares.Length; i++)
        {
            if (shares[i] > shares[best])
            {
                best = i;
            }
            if (shares[i] < shares[worst])
            {
                worst = i;
            }
        }
        // Best and worst can only coincide when all four shares are equal. The roll adds 1 to 3 to
        // best, modulo 4, so worst is always one of the other three lines.
        if (worst == best)
        {
            worst = (best + 1 + Dice.Next(3)) % 4;
        }
        // Example: a best of teamwork (2) and a worst of hazard (3) pick one line from 16 to 23
        // and one from 32 + 24, that is 56 to 63.
        var chosen = new List<int> { Pick(best * PoolSize, PoolSize), Pick(WorstPools + worst * PoolSize, PoolSize) };
        int third;
        // The third line follows a fixed priority: hearing, F grade, cleared PIP, write-ups, S
        // grade, a single day worked, then the plain grade. An S earned in one day still gets an S
        // line, not the short-tenure one.
        if (review.WriteUps >= HearingAt)
        {
            third = Pick(67, 2);
        }
        else if (review.Grade == "F")
        {
            third = Pick(69, 2);
        }
        else if (pipDone)
        {
            third = Pick(71, 2);
        }
        else if (review.WriteUps == 1)
        {
            third = OneWriteUpLine;
        }
        else if (review.WriteUps > 1)
        {
            third = Pick(65, 2);
        }
        else if (review.Grade == "S")
        {
            third = Pick(73, 2);
        }
        else if (stats != null && stats.DaysWorked == 1)
        {
            third = 78;
        }
        else if (review.Grade == "A" || review.Grade == "B")
        {
            third = 75;
        }
        else if (review.Grade == "C")
        {
            third = 76;
        }
        else if (review.Grade == "D")
        {
            third = 77;
        }
        else
        {
            third = 79;
        }
        chosen.Add(third);
        return chosen;
    }

    private static int Pick(int start, int count)
    {
        // Returns an index from start up to start + count - 1.
        return start + Dice.Next(count);
    }

    internal static string Line(int id)
    {
        // An id out of range gives an empty string, so a bad index shows nothing instead of
        // throwing.
        return id >= 0 && id < Lines.Length ? Lines[id] : "";
    }

    internal static void Tick()
    {
        CareerScreen.TickReview();
    }

    /// <summary>
    /// Grade of the previous TestQuota run, kept across calls so that an F test followed by a test
    /// graded B or better can play a PIP clearing.
    /// </summary>
    private static string _lastTest = "";

    // Scores a preset tally for the chosen grade for your own character over
    // three days and shows the sheet with a few mock crewmates.
    internal static void TestQuota(string grade = "B")
    {
        try
        {
            var me = Client.Me;
            if (me == null)
            {
                Plugin.Log.LogInfo("Review test: no file yet");
                return;
            }
            // Grade letters are case-insensitive. An empty or unrecognised letter falls to the B
            // preset, and the default case rewrites grade to "B" for the log.
            grade = string.IsNullOrEmpty(grade) ? "B" : grade.ToUpperInvariant();
            // Each three-day preset scores into its own grade: S is 40+30+18+10 = 98, A is
            // 32+30+10+3 = 75, C is 19+20+4+1 = 44, and D is 13+10+2+0 = 25.
            var stats = new QuotaStats { DaysWorked = 3 };
            switch (grade)
            {
                case "S":
                    stats.Scrap = 1.3f;
                    stats.DaysAlive = 3;
                    stats.Teamwork = 18;
                    stats.KillXp = 70;
                    stats.Apparatus = 1;
                    break;
                case "A":
                    stats.Scrap = 1f;
                    stats.DaysAlive = 3;
                    stats.Teamwork = 10;
                    stats.KillXp = 30;
                    break;
                case "C":
                    stats.Scrap = 0.6f;
                    stats.DaysAlive = 2;
                    stats.Teamwork = 4;
                    stats.KillXp = 10;
                    break;
                case "D":
                    stats.Scrap = 0.4f;
                    stats.DaysAlive = 1;
                    stats.Teamwork = 2;
                    break;
                case "F":
                    stats.Scrap = 0.15f;
                    stats.DaysAlive = 0;
                    // Two write-ups stay below the hearing, so the F sheet shows the F line rather
                    // than the hearing line. The 5 scrap points minus 10 for write-ups clamp to 0.
                    stats.WriteUps = HearingAt - 1;
                    break;
                default:
                    grade = "B";
                    stats.Scrap = 0.8f;
                    stats.DaysAlive = 2;
                    stats.Teamwork = 8;
                    stats.KillXp = 20;
                    break;
            }
            var review = Score(me, stats);
            // An F test followed by a B or better test plays the PIP being cleared.
            var clearing = _lastTest == "F" && AtLeastB(review.Grade);
            review.Feedback = Feedback(review, stats, clearing);
            // This stores the scored grade, not the requested letter.
            _lastTest = review.Grade;
            var report = new DayReport { Title = "QUOTA MET" };
            report.Reviews.Add(review);
            var xp = XpFor(review.Grade);
            if (xp > 0)
            {
                // XP appears only as bonus lines on the test report; Host.Bonus is not called.
                report.Lines.Add(new XpLine { Id = me.Id, Label = "Review grade " + review.Grade, Xp = xp, Bonus = true });
            }
            if (clearing)
            {
                report.Lines.Add(new XpLine { Id = me.Id, Label = "PIP completed", Xp = PipXp, Bonus = true });
            }
            // Other online crew get random grades, and mock crewmates fill the
            // sheet up to four.
            foreach (var other in Client.Latest.Players)
            {
                if (other.Online && other.Id != me.Id)
                {
                    report.Reviews.Add(new Review { Id = other.Id, Grade = Grades[Dice.Next(Grades.Length)] });
                }
            }
            // Example: with only your own review on the sheet, i runs from 1 to 3 and the mock
            // crew get Grades[2] to Grades[4], which are B, C and D.
            for (var i = report.Reviews.Count; i < 4; i++)
            {
                report.Reviews.Add(new Review { Id = "test_crew_" + i, Grade = Grades[(i + 1) % Grades.Length] });
            }
            Plugin.Log.LogInfo(string.Format("Review test {0}: scored {1} {2} (scrap {3}, survival {4}, teamwork {5}, hazard {6}, write-ups {7}){8}; feedback [{9}]", grade, review.Grade, review.Score, review.Scrap, review.Survival, review.Teamwork, review.Hazard, review.WriteUps, clearing ? ", PIP completed" : "", string.Join(" | ", Array.ConvertAll(review.Feedback.ToArray(), Reviews.Line))));
            CareerScreen.PlayReview(report, true);
        }
        catch (Exception error)
        {
            // Any failure is logged as a warning instead of being thrown to the caller.
            Plugin.Log.LogWarning(string.Format("Review test failed: {0}", error));
        }
    }
}
